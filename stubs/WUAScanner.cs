// Stand-in for the agent framework's Windows Update scanner. The machine's pending updates stand in
// updates.xml in the host's base directory, in the XML that SerializeObject writes. Where that file
// is missing or unreadable, the scan fails as Windows Update does, with a COMException.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace dradaria.agent.framework.AssetDiscovery
{
	public class WUAScanner
	{
		public static readonly string UpdateFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.xml");
		public static readonly string ServiceFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service.db");
		public static readonly string AssetFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Asset.db");
		// WU_E_PT_WINHTTP_NAME_NOT_RESOLVED: what Windows Update gives when it cannot reach its server.
		const int SCAN_FAILED = unchecked((int)0x8024402C);

		public enum Category
		{
			Security, Critical, ServicePack, Driver, RollUp, FeaturePack, Update, DefinitionFile, Tools, Unknown
		}

		public enum UpdateStatus
		{
			Missing, HaveError, Superseeded
		}

		public enum UpdateSearchFlag
		{
			MissingAndError
		}

		public class UpdateInfo
		{
			public string UpdateID { get; set; }

			public string Title { get; set; }

			public string Description { get; set; }

			public string[] Products { get; set; }

			public Category Category { get; set; }

			public string CategoryString
			{
				get { return ConvertCategoryToString(Category); }
			}

			public DateTime ReleaseDate { get; set; }

			public string[] MoreInfoURLs { get; set; }

			public UpdateStatus Status { get; set; }
		}

		public static string ConvertCategoryToString(Category category)
		{
			return category.ToString();
		}

		public static string ConvertUpdateStatusToString(UpdateStatus status)
		{
			return status.ToString();
		}

		public static UpdateInfo[] GetUpdates(UpdateSearchFlag flag)
		{
			try
			{
				return DeSerializeObject(UpdateFileName) ?? throw new FileNotFoundException(UpdateFileName);
			}
			catch (Exception)
			{
				// Mono leaves a COMException's own message empty, so the HRESULT text is written here.
				throw new COMException(string.Format("Exception from HRESULT: 0x{0:X8}", SCAN_FAILED), SCAN_FAILED);
			}
		}

		public static void SerializeObject(string file, UpdateInfo[] updates)
		{
			using (StreamWriter writer = new StreamWriter(file))
			{
				new XmlSerializer(typeof(UpdateInfo[])).Serialize(writer, updates);
			}
		}

		public static UpdateInfo[] DeSerializeObject(string file)
		{
			if (!File.Exists(file))
			{
				return null;
			}
			using (StreamReader reader = new StreamReader(file))
			{
				return (UpdateInfo[])new XmlSerializer(typeof(UpdateInfo[])).Deserialize(reader);
			}
		}

		public static bool CompareUpdateInfo(UpdateInfo[] a, UpdateInfo[] b)
		{
			if (a == null || b == null)
			{
				return a == b;
			}
			return a.Length == b.Length && a.All(x => b.Any(y => y.UpdateID == x.UpdateID && y.Status == x.Status));
		}
	}
}
