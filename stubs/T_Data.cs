// Stand-in for the agent framework's server proxy types that carry cooked scan data.
namespace dradaria.agent.framework.serverproxy
{
	public class T_Data
	{
		public int TaskID { get; set; }

		public string LocalScanTime { get; set; }

		public T_Cooked[] Cooked { get; set; }
	}

	public class T_Cooked
	{
		public string ScanDetail { get; set; }

		public string CookedData { get; set; }
	}
}
