/*
 * Runs PatchMonitor as the agent does, against files in the host's base directory that hold
 * pending updates, service states and saved scan results, then checks the cooked data, failure
 * messages and what is left in files and the task table. The constructor deletes those files and
 * resets the ApplianceConfig singleton, so each test starts from the same five updates under
 * version 8.1.0.1. Helpers build task 7 with a fresh parameter table, so a test that needs state
 * carried between runs reuses one request.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.util;
using dradaria.agent.module.PatchMonitoringModule;
using Xunit;

namespace PatchMonitoringModule.Tests
{
	/// <summary>
	/// Runs PatchMonitor as the agent does, on machine state written to the host's base directory.
	/// </summary>
	public class PatchMonitorTests
	{
		/// <summary>
		/// Every 201 failure message is expected to carry this sentence.
		/// </summary>
		const string KB_SENTENCE = "Please see KBA #10018";

		/// <summary>
		/// xUnit builds a new instance for each test, so this reset runs before every test.
		/// </summary>
		public PatchMonitorTests()
		{
			foreach (string file in new string[] { WUAScanner.UpdateFileName, WUAScanner.ServiceFileName, WUAScanner.AssetFileName, ServiceUtil.StateFileName })
			{
				File.Delete(file);
			}
			ApplianceConfig.Instance.ApplianceVersion = "8.1.0.1";
			ApplianceConfig.Instance.PatchSuppressionTimeoutMinutes = 30;
			// With the default types and a 30-day limit, KB1 (100 days) and KB5 (60) pass the age
			// check. KB2 is too new, KB3 is superseded and KB4 is a driver.
			WritePendingUpdates(
				Update("KB1", WUAScanner.Category.Security, 100, WUAScanner.UpdateStatus.Missing),
				Update("KB2", WUAScanner.Category.Critical, 1, WUAScanner.UpdateStatus.HaveError),
				Update("KB3", WUAScanner.Category.Security, 200, WUAScanner.UpdateStatus.Superseeded),
				Update("KB4", WUAScanner.Category.Driver, 90, WUAScanner.UpdateStatus.Missing),
				Update("KB5", WUAScanner.Category.Security, 60, WUAScanner.UpdateStatus.HaveError));
		}

		/// <summary>
		/// ReleaseDate lies daysOld days before now, and that is the age the by-age checks compare
		/// with age_limit.
		/// </summary>
		static WUAScanner.UpdateInfo Update(string id, WUAScanner.Category category, int daysOld, WUAScanner.UpdateStatus status)
		{
			return new WUAScanner.UpdateInfo { UpdateID = id, Title = id + " title", Description = id + " text", Category = category, ReleaseDate = DateTime.Now.AddDays(-daysOld), Status = status };
		}

		static void WritePendingUpdates(params WUAScanner.UpdateInfo[] updates)
		{
			WUAScanner.SerializeObject(WUAScanner.UpdateFileName, updates);
		}

		/// <summary>
		/// A null ageLimit leaves age_limit out of the table altogether.
		/// </summary>
		static DTORequest Task(string ageLimit, string patchTypes = "Security,Critical")
		{
			Hashtable parameters = new Hashtable();
			if (ageLimit != null)
			{
				parameters["age_limit"] = ageLimit;
			}
			parameters["Patch_Type_List"] = patchTypes;
			return new DTORequest(7, parameters);
		}

		static DTOResponse Run(DTORequest request)
		{
			return new PatchMonitor().Execute(request);
		}

		/// <summary>
		/// Single fails when the scan detail is absent or repeated, so each name must appear
		/// exactly once.
		/// </summary>
		static string Cooked(DTOResponse response, string scanDetail)
		{
			return response.Data[0].Cooked.Single(c => c.ScanDetail == scanDetail).CookedData;
		}

		[Fact]
		public void OldCheckCooksListedTypesAndAgeLeavingSupersededOut()
		{
			DTOResponse response = Run(Task("30"));

			// The count fixes the whole set of scan details, so adding or dropping one changes
			// this number.
			Assert.Equal(24, response.Data[0].Cooked.Length);
			Assert.Equal(7, response.Data[0].TaskID);
			// KB1, KB2 and KB5 are of the listed types; KB3 is superseded, KB4 is a driver.
			Assert.Equal("3", Cooked(response, "PATCH_MISSING_COUNT"));
			Assert.Equal("2", Cooked(response, "PATCH_WITHERROR_COUNT"));
			// Category lists take every type, oldest first.
			Assert.Equal("2", Cooked(response, "PATCH_MISSING_SECURITY_COUNT"));
			// Fields are joined by five pipes, and a field these updates leave unset shows as "-".
			Assert.StartsWith("KB1|||||KB1 title|||||KB1 text|||||-|||||Security|||||", Cooked(response, "PATCH_MISSING_SECURITY_DETAILS"));
			// The text after KB5's id is KB5's own row, so this checks that its status is
			// HaveError.
			Assert.Contains("|||||HaveError", Cooked(response, "PATCH_MISSING_SECURITY_DETAILS").Split(new string[] { "KB5|||||" }, StringSplitOptions.None)[1]);
			Assert.Equal("1", Cooked(response, "PATCH_MISSING_DRIVER_COUNT"));
			Assert.Equal("0", Cooked(response, "PATCH_MISSING_SP_COUNT"));
			// An empty category gives a count of 0 and an empty details string.
			Assert.Equal(string.Empty, Cooked(response, "PATCH_MISSING_SP_DETAILS"));
			// By age: listed types at least 30 days old, with the age in days last.
			Assert.Equal("2", Cooked(response, "PATCH_BY_AGE_COUNT"));
			// KB5, at 60 days, is the youngest listed update old enough, so it ends the
			// oldest-first list.
			Assert.EndsWith("|||||HaveError|||||60", Cooked(response, "PATCH_MISSING_BY_AGE_DETAILS"));
		}

		[Fact]
		public void NewCheckGivesTheSameCookedData()
		{
			DTOResponse oldResponse = Run(Task("30"));
			// Changing the version sends the run to the other check. The comparison checks order
			// as well as content.
			ApplianceConfig.Instance.ApplianceVersion = "9.0.0";

			DTOResponse newResponse = Run(Task("30"));

			Assert.Equal(oldResponse.Data[0].Cooked.Select(c => c.ScanDetail + c.CookedData), newResponse.Data[0].Cooked.Select(c => c.ScanDetail + c.CookedData));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("thirty")]
		public void AgeLimitMissingOrNotANumberAnswers201(string ageLimit)
		{
			// A missing limit and a non-numeric one both end in a message with no data.
			DTOResponse response = Run(Task(ageLimit));

			Assert.Null(response.Data);
			Assert.StartsWith("201 ", response.Message);
			Assert.Contains(KB_SENTENCE, response.Message);
		}

		[Fact]
		public void NoApplianceVersionAnswersFailedWithTheTaskId()
		{
			// With no version, no check can be chosen. The answer still carries the request's task
			// id, as a string.
			ApplianceConfig.Instance.ApplianceVersion = null;

			DTOResponse response = Run(Task("30"));

			Assert.Equal("7", response.TaskID);
			Assert.StartsWith("201 Failed. Exception:", response.Message);
		}

		[Fact]
		public void ScanSetsTheSyncFlagOnlyWhereTheAssetFileDiffers()
		{
			// With no Asset.db yet, the first scan counts as new patch information.
			Run(Task("30"));
			Assert.True(DiscoveryConfig.Instance.ServiceFoundNewPatchInfo);

			// Once Asset.db matches the saved scan, the same scan again clears the flag.
			File.Copy(WUAScanner.ServiceFileName, WUAScanner.AssetFileName);
			Run(Task("30"));
			Assert.False(DiscoveryConfig.Instance.ServiceFoundNewPatchInfo);

			// One update with a different status no longer matches Asset.db, and Service.db is
			// rewritten with this scan.
			WritePendingUpdates(Update("KB1", WUAScanner.Category.Security, 100, WUAScanner.UpdateStatus.HaveError));
			Run(Task("30"));
			Assert.True(DiscoveryConfig.Instance.ServiceFoundNewPatchInfo);
			Assert.Equal("KB1", WUAScanner.DeSerializeObject(WUAScanner.ServiceFileName).Single().UpdateID);
		}

		[Theory]
		[InlineData("Stopped", true)]
		[InlineData("Disabled", false)]
		public void StoppedServiceIsStartedAndDisabledOneFails(string state, bool scans)
		{
			// A Stopped service is started and the scan runs. A Disabled one stays stopped, so the
			// run answers the service message with no data.
			File.WriteAllText(ServiceUtil.StateFileName, "wuauserv=" + state);

			DTOResponse response = Run(Task("30"));

			Assert.Equal(scans, response.Data != null);
			Assert.Equal(scans, ServiceUtil.IsRunning("wuauserv"));
			Assert.Equal(scans ? null : "201 Automatic Update service is not running.", response.Message);
		}

		[Fact]
		public void WindowsUpdateFailureIsSuppressedUntilTheTimeoutThenReported()
		{
			// Without updates.xml, every scan fails with the COMException for 0x8024402C.
			File.Delete(WUAScanner.UpdateFileName);
			// Reusing one request keeps one parameter table, where ErrorStartTime survives between
			// runs.
			DTORequest request = Task("30");
			Hashtable parameters = request.getTaskParameter();

			// The first failure records its start time and sends nothing.
			DTOResponse opening = Run(request);
			Assert.Null(opening.Message);
			Assert.Null(opening.Data);
			string startTime = (string)parameters["ErrorStartTime"];
			Assert.NotNull(startTime);

			// Within the 30-minute timeout the failure stays silent, and the start time is kept
			// rather than reset.
			DTOResponse inside = Run(request);
			Assert.Null(inside.Message);
			Assert.Equal(startTime, parameters["ErrorStartTime"]);

			// A timeout of 0 puts the earlier start past the limit, so the error is reported and
			// the start time removed.
			ApplianceConfig.Instance.PatchSuppressionTimeoutMinutes = 0;
			DTOResponse past = Run(request);
			Assert.StartsWith("201 - Windows Update Error: (0x8024402C) Microsoft Error Message: The proxy server or the target server name cannot be resolved. - " + KB_SENTENCE, past.Message);
			Assert.False(parameters.ContainsKey("ErrorStartTime"));

			// The start time is put back and the scan is made to succeed, which shows that success
			// clears it too.
			parameters["ErrorStartTime"] = startTime;
			WritePendingUpdates(Update("KB1", WUAScanner.Category.Security, 100, WUAScanner.UpdateStatus.Missing));
			Assert.NotNull(Run(request).Data);
			Assert.False(parameters.ContainsKey("ErrorStartTime"));
		}
	}
}
