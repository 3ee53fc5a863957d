using System;
using System.Linq;

namespace Obrefen.Printers.Extensions.Common.Utility
{
	public class AppServiceCommon
	{
		/// <summary>
		/// Limits for the adaptive startup timeout; any stored value is clamped to 10..30 seconds
		/// before use.
		/// </summary>
		private static int _minPrintHelperStartupTimeoutInSeconds = 10;
		private static int _maxPrintHelperStartupTimeoutInSeconds = 30;

		private static int timeoutSecondsStatic = -1; //init to invalid so we know if we have not recalulated it.

		public static int GetPrintHelperStartupTimeoutInSeconds()
		{
			//we want to recalulate the GetCurrentPrintHelperAdaptiveTimeoutInSeconds value whenever the applicaiton starts up. 
			return GetCurrentPrintHelperAdaptiveTimeoutInSeconds();
		}

		public static int GetAppServiceTimeoutInSeconds()//this is the total amount of time to wait for the response; it should be larger than the PrintHelper timeout, but not by a ton.
		{
			// Integer math, so 10 gives 15 and 30 gives 45; the multiply comes first so the half
			// is not lost to truncation.
			return GetCurrentPrintHelperAdaptiveTimeoutInSeconds() * 3 / 2; //make it out 1.5 times longer..to give time for PrintHelper to timeout but we won't be sitting here for too long. 
		}

		private static int EnforceAdaptiveTimeoutMixMaxRange(int timeoutInSeconds)
		{
			// Clamp to the max first, then raise to the min, so the result always lands in 10..30.
			timeoutInSeconds = Math.Min(timeoutInSeconds, _maxPrintHelperStartupTimeoutInSeconds);
			timeoutInSeconds = Math.Max(timeoutInSeconds, _minPrintHelperStartupTimeoutInSeconds);
			return timeoutInSeconds;
		}

		public static int GetCurrentPrintHelperAdaptiveTimeoutInSeconds()
		{
			// Preset to the max so a missing or non-int setting leaves the longest allowed wait.
			timeoutSecondsStatic = _maxPrintHelperStartupTimeoutInSeconds; //preset to max, if something goes wrong.

			try
			{
				// Throws when the key is absent or the stored value is not a boxed int; either
				// case keeps the preset.
				timeoutSecondsStatic = (int)Windows.Storage.ApplicationData.Current.LocalSettings.Values["PrintHelperAdaptiveTimeout"];
			}
			catch
			{
				//it has not been calculated yet..so we keep the max preset.
			}
			finally
			{
				// Runs on both paths, so even a stored value like 5 or 100 comes back as 10 or 30.
				timeoutSecondsStatic = EnforceAdaptiveTimeoutMixMaxRange(timeoutSecondsStatic);
			}

			return timeoutSecondsStatic;
		}
	}
}
