// Stand-in for the agent framework's asset discovery settings: the patch sync flags, kept as
// "name=True|False" lines in discovery.txt in the host's base directory and read back on start.
using System;
using System.IO;

namespace dradaria.agent.framework.AssetDiscovery
{
	public class DiscoveryConfig
	{
		public static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "discovery.txt");
		public static readonly DiscoveryConfig Instance = new DiscoveryConfig();

		DiscoveryConfig()
		{
			if (File.Exists(FileName))
			{
				foreach (string line in File.ReadAllLines(FileName))
				{
					string[] parts = line.Split('=');
					if (parts[0] == "ServiceFoundNewPatchInfo")
					{
						ServiceFoundNewPatchInfo = bool.Parse(parts[1]);
					}
					else if (parts[0] == "DiscoFoundNewPatchInfo")
					{
						DiscoFoundNewPatchInfo = bool.Parse(parts[1]);
					}
				}
			}
		}

		public bool ServiceFoundNewPatchInfo { get; set; }

		public bool DiscoFoundNewPatchInfo { get; set; }

		public void TurnoffPatchSynFlags()
		{
			ServiceFoundNewPatchInfo = false;
			DiscoFoundNewPatchInfo = false;
			Save();
		}

		public void Save()
		{
			File.WriteAllLines(FileName, new string[] { "ServiceFoundNewPatchInfo=" + ServiceFoundNewPatchInfo, "DiscoFoundNewPatchInfo=" + DiscoFoundNewPatchInfo });
		}
	}
}
