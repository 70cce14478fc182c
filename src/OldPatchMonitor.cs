/*
 * Runs a Windows Update Agent scan for missing and failed updates and turns the result into one
 * cooked-data response for the server. Execute guards Execute_Specialhandled. That method first
 * checks that the update service runs. It then calls PatchDetails with the age limit and the
 * comma-separated category list read from the task parameters. On a COM (HRESULT) failure it
 * restarts the service and retries once. A start time kept under ErrorStartTime in the Hashtable
 * from getTaskParameter lets repeated HRESULT failures return an empty response until the
 * configured suppression window runs out. PatchDetails sorts, counts and formats the updates, with
 * BuildString and ReplaceNullWithHyphen, into one T_Cooked entry per ScanDetails name.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace dradaria.agent.module.PatchMonitoringModule
{
    using framework;
    using framework.util;
    using framework.AssetDiscovery;
    using framework.serverproxy;

    /// <summary>
    /// The old version of Patch Monitor, for use with compatibility mode
    /// and patch management.
    /// </summary>
    public class OldPatchMonitor : NBaseModule
    {
        #region > Fields , Constants And Enums <

        /// <summary>
        /// Keys read from the task parameter table. The Patch_Type_List value is a comma-separated
        /// list compared against each patch's CategoryString. The age_limit value is parsed with
        /// Int64.Parse and compared against a patch's age in days.
        /// </summary>
        private const string Patch_Type_List_Key = "Patch_Type_List";
        private const string age_limit_Key = "age_limit";
        private const string SpecialHandlingMessage = "Special Handling Required";
        /// <summary>
        /// Appended to the text of 201 failure responses in Execute and in the non-HRESULT branch
        /// of Execute_Specialhandled.
        /// </summary>
        private const string KBLinkMessage = "Please see KBA #10018 in the N-central online documentation.";
        /// <summary>
        /// Name of the Windows Update service. It is checked, started and restarted through
        /// ServiceUtil.
        /// </summary>
        private const string WUA_SERVICE = "wuauserv";
        /// <summary>
        /// Parameter key holding the local time of the first unrecovered HRESULT failure, written
        /// as "yyyy-MM-dd HH:mm:ss". It is added when a retry fails and no time is stored. It is
        /// removed after a successful scan or when the suppression window is exceeded.
        /// </summary>
        private const string ERROR_TIME_KEY = "ErrorStartTime";
        private const string DELIMITER = "|||||"; // 5 pipe's together
        /// <summary>
        /// Orders updates by ascending ReleaseDate, so Array.Sort puts the oldest release first in
        /// every detail list built from the sorted array.
        /// </summary>
        private static Comparison<WUAScanner.UpdateInfo> sortByDateMethod = ( a, b ) => DateTime.Compare( a.ReleaseDate, b.ReleaseDate );
        #endregion

        #region > Constructor <
        /// <summary>
        /// moduleName is the inherited module name set for NBaseModule.
        /// </summary>
        public OldPatchMonitor()
        {
            moduleName = "PatchMonitoringModule";
        }

        #endregion

        #region > Execute <
        /// <summary>
        /// Outermost boundary for the task. Any exception that escapes Execute_Specialhandled,
        /// including one thrown from its own catch block, is turned into a "201 Failed" response.
        /// The caller therefore receives a DTOResponse rather than an exception.
        /// </summary>
        public override DTOResponse Execute( DTORequest taskParmeter )
        {
            DTOResponse taskResponse = null;
            try
            {
                taskResponse = Execute_Specialhandled ( taskParmeter );
            }
            catch ( Exception ex )
            {
                // The text takes the form "201 Failed. Exception:" followed directly by the
                // exception message and the knowledge-base note, with no separator between them.
                taskResponse = new DTOResponse( taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), string.Format( "201 Failed. Exception:{0}{1}", ex.Message, KBLinkMessage ) );
                if ( Logger.IsErrorEnabled )
                {
                    Logger.ErrorFormat( "Patch Monitoring Status: Failed. TaskID = {0}. Exception: {1}", taskParmeter.TaskID, ex );
                }
            }
            return taskResponse;
        }

        /// <summary>
        /// Runs one scan. If the service is down, the response reports it; otherwise the result
        /// comes from PatchDetails. Exceptions whose message contains HRESULT get a service
        /// restart, a 10 second pause and one more scan. If that scan also fails, an empty response
        /// is returned until the suppression window ends. Other exceptions become a 201 response at
        /// once.
        /// </summary>
        private DTOResponse Execute_Specialhandled( DTORequest taskParmeter )
        {
            Hashtable parameters = null;
            DTOResponse taskResponse = null;
            try
            {
                // Called before the service check and the parameter reads, so it runs on every
                // task, even one that later fails. PatchDetails may set ServiceFoundNewPatchInfo
                // again after this call.
                DiscoveryConfig.Instance.TurnoffPatchSynFlags();
                parameters = taskParmeter.getTaskParameter();
                if ( Logger.IsDebugEnabled )
                {
                    Logger.DebugFormat( "Patch Monitoring Status: Started. TaskID = {0}", taskParmeter.TaskID );
                }
                // WUAServiceRunning tries one start when the service is stopped. Only when it is
                // still not running does the task stop here, with a 201 response and no scan.
                if ( !WUAServiceRunning() )
                {
                    taskResponse = new DTOResponse( taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), "201 Automatic Update service is not running." );
                    if ( Logger.IsErrorEnabled )
                    {
                        Logger.ErrorFormat( "Patch Monitoring Status: Failed. TaskID = {0}. Automatic Update service is not running", taskParmeter.TaskID );
                    }

                }
                // More Agent Based Patch Management Task: in addition to ..., checking new released patches , return cooked data
                else
                {
                    // A missing or non-numeric age_limit makes Int64.Parse throw. That exception
                    // goes to the catch below and, unless its message contains HRESULT, becomes a
                    // plain 201 response without any retry.
                    taskResponse = PatchDetails( taskParmeter.TaskID, Int64.Parse ( ( string ) parameters[age_limit_Key] ), ( string ) parameters[Patch_Type_List_Key] );
                    // A successful scan ends any running suppression window, so the next HRESULT
                    // failure starts a fresh one.
                    if ( parameters.ContainsKey( ERROR_TIME_KEY ) )
                    {
                        parameters.Remove(ERROR_TIME_KEY);
                    }
                }
            }
            catch ( System.Exception ex )
            {
                // A message containing HRESULT is treated as a COM error from the update agent.
                // Only those errors take the restart-and-retry path; everything else goes to the
                // else branch at the end.
                if ( ex.Message.Contains( "HRESULT" ) )
                {
                    if ( Logger.IsErrorEnabled )
                    {
                        // Logs the error code pulled from the message text next to its looked-up
                        // description.
                        Logger.ErrorFormat ( "Error: {0} - {1}", ErrorHandler.ExtractCOMException ( ex.Message ), ErrorHandler.ErrorLookup ( ex ) );
                    }
                    try
                    {
                        if ( Logger.IsWarnEnabled )
                        {
                            Logger.WarnFormat( "Restarting {0}...", WUA_SERVICE );
                        }
                        // Stop and start each wait up to two minutes. If either throws, the
                        // failure is only logged and the retry below still runs.
                        ServiceUtil.StopService ( WUA_SERVICE, true, new TimeSpan ( 0, 2, 0 ) );
                        ServiceUtil.StartService ( WUA_SERVICE, true, new TimeSpan ( 0, 2, 0 ) );
                    }
                    catch ( Exception ex1 )
                    {
                        if ( Logger.IsWarnEnabled )
                        {
                            Logger.WarnFormat( "Could not restart {0}. Error: {1}", WUA_SERVICE, ex1.Message );
                        }
                    }

                    // Gives the restarted service 10 seconds (10 * 1000 ms) before the second
                    // scan.
                    System.Threading.Thread.Sleep( 10 * 1000 );
                    if ( Logger.IsWarnEnabled )
                    {
                        Logger.Warn( "Performing additional scan due to COM exceptions." );
                    }
                    try {
                        // Second and last attempt, with the same age limit and type list. Success
                        // replaces the response and clears any stored start time, just as on the
                        // first try.
                        taskResponse = PatchDetails( taskParmeter.TaskID, Int64.Parse ( ( string ) parameters[age_limit_Key] ), ( string ) parameters[Patch_Type_List_Key] );
                        if ( parameters.ContainsKey( ERROR_TIME_KEY ) )
                        {
                            parameters.Remove(ERROR_TIME_KEY);
                        }
                    }
                    catch ( Exception ex2 ) {

                        if ( Logger.IsErrorEnabled )
                        {
                            // ex2 is the retry's exception. The branch choice below still tests
                            // the first exception ex, whose message is known to contain HRESULT
                            // here. So the choice depends only on whether a start time is already
                            // stored.
                            Logger.ErrorFormat( "Error: {0}", ex2.Message );
                        }
                        // continue suppressing
                        if ( ex.Message.Contains( "HRESULT" ) && parameters.ContainsKey ( ERROR_TIME_KEY ) )
                        {
                            // A suppression window is already running: measure how long it has
                            // lasted and either keep suppressing or report the error.
                            if ( Logger.IsDebugEnabled )
                            {
                                Logger.DebugFormat( "Error: {0} - {1}", ErrorHandler.ExtractCOMException( ex2.Message ), ErrorHandler.ErrorLookup( ex2 ) );
                            }
                            if ( Logger.IsWarnEnabled )
                            {
                                Logger.WarnFormat( "Retry failed." );
                            }
                            // Example: stored "2000-01-01 10:00:00" and now 10:45 gives 45
                            // minutes. With PatchSuppressionTimeoutMinutes at 60, the failure is
                            // suppressed. At 60 minutes or more, the error is sent instead.
                            DateTime errorStartTime = DateTime.Parse( parameters[ERROR_TIME_KEY].ToString() );
                            TimeSpan durationSinceFirstError = DateTime.Now - errorStartTime;

                            if ( Logger.IsWarnEnabled )
                            {
                                Logger.WarnFormat( "Checking suppression time(minutes):{0}", durationSinceFirstError.TotalMinutes );
                            }
                            if ( durationSinceFirstError.TotalMinutes < ApplianceConfig.Instance.PatchSuppressionTimeoutMinutes )
                            {
                                if ( Logger.IsWarnEnabled )
                                {
                                    Logger.WarnFormat( "Suppressing HRESULT error code." );
                                }
                                // Within the window, the parameterless DTOResponse is returned in
                                // place of an error.
                                taskResponse = new DTOResponse();
                            }
                            else
                            {
                                if ( Logger.IsWarnEnabled )
                                {
                                    Logger.WarnFormat( "Suppression timed out. Sending error to server." );
                                }
                                // The reported code and description come from the retry's
                                // exception ex2, not from the first failure.
                                string error = String.Format( "201 - Windows Update Error: ({0}) Microsoft Error Message: {1} - {2}", ErrorHandler.ExtractCOMException( ex2.Message ), ErrorHandler.ErrorLookup( ex2 ), KBLinkMessage );
                                taskResponse = new DTOResponse( taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), error );

                                if ( Logger.IsErrorEnabled )
                                {
                                    Logger.ErrorFormat( "Execute Failed: TaskID {0} Error Message: {1}", taskParmeter.TaskID, error );
                                }
                                // Dropping the start time makes the next HRESULT failure open a
                                // new window instead of reporting again at once.
                                parameters.Remove( ERROR_TIME_KEY );
                            }

                        }
                        else
                        {
                            // Reached only when no start time is stored, so Hashtable.Add does not
                            // meet a duplicate key. The current local time opens the suppression
                            // window, and this failure is not reported.
                            parameters.Add ( ERROR_TIME_KEY, DateTime.Now.ToString ( "yyyy-MM-dd HH:mm:ss" ) );
                            if ( Logger.IsWarnEnabled )
                            {
                                Logger.WarnFormat( "Starting suppression. Time: {0}", parameters[ERROR_TIME_KEY] );
                            }
                            // The first failure of a window is suppressed as well, with the same
                            // parameterless response.
                            taskResponse = new DTOResponse();
                        }
                    }
                }
                else
                {
                    // Non-HRESULT exceptions get no restart or retry and leave any stored start
                    // time untouched. Example text: "201 " + the message + the knowledge-base
                    // note, with no separator before the note.
                    taskResponse = new DTOResponse( taskParmeter.TaskID.ToString(), Utility.GetCurrentTimeString(), "201 " + ex.Message + KBLinkMessage );
                    if ( Logger.IsErrorEnabled )
                    {
                        Logger.ErrorFormat( "Execute Failed: TaskID {0} Error Message: {1}", taskParmeter.TaskID, ex.Message );
                    }
                }

            }
            return taskResponse;
        }


        /// <summary>
        /// This method will determine if WUA service is running
        /// </summary>
        /// <returns></returns>
        private bool WUAServiceRunning()
        {
            // Returns true if the service already runs. Otherwise it makes one start attempt,
            // waiting up to two minutes, and returns true only if a second IsRunning check
            // succeeds.
            bool returnval = false;
            if ( ServiceUtil.IsRunning( WUA_SERVICE ) )
                returnval = true;
            else
            {
                // Try to start the service since it is not running
                ServiceUtil.StartService(WUA_SERVICE, true, new TimeSpan(0, 2, 0));

                if (ServiceUtil.IsRunning(WUA_SERVICE)) {
                    if ( Logger.IsInfoEnabled ) {
                        Logger.Info("Patch Monitoring Status: Windows Update service Started Successfuly.");
                    }
                    returnval = true;
                }
            }
            return returnval;
        }
        #endregion

        #region  Newly Added for More Agent Based Patch Management Task: Dump Patch details to local database.
        /// <summary>
        /// Scans for missing patches and builds the cooked scan data
        /// </summary>
        private DTOResponse PatchDetails( int taskID, long Limit, string Patch_Type_String )
        {
            // Flow: scan, persist and compare the results, sort, then classify each non-superseded
            // update. The type filter and age limit feed the overall counts and the by-age list,
            // while the category switch feeds the per-category lists. The counts and merged
            // strings end up as T_Cooked entries.
            if ( Logger.IsDebugEnabled )
            {
                Logger.DebugFormat( "Execute: TaskID {0}, Age Limit :{1}, PathTypeFilter: {2}", taskID, Limit, Patch_Type_String );
            }
            // Split on ',' with no trimming, and Contains compares exactly. For example, "A,B"
            // yields "A" and "B", but "A, B" yields "A" and " B", and " B" matches only a
            // CategoryString with that leading space.
            List<string> Patch_Type_List = new List<string>();
            Patch_Type_List.AddRange( Patch_Type_String.Split( ',' ) );
            DTOResponse taskResponse = null;

            // More Agent Based Patch Management Task: files counting
            // Missing
            long missedFilesCount = 0;

            // One counter per category, each paired with the list of the same name below. A
            // non-superseded patch adds to one pair only when its Category matches one of the
            // switch cases.
            long missedSecurityFilesCount = 0;
            long missedCriticalFilesCount = 0;
            long missedServicePackFilesCount = 0;
            long missedDriverFilesCount = 0;
            long missedRollupFilesCount = 0;
            long missedUpdateFilesCount = 0;
            long missedToolsFilesCount = 0;
            long missedUnknownFilesCount = 0;
            long missedDefinitionFilesCount = 0;
            long missedFeaturePackFilesCount = 0;

            // have error
            long haveErrorFilesCount = 0;

            // Counts patches that pass both the type filter and the age limit. It always equals
            // the number of records in patchListMissed.
            long UsedAsFilterFilesCount = 0;

            // These strings are assigned only after the loop, by merging the list of the same
            // category.
            string missedSecurityFileString;

            string missedCriticalFileString;

            string missedServicePackFileString;

            string missedUpdateFileString;

            string missedRollupFileString;

            string missedDriverFileString;

            string missedDefinitionFileString;

            string missedToolsFileString;

            string missedFeaturePackFileString;

            string missedUnknownFileString;

            string missedFileByAgeString;

            // More Agent An Based Patch Management Task: different list for different category of missing and have error patch
            // missing
            List<string> missedSecurityFileList = new List<string>();
            List<string> missedCriticalFileList = new List<string>();
            List<string> missedServicePackFileList = new List<string>();
            List<string> missedDriverFileList = new List<string>();
            List<string> missedRollupFileList = new List<string>();
            List<string> missedUpdateFileList = new List<string>();
            List<string> missedToolsFileList = new List<string>();
            List<string> missedUnknownFileList = new List<string>();
            List<string> missedDefinitionFileList = new List<string>();
            List<string> missedFeaturePackFileList = new List<string>();
            List<string> FileUsedAsFilterList = new List<string>();

            // Holds one merged record per patch that passes the type filter and the age limit, in
            // sorted order.
            List<string> patchListMissed = new List<string>();

            // More Agent Base Patch Management Task: Get Missed and HaveError patch list, dump to local database
            WUAScanner.UpdateInfo[] missedAndHaveErrorPatchList = null;

            // Filter the missing or have error patch list by settings and category
            #region Filter the missing or have error patch list by settings and category
            // Get the missing or have error patch list
            try
            {
                // Scan failures reach the catch in Execute_Specialhandled, where the HRESULT check
                // decides on a restart and retry.
                missedAndHaveErrorPatchList = WUAScanner.GetUpdates( WUAScanner.UpdateSearchFlag.MissingAndError );
            }
            catch ( Exception ex )
            {
                throw ex;
            }
            if ( missedAndHaveErrorPatchList != null && missedAndHaveErrorPatchList.Length > 0 )
            {
                // Only a non-empty scan is written to ServiceFileName and compared with the list
                // read back from AssetFileName. A null or empty result leaves the stored file and
                // the discovery flags unchanged.
                WUAScanner.SerializeObject( WUAScanner.ServiceFileName, missedAndHaveErrorPatchList );
                // check and update the flag  to make sure DiscFile.db contains latest patch info
                // Load from file (Asset.db) which records the patch list when discovery process for comparison
                if ( !WUAScanner.CompareUpdateInfo( missedAndHaveErrorPatchList, WUAScanner.DeSerializeObject( WUAScanner.AssetFileName ) ) )
                {
                    // On a mismatch, the service side is marked as holding newer patch data and
                    // the discovery side as not. Save persists both flags.
                    DiscoveryConfig.Instance.ServiceFoundNewPatchInfo = true;
                    DiscoveryConfig.Instance.DiscoFoundNewPatchInfo = false;
                    DiscoveryConfig.Instance.Save();
                    if ( Logger.IsWarnEnabled )
                    {
                        Logger.WarnFormat( "PopulatePatchInfo : Asset patch info and Service info are not equal. Set ServiceFoundNewPatchInfo = true");
                    }
                }
            }


            // A null scan skips the loop. Every count then stays 0 and every detail string is
            // merged from an empty list.
            if ( missedAndHaveErrorPatchList != null )
            {
                //order list by date

                try {
                    // Attempt to sort the WUA updates by date
                    // Sorting by release date orders the detail strings oldest first; a failure
                    // here is logged and the unsorted array is used.
                    Array.Sort ( missedAndHaveErrorPatchList, sortByDateMethod );
                }
                catch ( Exception sortex ) {
                    // A sort failure is logged and classification goes on in the scan's original
                    // order.
                    if ( Logger.IsWarnEnabled )
                    {
                        Logger.WarnFormat( "Execute: Sorting failed, Continue with unsorted data. Exception:{0}", sortex.Message );
                    }
                }

                // Superseded updates are skipped entirely and appear in no count or list.
                foreach ( var patch in missedAndHaveErrorPatchList )
                {
                    // Ignore superseded updates
                    if ( patch.Status != WUAScanner.UpdateStatus.Superseeded )
                    {

                        // More Agent Based Patch Management Task: is the patch type is in settings
                        if ( Patch_Type_List.Contains ( patch.CategoryString ) )
                        {
                            // The total and error counts include only patches whose CategoryString
                            // is in the filter. The per-category counts below do not depend on the
                            // filter.
                            missedFilesCount++;
                            // An errored patch also counts toward missedFilesCount, so the error
                            // count is a subset of the total.
                            if ( patch.Status == WUAScanner.UpdateStatus.HaveError )
                            {
                                haveErrorFilesCount++;
                            }

                            // Age is measured from the local clock. With Limit 30, a patch
                            // released 45.2 days ago is included and one released 10 days ago is
                            // not. A Limit of 0 includes every patch not dated in the future.
                            TimeSpan age = DateTime.Now.Subtract( patch.ReleaseDate );
                            // More Agent Based Patch Management Task: is the patch within released days
                            if ( age.TotalDays >= Limit )
                            {
                                // significant difference between asset server and discovery probe applience
                                // format of string: patchCode, patchtitle, description, products, patchtype, receivedon, patchLink, status, missingSince
                                List<string> params_pbage = new List<string>();
                                // Same eight fields in the same order as BuildString, followed by
                                // the age in days as a ninth field.
                                params_pbage.Add( patch.UpdateID );
                                params_pbage.Add( patch.Title );
                                params_pbage.Add( patch.Description );
                                params_pbage.Add( ReplaceNullWithHyphen( StringUtilities.MergeStrings( patch.Products ) ) );
                                params_pbage.Add( WUAScanner.ConvertCategoryToString( patch.Category ) );
                                params_pbage.Add( patch.ReleaseDate.ToString( "yyyy-MM-dd HH:mm:ss" ) );
                                params_pbage.Add( ReplaceNullWithHyphen( StringUtilities.MergeStrings( patch.MoreInfoURLs ) ) );
                                params_pbage.Add( WUAScanner.ConvertUpdateStatusToString( patch.Status ) );
                                // The "##" format rounds to a whole number, so 45.2 becomes "45".
                                // An age that rounds to zero formats as an empty string.
                                params_pbage.Add( age.TotalDays.ToString( "##" ) );     // double
                                // The nine fields are joined into one record by
                                // StringUtilities.MergeStrings.
                                string missedFileStringByAge = StringUtilities.MergeStrings( params_pbage.ToArray() );
                                patchListMissed.Add( missedFileStringByAge );
                                UsedAsFilterFilesCount++;
                            }
                        }

                        // More Agent Based Patch Management Task: different missing patch list for different type
                        switch ( patch.Category )
                        {
                            // This switch runs for every non-superseded patch, whatever the type
                            // filter and age limit. A Category outside these ten cases is counted
                            // in no per-category pair.
                            case WUAScanner.Category.Security:
                                missedSecurityFileList.Add( BuildString( patch ) );
                                missedSecurityFilesCount++;
                                break;
                            case WUAScanner.Category.Critical:
                                missedCriticalFileList.Add( BuildString( patch ) );
                                missedCriticalFilesCount++;
                                break;
                            case WUAScanner.Category.ServicePack:
                                missedServicePackFileList.Add( BuildString( patch ) );
                                missedServicePackFilesCount++;
                                break;
                            case WUAScanner.Category.Driver:
                                missedDriverFileList.Add( BuildString( patch ) );
                                missedDriverFilesCount++;
                                break;
                            case WUAScanner.Category.RollUp:
                                missedRollupFileList.Add( BuildString( patch ) );
                                missedRollupFilesCount++;
                                break;
                            case WUAScanner.Category.FeaturePack:
                                missedFeaturePackFileList.Add( BuildString( patch ) );
                                missedFeaturePackFilesCount++;
                                break;
                            case WUAScanner.Category.Update:
                                missedUpdateFileList.Add( BuildString( patch ) );
                                missedUpdateFilesCount++;
                                break;
                            case WUAScanner.Category.DefinitionFile:
                                missedDefinitionFileList.Add( BuildString( patch ) );
                                missedDefinitionFilesCount++;
                                break;
                            case WUAScanner.Category.Tools:
                                missedToolsFileList.Add( BuildString( patch ) );
                                missedToolsFilesCount++;
                                break;
                            case WUAScanner.Category.Unknown:
                                missedUnknownFileList.Add( BuildString( patch ) );
                                missedUnknownFilesCount++;
                                break;
                        }
                    }
                }
            }
            #endregion

            // More Agent Based Patch Management Task: Concatenate the infomation within the list to return cooked data
            missedFileByAgeString = StringUtilities.MergeStrings( patchListMissed.ToArray() );

            // Each category list becomes one merged string. An empty list yields whatever
            // MergeStrings returns for an empty array.
            missedSecurityFileString = StringUtilities.MergeStrings( missedSecurityFileList.ToArray() );
            missedCriticalFileString = StringUtilities.MergeStrings( missedCriticalFileList.ToArray() );
            missedServicePackFileString = StringUtilities.MergeStrings( missedServicePackFileList.ToArray() );
            missedUpdateFileString = StringUtilities.MergeStrings( missedUpdateFileList.ToArray() );
            missedRollupFileString = StringUtilities.MergeStrings( missedRollupFileList.ToArray() );
            missedDriverFileString = StringUtilities.MergeStrings( missedDriverFileList.ToArray() );
            missedDefinitionFileString = StringUtilities.MergeStrings( missedDefinitionFileList.ToArray() );
            missedToolsFileString = StringUtilities.MergeStrings( missedToolsFileList.ToArray() );
            missedFeaturePackFileString = StringUtilities.MergeStrings( missedFeaturePackFileList.ToArray() );
            missedUnknownFileString = StringUtilities.MergeStrings( missedUnknownFileList.ToArray() );

            // One T_Data carries the task id, the local scan time and every cooked entry.
            T_Data cookedData = new T_Data();
            cookedData.TaskID = taskID;
            cookedData.LocalScanTime = Utility.GetCurrentTimeString();
            ArrayList agentScanDetail = new ArrayList();
            // Counts are sent as decimal strings. Each entry is keyed by the ScanDetails member
            // name, not its number.
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_COUNT.ToString(), CookedData = missedFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_WITHERROR_COUNT.ToString(), CookedData = haveErrorFilesCount.ToString() } );

            // More Agent Based Patch Management Task: Add Security and Critical Updates related information for filter puropose
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_SECURITY_COUNT.ToString(), CookedData = missedSecurityFilesCount.ToString() } );
            // Entries come in count/details pairs per category. Their order here differs from the
            // enum numbering, which is harmless because the key is the member name.
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_SECURITY_DETAILS.ToString(), CookedData = missedSecurityFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_CRITICAL_COUNT.ToString(), CookedData = missedCriticalFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_CRITICAL_DETAILS.ToString(), CookedData = missedCriticalFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_SP_COUNT.ToString(), CookedData = missedServicePackFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_SP_DETAILS.ToString(), CookedData = missedServicePackFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_UPDATE_COUNT.ToString(), CookedData = missedUpdateFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_UPDATE_DETAILS.ToString(), CookedData = missedUpdateFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_ROLLUP_COUNT.ToString(), CookedData = missedRollupFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_ROLLUP_DETAILS.ToString(), CookedData = missedRollupFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_FEATURE_PACK_COUNT.ToString(), CookedData = missedFeaturePackFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_FEATURE_PACK_DETAILS.ToString(), CookedData = missedFeaturePackFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_DRIVER_COUNT.ToString(), CookedData = missedDriverFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_DRIVER_DETAILS.ToString(), CookedData = missedDriverFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_DEFINITION_FILE_COUNT.ToString(), CookedData = missedDefinitionFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_DEFINITION_FILE_DETAILS.ToString(), CookedData = missedDefinitionFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_TOOLS_COUNT.ToString(), CookedData = missedToolsFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_TOOLS_DETAILS.ToString(), CookedData = missedToolsFileString } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_UNKNOWN_COUNT.ToString(), CookedData = missedUnknownFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_UNKNOWN_DETAILS.ToString(), CookedData = missedUnknownFileString } );
            // The by-age pair reflects both the type filter and the age limit, unlike the
            // per-category pairs above.
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_BY_AGE_COUNT.ToString(), CookedData = UsedAsFilterFilesCount.ToString() } );
            agentScanDetail.Add( new T_Cooked() { ScanDetail = ScanDetails.PATCH_MISSING_BY_AGE_DETAILS.ToString(), CookedData = missedFileByAgeString } );
            // The ArrayList is converted to a typed T_Cooked array. Any element of another type
            // would make ToArray throw.
            cookedData.Cooked = ( T_Cooked[] ) agentScanDetail.ToArray( typeof ( T_Cooked ) );
            T_Data[] TData = new T_Data[]{ cookedData };
            // The response wraps a single-element T_Data array.
            taskResponse = new DTOResponse( TData );
            return taskResponse;
        }
        /// <summary>
        /// Builds the eight-field per-category record: id, title, description, products, category
        /// text, release time, info URLs and status. Empty product or URL lists become a hyphen,
        /// and the fields are joined with StringUtilities.MergeStrings.
        /// </summary>
        private string BuildString( WUAScanner.UpdateInfo updateinfo )
        {
            string missedFileString;
            List<string> paramsFS = new List<string>();
            paramsFS.Add( updateinfo.UpdateID );
            paramsFS.Add( updateinfo.Title );
            paramsFS.Add( updateinfo.Description );
            paramsFS.Add( ReplaceNullWithHyphen( StringUtilities.MergeStrings( updateinfo.Products ) ) );
            paramsFS.Add( WUAScanner.ConvertCategoryToString( updateinfo.Category ) );
            paramsFS.Add( updateinfo.ReleaseDate.ToString( "yyyy-MM-dd HH:mm:ss" ) );
            paramsFS.Add( ReplaceNullWithHyphen( StringUtilities.MergeStrings( updateinfo.MoreInfoURLs ) ) );
            paramsFS.Add( WUAScanner.ConvertUpdateStatusToString( updateinfo.Status ) );
            missedFileString = StringUtilities.MergeStrings( paramsFS.ToArray() );
            return missedFileString;
        }
        /// <summary>
        /// Returns the input unchanged when it has text. For null or empty input it returns the
        /// single value "-" passed through MergeStrings, so empty fields keep a placeholder in the
        /// merged record.
        /// </summary>
        private string ReplaceNullWithHyphen( string input )
        {
            string NullString = "-";
            if ( string.IsNullOrEmpty ( input ) )
            {
                NullString = StringUtilities.MergeStrings( new string[] { NullString } );
            }
            else
            {
                NullString = input;
            }

            return NullString;
        }
        #endregion

        #region ScanDetails enumeration
        /// <summary>
        /// Names of the cooked-data entries, sent as ScanDetail through ToString(). Values run 0 to
        /// 23 in declaration order. Renaming a member changes the key sent to the server, while
        /// reordering members changes only their numbers.
        /// </summary>
        enum ScanDetails : int
        {
            /// <summary>
            /// Number of Missed Patches
            /// </summary>
            PATCH_MISSING_COUNT = 0,
            /// <summary>
            /// Number of Have Errored Patches
            /// </summary>
            PATCH_WITHERROR_COUNT,
            /// <summary>
            /// Number of Missed Security Update
            /// </summary>
            PATCH_MISSING_SECURITY_COUNT,
            /// <summary>
            /// Details of Missed Security Update
            /// </summary>
            PATCH_MISSING_SECURITY_DETAILS,
            /// <summary>
            /// Number of Missed Critical Update
            /// </summary>
            PATCH_MISSING_CRITICAL_COUNT,
            /// <summary>
            /// Details of Missed Critical Update
            /// </summary>
            PATCH_MISSING_CRITICAL_DETAILS,
            /// <summary>
            /// Number of Missed ServicePack
            /// </summary>
            PATCH_MISSING_SP_COUNT,
            /// <summary>
            /// Details of Missed ServicePack
            /// </summary>
            PATCH_MISSING_SP_DETAILS,
            /// <summary>
            /// Number of Missed Rollup
            /// </summary>
            PATCH_MISSING_ROLLUP_COUNT,
            /// <summary>
            /// Details of Missed Rollup
            /// </summary>
            PATCH_MISSING_ROLLUP_DETAILS,
            /// <summary>
            /// Number of Missed Feature Pack
            /// </summary>
            PATCH_MISSING_FEATURE_PACK_COUNT,
            /// <summary>
            /// Details of Missed Feature Pack
            /// </summary>
            PATCH_MISSING_FEATURE_PACK_DETAILS,
            /// <summary>
            /// Number of Missed Update
            /// </summary>
            PATCH_MISSING_UPDATE_COUNT,
            /// <summary>
            /// Details of Missed Update
            /// </summary>
            PATCH_MISSING_UPDATE_DETAILS,
            /// <summary>
            /// Number of Missed Driver Update
            /// </summary>
            PATCH_MISSING_DRIVER_COUNT,
            /// <summary>
            /// Details of Missed Driver Update
            /// </summary>
            PATCH_MISSING_DRIVER_DETAILS,
            /// <summary>
            /// Number of Missed Definition File
            /// </summary>
            PATCH_MISSING_DEFINITION_FILE_COUNT,
            /// <summary>
            /// Details of Missed Definition File
            /// </summary>
            PATCH_MISSING_DEFINITION_FILE_DETAILS,
            /// <summary>
            /// Number of Missed Tools
            /// </summary>
            PATCH_MISSING_TOOLS_COUNT,
            /// <summary>
            /// Details of Missed Tools
            /// </summary>
            PATCH_MISSING_TOOLS_DETAILS,
            /// <summary>
            /// Number of Missed Unkown
            /// </summary>
            PATCH_MISSING_UNKNOWN_COUNT,
            /// <summary>
            /// Details of Missed Unkown
            /// </summary>
            PATCH_MISSING_UNKNOWN_DETAILS,
            /// <summary>
            /// Number of Missed Patch filtered by Age
            /// </summary>
            PATCH_BY_AGE_COUNT,
            /// <summary>
            /// Details of Missed Patch filtered by Age
            /// </summary>
            PATCH_MISSING_BY_AGE_DETAILS,
        }
        #endregion ScanDetails enumeration
    }

}
