/*
 * Stand-in for the one Windows kernel32 export that the script host's DelphiBridge calls:
 * GetSystemDefaultLCID, the system locale's Windows locale id, read here from the process's
 * locale settings (LC_ALL, then LC_MESSAGES... as setlocale resolves them). Built by the
 * script host's build into kernel32.dll.so, a name .NET probes for "kernel32.dll".
 */
#include <locale.h>
#include <stdint.h>
#include <string.h>

static const struct { const char *name; uint32_t lcid; } Locales[] = {
	{ "en_US", 0x0409 }, { "en_GB", 0x0809 }, { "en_AU", 0x0C09 }, { "en_CA", 0x1009 },
	{ "de_DE", 0x0407 }, { "de_AT", 0x0C07 }, { "de_CH", 0x0807 }, { "fr_FR", 0x040C },
	{ "fr_CA", 0x0C0C }, { "es_ES", 0x0C0A }, { "it_IT", 0x0410 }, { "nl_NL", 0x0413 },
	{ "pt_BR", 0x0416 }, { "pt_PT", 0x0816 }, { "sv_SE", 0x041D }, { "da_DK", 0x0406 },
	{ "nb_NO", 0x0414 }, { "fi_FI", 0x040B }, { "pl_PL", 0x0415 }, { "cs_CZ", 0x0405 },
	{ "ru_RU", 0x0419 }, { "ja_JP", 0x0411 }, { "zh_CN", 0x0804 }, { "ko_KR", 0x0412 },
};

uint32_t GetSystemDefaultLCID(void)
{
	const char *current = setlocale(LC_CTYPE, "");
	for (size_t i = 0; current && i < sizeof Locales / sizeof Locales[0]; i++) {
		if (strncmp(current, Locales[i].name, 5) == 0) return Locales[i].lcid;
	}
	/* "C", "POSIX" and locales not listed: the invariant locale. */
	return 0x007F;
}
