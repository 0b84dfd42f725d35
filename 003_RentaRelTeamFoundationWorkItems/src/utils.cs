/*
 * Converts a Delphi floating day count into a DateTime by adding that many days, including any
 * fraction, to the fixed base date.
 */
using System;

using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace RentaRel.TeamFoundation.WorkItems
{
	class Utils
	{
		public static DateTime DelphiDateTimeConvert(double delphitime)
		{			
			// this is 12/30/1899, MinVal is 1/1/0001
			DateTime baseDate = new DateTime(1899, 12, 30);
			// A value of 1.5 adds 1.5 × TicksPerDay, giving noon on the next day. The cast
			// truncates any part of a tick.
			baseDate = new DateTime(baseDate.Ticks + (long)(TimeSpan.TicksPerDay * delphitime));
			return baseDate;			
		}

	}
}
