// Stand-in for the agent framework's Windows service manager calls. Each service's state (Running,
// Stopped or Disabled) stands as a "name=State" line in services.txt in the host's base directory;
// a service not named there runs. A disabled service stays stopped when started.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dradaria.agent.framework.util
{
	public static class ServiceUtil
	{
		public static readonly string StateFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.txt");

		public static bool IsRunning(string name)
		{
			return GetState(name) == "Running";
		}

		public static void StartService(string name, bool wait, TimeSpan timeout)
		{
			if (GetState(name) == "Stopped")
			{
				SetState(name, "Running");
			}
		}

		public static void StopService(string name, bool wait, TimeSpan timeout)
		{
			if (GetState(name) == "Running")
			{
				SetState(name, "Stopped");
			}
		}

		static Dictionary<string, string> ReadStates()
		{
			Dictionary<string, string> states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (File.Exists(StateFileName))
			{
				foreach (string line in File.ReadAllLines(StateFileName))
				{
					string[] parts = line.Split('=');
					if (parts.Length == 2)
					{
						states[parts[0].Trim()] = parts[1].Trim();
					}
				}
			}
			return states;
		}

		static string GetState(string name)
		{
			string state;
			return ReadStates().TryGetValue(name, out state) ? state : "Running";
		}

		static void SetState(string name, string state)
		{
			Dictionary<string, string> states = ReadStates();
			states[name] = state;
			File.WriteAllLines(StateFileName, states.Select(s => s.Key + "=" + s.Value));
		}
	}
}
