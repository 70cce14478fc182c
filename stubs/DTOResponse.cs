// Stand-in for the agent framework's task response: a message, or cooked data, for the agent to
// send to its server. An empty response sends nothing.
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
	public class DTOResponse
	{
		public DTOResponse()
		{
		}

		public DTOResponse(string taskId, string time, string message)
		{
			TaskID = taskId;
			Time = time;
			Message = message;
		}

		public DTOResponse(T_Data[] data)
		{
			Data = data;
		}

		public string TaskID { get; private set; }

		public string Time { get; private set; }

		public string Message { get; private set; }

		public T_Data[] Data { get; private set; }
	}
}
