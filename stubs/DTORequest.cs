// Stand-in for the agent framework's task request: the task id and its parameter table. The agent
// hands the same table to every run of a task, so a module may keep values in it between runs.
using System.Collections;

namespace dradaria.agent.framework
{
	public class DTORequest
	{
		private Hashtable taskParameter;

		public DTORequest(int taskID, Hashtable taskParameter)
		{
			TaskID = taskID;
			this.taskParameter = taskParameter;
		}

		public int TaskID { get; private set; }

		public Hashtable getTaskParameter()
		{
			return taskParameter;
		}
	}
}
