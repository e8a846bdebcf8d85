/*
 * Writes messages to Trace only while the static ForceLogging flag is set.
 */
using System.Diagnostics;

namespace evrilix.CSharpScript.Utilities
{
	public static class Logger
	{
		public static bool ForceLogging;

		public static void Log(string message)
		{
			if (ForceLogging)
			{
				Trace.WriteLine(message);
			}
		}
	}
}
