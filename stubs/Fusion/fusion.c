/*
 * Stand-in for the native fusion library's assembly cache (fusion.dll) for GACTool under Mono.
 * CreateAssemblyCache hands out an object laid out as IAssemblyCache: IUnknown's three slots,
 * then UninstallAssembly, QueryAssemblyInfo, CreateAssemblyCacheItem, CreateAssemblyScavenger
 * and InstallAssembly. Install and uninstall hand on to Mono's gacutil (-i FILE, -u NAME), with
 * "-root DIR" when GACTOOL_GAC_ROOT is set, and turn its failure into a failing HRESULT.
 * Strings arrive as UTF-16 (LPWStr).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_FAIL ((int32_t)0x80004005)
#define HRESULT_FILE_NOT_FOUND ((int32_t)0x80070002)

typedef struct AssemblyCache { const void *vtable; } AssemblyCache;

/* UTF-16 to UTF-8, enough for file paths and assembly names. */
static char *to_utf8(const uint16_t *text)
{
	size_t length = 0, at = 0;
	while (text[length]) length++;
	char *result = malloc(length * 3 + 1);
	for (size_t i = 0; i < length; i++) {
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		if (c < 0x80) result[at++] = (char)c;
		else if (c < 0x800) { result[at++] = 0xC0 | (c >> 6); result[at++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { result[at++] = 0xE0 | (c >> 12); result[at++] = 0x80 | ((c >> 6) & 0x3F); result[at++] = 0x80 | (c & 0x3F); }
		else { result[at++] = 0xF0 | (c >> 18); result[at++] = 0x80 | ((c >> 12) & 0x3F); result[at++] = 0x80 | ((c >> 6) & 0x3F); result[at++] = 0x80 | (c & 0x3F); }
	}
	result[at] = 0;
	return result;
}

/* Runs "gacutil SWITCH ARGUMENT [-root DIR]", echoes its output and returns its exit code; the
 * output is kept in OUTPUT. */
static int gacutil(const char *option, const uint16_t *argument, char *output, size_t size)
{
	char *text = to_utf8(argument);
	const char *root = getenv("GACTOOL_GAC_ROOT");
	const char *args[] = { "gacutil", option, text, root ? "-root" : NULL, root, NULL };
	int pipes[2], status = -1;
	size_t used = 0;
	ssize_t got;
	if (pipe(pipes) != 0) { free(text); return -1; }
	pid_t child = fork();
	if (child == 0) {
		dup2(pipes[1], 1);
		dup2(pipes[1], 2);
		close(pipes[0]);
		execvp("gacutil", (char *const *)args);
		_exit(127);
	}
	close(pipes[1]);
	while ((got = read(pipes[0], output + used, size - 1 - used)) > 0) used += (size_t)got;
	output[used] = 0;
	close(pipes[0]);
	fputs(output, stderr);
	if (child > 0) waitpid(child, &status, 0);
	free(text);
	return child > 0 && WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

static int32_t QueryInterface(AssemblyCache *self, const void *iid, void **object) { *object = self; return S_OK; }
static uint32_t AddRef(AssemblyCache *self) { return 1; }
static uint32_t Release(AssemblyCache *self) { return 1; }

static int32_t UninstallAssembly(AssemblyCache *self, uint32_t flags, const uint16_t *name, void *reserved, uint32_t *disposition)
{
	char output[8192];
	if (gacutil("-u", name, output, sizeof output) != 0) return E_FAIL;
	/* gacutil succeeds even when nothing matched; fusion reports that the name is not there. */
	if (strstr(output, "Assemblies uninstalled = 0")) { if (disposition) *disposition = 3; return HRESULT_FILE_NOT_FOUND; }
	if (disposition) *disposition = 1;
	return S_OK;
}

static int32_t QueryAssemblyInfo(AssemblyCache *self, uint32_t flags, const uint16_t *name, void *info) { return E_NOTIMPL; }
static int32_t CreateAssemblyCacheItem(AssemblyCache *self, uint32_t flags, void *reserved, void **item, const uint16_t *name) { return E_NOTIMPL; }
static int32_t CreateAssemblyScavenger(AssemblyCache *self, void **scavenger) { return E_NOTIMPL; }

static int32_t InstallAssembly(AssemblyCache *self, uint32_t flags, const uint16_t *path, void *reserved)
{
	char output[8192];
	return gacutil("-i", path, output, sizeof output) == 0 ? S_OK : E_FAIL;
}

static const void *const AssemblyCacheVtable[] = {
	QueryInterface, AddRef, Release,
	UninstallAssembly, QueryAssemblyInfo, CreateAssemblyCacheItem, CreateAssemblyScavenger, InstallAssembly
};

static AssemblyCache TheCache = { AssemblyCacheVtable };

int32_t CreateAssemblyCache(AssemblyCache **cache, uint32_t reserved)
{
	*cache = &TheCache;
	return S_OK;
}
