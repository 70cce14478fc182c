using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.PatchMonitoringModule;

namespace PatchMonitorExample
{
	/// <summary>
	/// Plays the agent's part: sets the appliance, runs one task a number of times with the same
	/// request, as the agent re-runs a scheduled task, and prints each response.
	/// Arguments: version timeoutMinutes taskId age_limit Patch_Type_List runs. An empty argument
	/// ("") leaves that value unset.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 6)
			{
				Console.Error.WriteLine("usage: PatchMonitorExample.exe version timeoutMinutes taskId age_limit Patch_Type_List runs");
				return 2;
			}
			log4net.Config.BasicConfigurator.Configure();
			if (args[0] != string.Empty)
			{
				ApplianceConfig.Instance.ApplianceVersion = args[0];
			}
			ApplianceConfig.Instance.PatchSuppressionTimeoutMinutes = int.Parse(args[1]);
			Hashtable parameters = new Hashtable();
			if (args[3] != string.Empty)
			{
				parameters["age_limit"] = args[3];
			}
			if (args[4] != string.Empty)
			{
				parameters["Patch_Type_List"] = args[4];
			}
			DTORequest request = new DTORequest(int.Parse(args[2]), parameters);
			int runs = int.Parse(args[5]);
			for (int run = 1; run <= runs; run++)
			{
				DTOResponse response = new PatchMonitor().Execute(request);
				Console.WriteLine("Run {0}: TaskID = {1}, Time = {2}, Message = {3}", run, response.TaskID, response.Time, response.Message);
				foreach (T_Data data in response.Data ?? new T_Data[0])
				{
					Console.WriteLine("TaskID = {0}, LocalScanTime = {1}", data.TaskID, data.LocalScanTime);
					foreach (T_Cooked cooked in data.Cooked)
					{
						Console.WriteLine("{0} = {1}", cooked.ScanDetail, cooked.CookedData);
					}
				}
			}
			return 0;
		}
	}
}
