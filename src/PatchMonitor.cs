/*
 * Module entry point that picks the legacy or current patch monitor by appliance version and turns
 * any exception into a failure response.
 */
using System;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.PatchMonitoringModule
{
	public class PatchMonitor : NBaseModule
	{
		public PatchMonitor()
		{
			moduleName = "PatchMonitoringModule";
		}

		public override DTOResponse Execute(DTORequest taskParmeter)
		{
			DTOResponse dtoResponse = null;
			try
			{
				if (ApplianceConfig.Instance.ApplianceVersion.StartsWith("8.1.0"))
				{
					OldPatchMonitor oldpatchMonitor = new OldPatchMonitor();
					dtoResponse = oldpatchMonitor.Execute(taskParmeter);
				}
				else
				{
					NewPatchMonitor newpatchMonitor = new NewPatchMonitor();
					dtoResponse = newpatchMonitor.Execute(taskParmeter);
				}
			}
			catch (Exception ex)
			{
				// The failure text starts with "201 Failed".
				dtoResponse = new DTOResponse(taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), "201 Failed. Exception:" + ex.Message);
				if (Logger.IsErrorEnabled)
				{
					Logger.ErrorFormat("Patch Monitoring Status: Failed. TaskID = {0}. Exception: {1}", taskParmeter.TaskID, ex);
				}
			}
			return dtoResponse;
		}
	}
}
