// Stand-in for the agent framework's time and string helpers.
using System;

namespace dradaria.agent.framework.util
{
	public static class Utility
	{
		public static string GetCurrentTimeString()
		{
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}
	}

	public static class StringUtilities
	{
		public static string MergeStrings(string[] values)
		{
			return values == null ? string.Empty : string.Join("|||||", values);
		}
	}
}
