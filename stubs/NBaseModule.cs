// Stand-in for the agent framework's module base class: the agent hands each task to Execute.
using log4net;

namespace dradaria.agent.framework
{
	public abstract class NBaseModule
	{
		protected string moduleName;

		protected ILog Logger
		{
			get { return LogManager.GetLogger(GetType()); }
		}

		public abstract DTOResponse Execute(DTORequest taskParameter);
	}
}
