// Stand-in for the agent framework's appliance settings; the agent (here the example) sets them.
namespace dradaria.agent.framework
{
	public class ApplianceConfig
	{
		public static readonly ApplianceConfig Instance = new ApplianceConfig();

		public string ApplianceVersion { get; set; }

		public int PatchSuppressionTimeoutMinutes { get; set; }
	}
}
