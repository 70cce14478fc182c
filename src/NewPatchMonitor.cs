namespace dradaria.agent.module.PatchMonitoringModule
{
	/// <summary>
	/// The check for every appliance version but 8.1.0. It runs the same patch scan as
	/// OldPatchMonitor.
	/// </summary>
	public class NewPatchMonitor : OldPatchMonitor
	{
	}
}
