/*
 * Turns a Windows Update error message into readable text by pulling out the text after "HRESULT:
 * " and using it as a resource key. The descriptions table is tried first, then the codes table.
 * Any failure yields an empty string. Both resource managers read from a module DLL in a modules
 * folder beside the base directory, loaded when the class is first used.
 */
using System;
using System.Resources;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;

namespace dradaria.agent.module.PatchMonitoringModule
{
	public class ErrorHandler
	{
		/// <summary>
		/// Captures everything after "HRESULT: " to the end of the input, e.g. "Failed. HRESULT:
		/// 0x80240022" gives "0x80240022".
		/// </summary>
		static readonly string PATTERN = "HRESULT[:]\\s(.*)$";
		static readonly string MODULE_DLL = "PatchMonitoringModule.dll";
		static readonly string UPDATE_CODE_RESOURCE_NAMESPACE = "dradaria.agent.module.PatchMonitoringModule.WindowsUpdateCodes";
		static readonly string UPDATE_DESC_RESOURCE_NAMESPACE = "dradaria.agent.module.PatchMonitoringModule.WindowsUpdateDescriptions";
		static readonly string PATH_TO_DLL = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\modules");
		static ResourceManager rmCodes = new ResourceManager(UPDATE_CODE_RESOURCE_NAMESPACE, Assembly.LoadFrom(Path.Combine(PATH_TO_DLL, MODULE_DLL)));
		static ResourceManager rmDescs = new ResourceManager(UPDATE_DESC_RESOURCE_NAMESPACE, Assembly.LoadFrom(Path.Combine(PATH_TO_DLL, MODULE_DLL)));

		public static string ErrorLookup(Exception e)
		{
			return ErrorLookup(e.Message);
		}

		public static string ErrorLookup(string s)
		{
			string message = string.Empty;
			try
			{
				string key = ExtractCOMException(s);
				message = rmDescs.GetString(key.Trim());
				// The codes table is consulted only when no non-empty description exists.
				if (string.IsNullOrEmpty(message))
				{
					message = rmCodes.GetString(key.Trim());
				}
			}
			catch
			{
				message = string.Empty;
			}

			return message;
		}

		public static string ExtractCOMException(string s)
		{
			string key = string.Empty;
			try
			{
				Match m = Regex.Match(s, PATTERN);
				// With no match, group 1 is empty, so the key is an empty string.
				key = m.Groups[1].ToString();
			}
			catch
			{
				key = string.Empty;
			}
			return key;
		}
	}
}
