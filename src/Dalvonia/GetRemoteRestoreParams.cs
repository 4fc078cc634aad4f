/*
 * Fetches the remote restore parameters of a chosen machine from the online service and turns the
 * reply into a marker file that a later restore step reads. vSendOnlineHandlerRequest hooks this
 * object's handlers to oBririRo, queues a settings action and a RemoteRestore MetaFunction action,
 * and returns; when the meta function completes, oBririRo_MetaFunctionCompleteEvent picks the
 * Intelli or standard parser from the settings singleton. Each parser checks the response XML
 * field by field into a RemoteRestoreInfo, writes the marker at RemoteRestoreInfoPath through its
 * matching CreateRemoteRestoreMarker method, then raises RemoteRestoreComplete. A missing required
 * field raises RemoteRestoreError and stops the parse. Both events are raised without a null
 * check, so subscribers must be attached before the response arrives.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Diagnostics;
using LanviTo;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using BririRo;
using LanreNor;
using Platforms;

namespace Dalvonia
{
    //GetRemoteRestoreParams object OMC call handler module
    public class GetRemoteRestoreParams : OnlineHandlerBase
    {
        //define unique events -> EVENT DELEGATES GO HERE
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public delegate void RemoteRestoreCompleteDelegate();
        /// <summary>
        /// Raised by either parser only after its marker file has been written, and from inside the
        /// parser's try block, so an exception thrown by a subscriber is caught there and turned
        /// into a RemoteRestoreError.
        /// </summary>
        public event RemoteRestoreCompleteDelegate RemoteRestoreComplete;
        public delegate void RemoteRestoreErrorDelegate(LanreNor.DalvoniaErrorCodes code);
        /// <summary>
        /// Carries either the error code the server returned or OMC_GeneralError for any local
        /// parse or save failure.
        /// </summary>
        public event RemoteRestoreErrorDelegate RemoteRestoreError;

        /// <summary>
        /// One path to restore in the standard flow. FileVersion -1 means no specific version was
        /// asked for, and VersionRestore is derived from it rather than stored.
        /// </summary>
        public class RemoteFileInfo
        {
            public string Path;
            public bool IsFolder;
            public int FileVersion;
            /// <summary>
            /// Derived on every read: FileVersion -1 gives false, while 0 gives true, so version
            /// zero counts as a requested version and CreateRemoteRestoreMarker writes a Version
            /// attribute for it.
            /// </summary>
            public bool VersionRestore { get { return FileVersion > -1; } }
            /// <summary>
            /// Neither parser here sets it, so it stays empty unless a caller fills it before a
            /// marker is built; both marker writers turn null into an empty attribute.
            /// </summary>
            public string AlternativeName { get; set; }

            public RemoteFileInfo()
            {
                Path = string.Empty;
                AlternativeName = string.Empty;
                IsFolder = false;
                FileVersion = -1;
            }
        }

        /// <summary>
        /// Known folder locations reported for the source machine. As a struct with string fields,
        /// a fresh instance holds nulls in every field until the parser assigns them.
        /// </summary>
        public struct MachinePaths
        {
            public string Desktop;
            public string Documents;
            public string Music;
            public string Pictures;
            public string Videos;
            public string Windows;
            public string ProgramData;
            public string ProgramFiles64;
            public string ProgramFiles86;
        }

        /// <summary>
        /// Intelli item that carries its own machine GUID, flags and version, because a single
        /// Intelli response can mix items from several machines.
        /// </summary>
        public class RemoteFileInfoIntelli : RemoteFileInfo
        {
            public MachinePaths PredefinedMachinePaths;
            public string MachineGUID;
            /// <summary>
            /// This field and VersionRestore hide the base members with the same names. Code that
            /// holds the object as RemoteFileInfoIntelli reads these fields, while code that holds
            /// it as RemoteFileInfo reads the base FileVersion and the computed base
            /// VersionRestore.
            /// </summary>
            public int FileVersion;
            public int MachineFlags;
            /// <summary>
            /// Set explicitly by ParseIntelliReturnedXML from the item's VersionNumber (true when
            /// it is above -1), and not derived like the base property.
            /// </summary>
            public bool VersionRestore;

            /// <summary>
            /// Only the hiding fields are reset here. The base constructor still runs first and
            /// sets the base Path, AlternativeName, IsFolder and FileVersion.
            /// </summary>
            public RemoteFileInfoIntelli()
            {
                PredefinedMachinePaths = new MachinePaths();
                MachineGUID = string.Empty;
                FileVersion = -1;
                MachineFlags = 0;
                VersionRestore = false;
            }
        }

        /// <summary>
        /// Everything one remote restore needs, collected by a parser and then serialized by a
        /// marker writer. The standard flow fills PathsToRestore plus the machine-level fields; the
        /// Intelli flow fills IntelliPathsToRestore and the shared restore options.
        /// </summary>
        public class RemoteRestoreInfo
        {
            public List<RemoteFileInfo> PathsToRestore;
            public List<RemoteFileInfoIntelli> IntelliPathsToRestore;
            public RestoreOptions.RestoreLocation RestoreLocationType;
            public RestoreOptions.ReplaceOptions ReplaceOption;
            public MachinePaths PredefinedMachinePaths;
            public string AlternativePath;
            public string MachineGUID;
            public string EncryptionPassword;
            public string ParentPath;
            /// <summary>
            /// Whole-restore version used by the standard flow. The parser sets it together with
            /// VersionRestore, so -1 always pairs with false there.
            /// </summary>
            public int FileVersion;
            public int MachineFlags;
            /// <summary>
            /// -1 stands for no option given. It changes only when a range restore is requested and
            /// a numeric RangeOptions node is present.
            /// </summary>
            public int RangeOption;
            public bool VersionRestore;
            public bool MultiThreadedDownload;
            public bool RangeRestore;
            public bool IsRestoreDeletedFiles;
            /// <summary>
            /// DateTime.MinValue marks an unset bound here and in the marker writers, which emit -1
            /// for it.
            /// </summary>
            public DateTime RangeStart;
            public DateTime RangeEnd;

            /// <summary>
            /// EncryptionPassword is not initialized, so it stays null unless the response has an
            /// EncryptionPassword node.
            /// </summary>
            public RemoteRestoreInfo()
            {
                PathsToRestore = new List<RemoteFileInfo>();
                IntelliPathsToRestore = new List<RemoteFileInfoIntelli>();
                RestoreLocationType = RestoreOptions.RestoreLocation.RL_ORIGINAL;
                ReplaceOption = RestoreOptions.ReplaceOptions.RO_DONT_REPLACE;
                // A chained assignment: all three strings receive the same empty string.
                MachineGUID = ParentPath = AlternativePath = string.Empty;
                FileVersion = -1;
                MachineFlags = 0;
                RangeOption = -1;
                VersionRestore = MultiThreadedDownload = RangeRestore = IsRestoreDeletedFiles = false;
                // Both bounds start at MinValue, so a bound missing from the response keeps the
                // "unset" value the marker writers check for.
                RangeStart = RangeEnd = DateTime.MinValue;
                PredefinedMachinePaths = new MachinePaths();
            }
        }

        /// <summary>
        /// Starts as the shared singleton, and SetSettings can replace it. In this class it only
        /// feeds the settings action built in vSendOnlineHandlerRequest; the parser choice and the
        /// marker paths read Settings.GetInstance() directly.
        /// </summary>
        private Settings _Settings = Settings.GetInstance();

        #region PUBLIC PROPERTIES   
        public string sGetUserInfoXMLPath { get; set; }
        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Changes which settings go into the outgoing settings action. It has to be called before
        /// vSendOnlineHandlerRequest to take effect for that request.
        /// </summary>
        public void SetSettings(Settings AppSettings)
        {
            _Settings = AppSettings;
        }

        /// <summary>
        /// Starts the asynchronous request. The result comes back later through
        /// oBririRo_MetaFunctionCompleteEvent or oBririRo_ErrorOccurred, not as a return value. The
        /// settings document is placed before the RemoteRestore action in the array passed to
        /// vPrepareActions.
        /// </summary>
        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            //connect to return event of OmicCall
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            // The handlers are attached before vPrepareActions so that a fast completion is not
            // missed. Each call adds another subscription, so calling this twice on one instance
            // would run each handler twice per result.
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            //settings
            XmlDocument xDocSettings = xDocCreateSettingsXMLforOMCall(_Settings, false, false);
            //actions
            XmlDocument xDocRemoteRestoreAction = xDocCreateRemoteRestoreActionXML(oMachineInfo); //creates the action that requests the remote restore parameters of the machine
            //prepare list of actions to pass to bririro constructor
            XmlDocument[] oActionsArr = new XmlDocument[] { xDocSettings, xDocRemoteRestoreAction };
            //start processing OMC call on other thread
            oBririRo.vPrepareActions(oActionsArr, true);
        }

        /// <summary>
        /// Forwards a transport-level error from oBririRo unchanged. This differs from
        /// RemoteRestoreError, which the parsers raise for a bad or failed response.
        /// </summary>
        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // The event is invoked without a null check, so a handler must be subscribed before
            // the request is sent.
            OnlineHandlerErrorEvent(errorCode,errorMessage);
        }

        /// <summary>
        /// Parses the XML returned by the OMC meta action once it has completed.
        /// Raises the corresponding events and writes the remote restore marker file.
        /// </summary>
        private void ParseDalvoniaReturnedXML(string sMetaActionResult)
        {
            // Standard (non-Intelli) parse. Required nodes are MachineInfo/GUID, Items holding at
            // least one usable Item, RestoreLocation, ReplaceOption, and AlternativePath when the
            // location is alternative. All other nodes are optional and fall back to defaults. Any
            // unexpected exception lands in the outer catch and becomes OMC_GeneralError.
            try
            {
                //parse returned xml
                XmlDocument xDocument = new XmlDocument();
                // Malformed XML throws XmlException here, and the outer catch turns it into
                // OMC_GeneralError.
                xDocument.LoadXml(sMetaActionResult);

                //Log entry
                Debug.Print("Entered GetRemoteRestoreParams.ParseDalvoniaReturnedXML");

                //get error code
                XmlNode xErrorCodeNode = xDocument.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                //get the error code if we have the corresponding node
                if (xErrorCodeNode != null)
                {
                    // When the ErrorCode node is absent the response is treated as successful.
                    // Non-numeric text throws FormatException, so the server's code is lost and
                    // the outer catch reports OMC_GeneralError. Any integer is accepted by the
                    // cast, even one with no named enum member.
                    LanreNor.DalvoniaErrorCodes errorCode = (LanreNor.DalvoniaErrorCodes)(Convert.ToInt32((xErrorCodeNode.InnerText)));
                    Debug.Print("Parsed error code : {0}", errorCode);

                    //If something went wrong raise the error and stop
                    if (errorCode != LanreNor.DalvoniaErrorCodes.Successful)
                    {
                        // The return after raising the event means no marker is written for a
                        // failed response, so a marker left by an earlier run has not been deleted
                        // at this point.
                        RemoteRestoreError(errorCode);
                        return;
                    }
                }

                //Get the machine GUID to reconnect to
                XmlNode xMachineInfo = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo");
                // MachineInfo is required in this flow because the GUID under it identifies the
                // single source machine for every item.
                if (xMachineInfo == null)
                {
                    //if no machine info node, log it and return inviald params
                    CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo node is missing");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                XmlNode xMachineGUID = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/GUID");
                // An element that exists but is empty is rejected just like a missing one, so GUID
                // text of "" also fails.
                if (xMachineGUID == null || string.IsNullOrEmpty(xMachineGUID.InnerText))
                {
                    CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo GUID node is missing");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                //Create temporary info obj
                RemoteRestoreInfo remoteInfo = new RemoteRestoreInfo();
                remoteInfo.MachineGUID = xMachineGUID.InnerText;

                //Does this source machine have an password for decrypting the archive?
                XmlNode xEncryptionPW = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/EncryptionPassword");
                // Optional: when the node is absent EncryptionPassword stays null, and the marker
                // then gets an empty PW element.
                if (xEncryptionPW != null)
                { remoteInfo.EncryptionPassword = xEncryptionPW.InnerText; }

                //Does this machine have flags enabled?
                XmlNode xMachineFlags = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/Flags");
                // Unparseable flags are logged and ignored, which leaves MachineFlags at its
                // default of 0.
                if (xMachineFlags != null)
                {
                    try
                    { remoteInfo.MachineFlags = Convert.ToInt32(xMachineFlags.InnerText); }
                    catch (Exception e)
                    {
                        //In case of improperly formatted node, log it and ignore
                        CoreStaticMembers.ologger.LogException("Failed parsing machine flags", e);
                    }
                }

                //If this is an intelli backup
                //<Paths Desktop="" Documents="" Music="" Pictures="" Videos="" Windows="" ProgramData="" ProgramFilesx64="" ProgramFilesx86="" />

                XmlNode xMachineSystemPaths = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/MachineInfo/Paths");
                // Optional block: a missing Paths node is routed through the same throw-and-log
                // path as a malformed one. Assignments happen in order, so if, say, the Music
                // attribute is missing, Desktop and Documents keep their values, GetNamedItem
                // returns null, and Music through ProgramFiles86 stay null.
                try
                {
                    if (xMachineSystemPaths != null)
                    {
                        if (xMachineSystemPaths.Attributes != null)
                        {
                            // These assignments change the struct in place because
                            // PredefinedMachinePaths is a field. If it were turned into a
                            // property, assigning to its members would no longer compile.
                            remoteInfo.PredefinedMachinePaths.Desktop = xMachineSystemPaths.Attributes.GetNamedItem("Desktop").Value;
                            remoteInfo.PredefinedMachinePaths.Documents = xMachineSystemPaths.Attributes.GetNamedItem("Documents").Value;
                            remoteInfo.PredefinedMachinePaths.Music = xMachineSystemPaths.Attributes.GetNamedItem("Music").Value;
                            remoteInfo.PredefinedMachinePaths.Pictures = xMachineSystemPaths.Attributes.GetNamedItem("Pictures").Value;
                            remoteInfo.PredefinedMachinePaths.Videos = xMachineSystemPaths.Attributes.GetNamedItem("Videos").Value;
                            remoteInfo.PredefinedMachinePaths.Windows = xMachineSystemPaths.Attributes.GetNamedItem("Windows").Value;
                            remoteInfo.PredefinedMachinePaths.ProgramData = xMachineSystemPaths.Attributes.GetNamedItem("ProgramData").Value;
                            // The response names these attributes ProgramFilesx64 and
                            // ProgramFilesx86, while the marker writes them as ProgFiles64 and
                            // ProgFiles86.
                            remoteInfo.PredefinedMachinePaths.ProgramFiles64 = xMachineSystemPaths.Attributes.GetNamedItem("ProgramFilesx64").Value;
                            remoteInfo.PredefinedMachinePaths.ProgramFiles86 = xMachineSystemPaths.Attributes.GetNamedItem("ProgramFilesx86").Value;
                        }
                        else
                            throw new Exception("Invalid or no machine paths specified");
                    }
                    else
                        throw new Exception("Invalid or no machine paths specified");
                }
                catch (Exception e)
                {
                    //Improper or missing machine paths, log and continue -> this is rarely used however and even then it might be null for legit reasons
                    CoreStaticMembers.ologger.LogException("Failed parsing machine paths: " + e.Message, e);
                }

                //Parse the list of nodes to download
                XmlNode xItems = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/Items");
                // Items is required; without it there is nothing to restore.
                if (xItems == null)
                {
                    //if no items node, log it and return inviald params
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - Items node is missing");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                // When Items has no Item children the loop simply does nothing, and the empty-list
                // check after the loop reports the error.
                XmlNodeList xNodesToRestore = xItems.SelectNodes("Item");
                if (xNodesToRestore == null)
                {
                    //if no item nodes, log it and return inviald params
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - No Item node in response");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                // Each item is parsed in its own try, so one bad item is logged and skipped while
                // the others are still restored.
                foreach (XmlNode xChildNode in xNodesToRestore)
                {
                    try
                    {
                        // A missing Path or IsFolder attribute makes GetNamedItem return null, so
                        // reading .Value throws and the catch below skips that item.
                        if (xChildNode.Attributes != null)
                        {
                            //Get path to restore
                            string sPathToRestore = xChildNode.Attributes.GetNamedItem("Path").Value;
                            //Get if the element to restore is a folder
                            bool bIsFolder = Convert.ToBoolean(xChildNode.Attributes.GetNamedItem("IsFolder").Value);
                            // An item with an empty Path is dropped silently, without a log entry.
                            if (!string.IsNullOrEmpty(sPathToRestore))
                            {
                                RemoteFileInfo remoteFile = new RemoteFileInfo { Path = sPathToRestore, IsFolder = bIsFolder };
                                remoteInfo.PathsToRestore.Add(remoteFile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        //Skip no necessary tags and push out log
                        CoreStaticMembers.ologger.LogException("Failed parsing node information", ex);
                    }
                }

                // Reached when every Item was skipped or none existed; for example, three items
                // that all lack IsFolder all fail and end here.
                if (remoteInfo.PathsToRestore.Count == 0)
                {
                    CoreStaticMembers.ologger.LogError("No paths specified for restore");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                //Parse the parent path -> if any, no worries, it is not necessary
                XmlNode xParentPath = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/ParentPath");
                // Optional: when the node is absent the empty string is stored, and a downstream
                // reader sees an empty ParentPath element.
                if (xParentPath != null)
                { remoteInfo.ParentPath = xParentPath.InnerText; }
                else
                {
                    CoreStaticMembers.ologger.LogError("No parent path tag found in XML, assuming root selection");
                    remoteInfo.ParentPath = string.Empty;
                }

                //Get the restore options, there are the ones to configure the local process
                XmlNode xRestoreLocation = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/RestoreLocation");
                // The location type is required; without it the restore cannot be configured.
                if (xRestoreLocation == null)
                {
                    CoreStaticMembers.ologger.LogError("Location type not specified");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                // Non-numeric text fails the whole parse. Any integer is cast into the enum, even
                // one with no matching named value.
                try
                { remoteInfo.RestoreLocationType = (RestoreOptions.RestoreLocation)Convert.ToInt32(xRestoreLocation.InnerText); }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no location type specified", e);
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                //Do we have an alternative location?
                XmlNode xAlternativeLocation = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/AlternativePath");
                // AlternativePath is required only when the location is RL_ALTERNATIVE; for other
                // location types a missing or empty path is accepted.
                if ((xAlternativeLocation == null || string.IsNullOrEmpty(xAlternativeLocation.InnerText)) && remoteInfo.RestoreLocationType == RestoreOptions.RestoreLocation.RL_ALTERNATIVE)
                {
                    CoreStaticMembers.ologger.LogException("No alternative location specified");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }
                // The path is kept whenever the node exists, even when the location is not
                // alternative.
                if (xAlternativeLocation != null)
                    remoteInfo.AlternativePath = xAlternativeLocation.InnerText;

                //File replace option
                XmlNode xReplaceOption = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/ReplaceOption");
                // The replace option is required, and it is parsed and cast the same way as the
                // location type.
                if (xReplaceOption == null)
                {
                    CoreStaticMembers.ologger.LogException("No file replacement option specified");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                try
                { remoteInfo.ReplaceOption = (RestoreOptions.ReplaceOptions)Convert.ToInt32(xReplaceOption.InnerText); }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no file replace option specified", e);
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                //Get the restore version, if any
                XmlNode xFileVersion = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/FileVersion");
                // Optional: when the node is present and numeric it turns on a version restore for
                // the whole request, and anything else leaves the latest version (-1, false).
                if (xFileVersion != null)
                {
                    try
                    {
                        // FileVersion is assigned before the flag, so a FormatException here
                        // leaves VersionRestore false, and the catch resets FileVersion anyway.
                        remoteInfo.FileVersion = Convert.ToInt32(xFileVersion.InnerText);
                        remoteInfo.VersionRestore = true;
                    }
                    catch (Exception e)
                    {
                        //Don't crash and burn if we can's parse it, just log it and mark as no version
                        CoreStaticMembers.ologger.LogException("Could not parse version information, will revert to latest version", e);
                        remoteInfo.FileVersion = -1;
                        remoteInfo.VersionRestore = false;
                    }
                }
                else
                {
                    //If no tag, then no version to restore
                    remoteInfo.FileVersion = -1;
                    remoteInfo.VersionRestore = false;
                }

                //Get the restore thread mode
                XmlNode xMultiThread = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/MultiThreadedRestore");
                // Optional and safe to lose: a missing or unparseable value falls back to a
                // single-threaded download.
                if (xMultiThread == null)
                {
                    CoreStaticMembers.ologger.LogError("No multi-thread option specified, reverting to single thread");
                    remoteInfo.MultiThreadedDownload = false;
                }
                else
                {
                    try
                    { remoteInfo.MultiThreadedDownload = Convert.ToBoolean(xMultiThread.InnerText); }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed parsing multi thread options value. Reverting to single threaded download", e);
                        remoteInfo.MultiThreadedDownload = false;
                    }
                }

                //Are we going to restore deleted files?
                XmlNode xShowDeleted = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/IsShowDeleted");
                // When the node is absent, IsRestoreDeletedFiles keeps its constructor default of
                // false.
                if (xShowDeleted != null)
                {
                    try
                    { remoteInfo.IsRestoreDeletedFiles = Convert.ToBoolean(xShowDeleted.InnerText); }
                    catch (Exception)
                    { remoteInfo.IsRestoreDeletedFiles = false; }
                }

                //Restore only files between specified start and end date?
                bool bRangeTagFound = true;
                // Date-range block. Unlike the options above, the boolean and the two file times
                // here are parsed without their own try, so malformed text fails the whole
                // response through the outer catch.
                XmlNode xRangeRestore = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/IsRangeRestore");
                if (xRangeRestore != null)
                {
                    // For example, IsRangeRestore text of "yes" throws FormatException, and the
                    // outer catch then raises OMC_GeneralError.
                    remoteInfo.RangeRestore = Convert.ToBoolean(xRangeRestore.InnerText);
                    if (remoteInfo.RangeRestore)
                    {
                        //If range restore is present, get options and start/end dates

                        XmlNode xRangeOption = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/RangeOptions");
                        // RangeOption is read only when range restore is on, and unparseable text
                        // leaves it at -1.
                        if (xRangeOption != null)
                        {
                            try
                            { remoteInfo.RangeOption = Convert.ToInt32(xRangeOption.InnerText); }
                            catch (Exception)
                            { remoteInfo.RangeOption = -1; }
                        }

                        //Get start and end dates
                        XmlNode xRangeStart = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/RangeStart");
                        if (xRangeStart != null)
                        {
                            // The value is a Windows file time: 100-nanosecond ticks since
                            // 1601-01-01 UTC. Zero or a negative value is treated as unset, and
                            // FromFileTimeUtc returns a DateTime whose Kind is Utc.
                            long startTimeFiletimeUTC = Convert.ToInt64(xRangeStart.InnerText);
                            // The > 0 guard keeps 0 from turning into the 1601 epoch, which would
                            // otherwise count as a real bound.
                            if (startTimeFiletimeUTC > 0)
                                remoteInfo.RangeStart = DateTime.FromFileTimeUtc(startTimeFiletimeUTC);
                            else
                                remoteInfo.RangeStart = DateTime.MinValue;
                        }

                        XmlNode xRangeEnd = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/RangeEnd");
                        if (xRangeEnd != null)
                        {
                            // Parsed like RangeStart: a positive file time becomes a UTC date, and
                            // zero or a negative value means unset.
                            long endTimeFiletimeUTC = Convert.ToInt64(xRangeEnd.InnerText);
                            if (endTimeFiletimeUTC > 0)
                                remoteInfo.RangeEnd = DateTime.FromFileTimeUtc(endTimeFiletimeUTC);
                            else
                                remoteInfo.RangeEnd = DateTime.MinValue;
                        }

                        //If no dates are specified, then switch back to normal range restore
                        if (remoteInfo.RangeStart == DateTime.MinValue && remoteInfo.RangeEnd == DateTime.MinValue)
                        {
                            // Only the case with both bounds unset turns range restore off. A
                            // start of 132000000000000000 with no RangeEnd node keeps RangeRestore
                            // true, with RangeEnd left at MinValue, so the range is open-ended.
                            CoreStaticMembers.ologger.LogError("No start or end date is specified for date range restore. Reverting to normal restore");
                            remoteInfo.RangeRestore = false;
                        }
                    }
                    else
                    {
                        //no range restore, set dates to minvalue for legacy
                        remoteInfo.RangeStart = DateTime.MinValue;
                        // Clearing both bounds keeps the marker writing -1 for each bound whenever
                        // IsRangeRestore is false.
                        remoteInfo.RangeEnd = DateTime.MinValue;
                    }
                }
                else
                {
                    bRangeTagFound = false;
                }

                //Make sure we are backwards compatible in case response does not contain the range restore options
                if (bRangeTagFound == false)
                {
                    // Older responses without IsRangeRestore are treated as a full restore, not as
                    // an error.
                    CoreStaticMembers.ologger.LogError("No range restore option tag was found in response. Assuming a full range restore");
                    remoteInfo.RangeRestore = false;
                    remoteInfo.RangeStart = DateTime.MinValue;
                    remoteInfo.RangeEnd = DateTime.MinValue;
                }

                //If we got to here, then create the restore_remote_restore.info file in common to process it later
                CreateRemoteRestoreMarker(remoteInfo);

                // Raised only after the marker was saved; a save failure throws before this line
                // and ends in the catch below.
                RemoteRestoreComplete();
            }
            catch (Exception ex)
            {
                // Catches anything not handled earlier, including a failed marker save and
                // exceptions thrown by event subscribers, and reports every one of them as
                // OMC_GeneralError.
                CoreStaticMembers.ologger.LogException("Failed parsing remote restore response", ex);
                RemoteRestoreError(DalvoniaErrorCodes.OMC_GeneralError);
            }
        }

        /// <summary>
        /// Intelli variant of the parse. Machine GUID and flags are read per item instead of once
        /// per response, and there is no top-level MachineInfo, ParentPath, FileVersion or Paths.
        /// The shared restore options are validated the same way as in ParseDalvoniaReturnedXML.
        /// </summary>
        private void ParseIntelliReturnedXML(string sMetaActionResult)
        {
            try
            {
                //parse returned xml
                XmlDocument xDocument = new XmlDocument();
                // Malformed XML throws here and is reported as OMC_GeneralError by the outer
                // catch.
                xDocument.LoadXml(sMetaActionResult);

                //get error code
                XmlNode xErrorCodeNode = xDocument.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                //get the error code if we have the corresponding node
                if (xErrorCodeNode != null)
                {
                    // As in the standard parser, an absent ErrorCode node means success, and
                    // non-numeric text ends in the outer catch.
                    LanreNor.DalvoniaErrorCodes errorCode = (LanreNor.DalvoniaErrorCodes)(Convert.ToInt32((xErrorCodeNode.InnerText)));

                    //If something went wrong raise the error and stop
                    if (errorCode != LanreNor.DalvoniaErrorCodes.Successful)
                    {
                        RemoteRestoreError(errorCode);
                        return;
                    }
                }

                //Create temporary info obj
                RemoteRestoreInfo remoteInfo = new RemoteRestoreInfo();

                //Parse the list of nodes to download
                XmlNode xItems = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/Items");
                // Items is required in this flow as well.
                if (xItems == null)
                {
                    //if no items node, log it and return inviald params
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - Items node is missing");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                // An Items node with no Item children leaves IntelliPathsToRestore empty, and the
                // count check after the loop rejects it.
                XmlNodeList xNodesToRestore = xItems.SelectNodes("Item");
                if (xNodesToRestore == null)
                {
                    //if no item nodes, log it and return inviald params
                    CoreStaticMembers.ologger.LogError("No items specified in remote restore request - No Item node in response");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }
                // Within one item, problems split two ways: a missing attribute or a bad number
                // skips just that item, but a missing MachineInfo, GUID or MachineFlag ends the
                // whole parse with an error.
                foreach (XmlNode xChildNode in xNodesToRestore)
                {
                    try
                    {
                        // Path, IsFolder and VersionNumber are all required; if any is missing,
                        // GetNamedItem returns null and reading .Value throws, so the item is
                        // skipped.
                        if (xChildNode.Attributes != null)
                        {
                            //Get path to restore
                            string sPathToRestore = xChildNode.Attributes.GetNamedItem("Path").Value;
                            //Get if the element to restore is a folder
                            bool bIsFolder = Convert.ToBoolean(xChildNode.Attributes.GetNamedItem("IsFolder").Value);
                            //Get item version to restore
                            int iVersionNumber = Convert.ToInt32(xChildNode.Attributes.GetNamedItem("VersionNumber").Value);

                            //Get Machine GUID of item to restore
                            XmlNode oMachineInfoNode = xChildNode.SelectSingleNode(".//MachineInfo");
                            // ".//" searches every descendant of the item, so MachineInfo does not
                            // have to be a direct child.
                            if (oMachineInfoNode == null)
                            {
                                //if no machine info node, log it and return inviald params
                                CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo node is missing for node: " + sPathToRestore);
                                // This return leaves the method from inside the loop, so items
                                // that come after it are not parsed and no marker is written.
                                RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                                return;
                            }

                            // An empty GUID is rejected the same way as a missing one.
                            XmlNode xMachineGUID = xChildNode.SelectSingleNode(".//MachineInfo/GUID");
                            if (xMachineGUID == null || string.IsNullOrEmpty(xMachineGUID.InnerText))
                            {
                                CoreStaticMembers.ologger.LogError("No machine information specified in remote restore request - MachineInfo GUID node is missing for Node: " + sPathToRestore);
                                RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                                return;
                            }

                            //Get Machine flags of item to restore
                            XmlNode xMachineFlags = xChildNode.SelectSingleNode(".//MachineInfo/MachineFlag");
                            // In this flow the flags are mandatory per item, unlike the optional
                            // top-level Flags of the standard parse.
                            if (xMachineFlags == null || string.IsNullOrEmpty(xMachineFlags.InnerText))
                            {
                                CoreStaticMembers.ologger.LogError("No machine flag information specified in remote restore request - MachineInfo MachineFlag node is missing for Node: " + sPathToRestore);
                                RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                                return;
                            }

                            // This check comes after the machine checks, so an item with an empty
                            // Path but no MachineInfo still aborts the parse instead of being
                            // skipped.
                            if (!string.IsNullOrEmpty(sPathToRestore))
                            {
                                // For example, VersionNumber -1 gives VersionRestore false and 3
                                // gives true. Non-numeric MachineFlag text throws while this
                                // initializer runs, so that item is skipped before it is added.
                                RemoteFileInfoIntelli remoteFile = new RemoteFileInfoIntelli
                                {
                                    Path = sPathToRestore,
                                    IsFolder = bIsFolder,
                                    FileVersion = iVersionNumber,
                                    VersionRestore = iVersionNumber > -1,
                                    MachineGUID = xMachineGUID.InnerText,
                                    MachineFlags = Convert.ToInt32(xMachineFlags.InnerText),
                                };
                                // PredefinedMachinePaths and AlternativeName are left at their
                                // defaults, so the marker writes these items' path attributes from
                                // null strings.
                                remoteInfo.IntelliPathsToRestore.Add(remoteFile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        //Skip no necessary tags and push out log
                        CoreStaticMembers.ologger.LogException("Failed parsing node information", ex);
                    }
                }

                // Reached when every item was skipped, or when the list was empty to begin with.
                if (remoteInfo.IntelliPathsToRestore.Count == 0)
                {
                    CoreStaticMembers.ologger.LogError("No paths specified for restore");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                //Get the restore options, there are the ones to configure the local process
                XmlNode xRestoreLocation = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/RestoreLocation");
                // The location type is required, as in the standard parse.
                if (xRestoreLocation == null)
                {
                    CoreStaticMembers.ologger.LogError("Location type not specified");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                // Non-numeric text fails the parse, while any integer is accepted by the cast.
                try
                { remoteInfo.RestoreLocationType = (RestoreOptions.RestoreLocation)Convert.ToInt32(xRestoreLocation.InnerText); }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no location type specified", e);
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                //Do we have an alternative location?
                XmlNode xAlternativeLocation = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/AlternativePath");
                // An alternative path is demanded only when the location is RL_ALTERNATIVE.
                if ((xAlternativeLocation == null || string.IsNullOrEmpty(xAlternativeLocation.InnerText)) && remoteInfo.RestoreLocationType == RestoreOptions.RestoreLocation.RL_ALTERNATIVE)
                {
                    CoreStaticMembers.ologger.LogException("No alternative location specified");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }
                // The path is kept whenever the node exists, whatever the location type.
                if (xAlternativeLocation != null)
                    remoteInfo.AlternativePath = xAlternativeLocation.InnerText;

                //File replace option
                XmlNode xReplaceOption = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/ReplaceOption");
                // The replace option is required, as in the standard parse.
                if (xReplaceOption == null)
                {
                    CoreStaticMembers.ologger.LogException("No file replacement option specified");
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                // Non-numeric text fails the parse, while any integer is accepted by the cast.
                try
                { remoteInfo.ReplaceOption = (RestoreOptions.ReplaceOptions)Convert.ToInt32(xReplaceOption.InnerText); }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Invalid or no file replace option specified", e);
                    RemoteRestoreError(LanreNor.DalvoniaErrorCodes.OMC_GeneralError);
                    return;
                }

                //Get the restore thread mode
                XmlNode xMultiThread = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/MultiThreadedRestore");
                // Falls back to a single-threaded download when the node is missing or
                // unparseable.
                if (xMultiThread == null)
                {
                    CoreStaticMembers.ologger.LogError("No multi-thread option specified, reverting to single thread");
                    remoteInfo.MultiThreadedDownload = false;
                }
                else
                {
                    // Convert.ToBoolean accepts only true or false text, ignoring letter case.
                    try
                    { remoteInfo.MultiThreadedDownload = Convert.ToBoolean(xMultiThread.InnerText); }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed parsing multi thread options value. Reverting to single threaded download", e);
                        remoteInfo.MultiThreadedDownload = false;
                    }
                }

                //Are we going to restore deleted files?
                XmlNode xShowDeleted = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/IsShowDeleted");
                // When the node is absent, IsRestoreDeletedFiles stays false.
                if (xShowDeleted != null)
                {
                    try
                    { remoteInfo.IsRestoreDeletedFiles = Convert.ToBoolean(xShowDeleted.InnerText); }
                    catch (Exception)
                    { remoteInfo.IsRestoreDeletedFiles = false; }
                }

                //Restore only files between specified start and end date?
                bool bRangeTagFound = true;
                // The same date-range rules as the standard parse apply, including parses that are
                // not wrapped in their own try.
                XmlNode xRangeRestore = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/IsRangeRestore");
                if (xRangeRestore != null)
                {
                    // Text that is not a boolean throws here and fails the whole parse.
                    remoteInfo.RangeRestore = Convert.ToBoolean(xRangeRestore.InnerText);
                    if (remoteInfo.RangeRestore)
                    {
                        //If range restore is present, get options and start/end dates

                        XmlNode xRangeOption = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/RangeOptions");
                        // RangeOption stays -1 when the node is missing or unparseable.
                        if (xRangeOption != null)
                        {
                            try
                            { remoteInfo.RangeOption = Convert.ToInt32(xRangeOption.InnerText); }
                            catch (Exception)
                            { remoteInfo.RangeOption = -1; }
                        }

                        //Get start and end dates
                        XmlNode xRangeStart = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/RangeStart");
                        if (xRangeStart != null)
                        {
                            // A positive file time becomes a UTC date, and zero or a negative
                            // value means unset.
                            long startTimeFiletimeUTC = Convert.ToInt64(xRangeStart.InnerText);
                            if (startTimeFiletimeUTC > 0)
                                remoteInfo.RangeStart = DateTime.FromFileTimeUtc(startTimeFiletimeUTC);
                            else
                                remoteInfo.RangeStart = DateTime.MinValue;
                        }

                        XmlNode xRangeEnd = xDocument.SelectSingleNode("/OnlineApi/Response/Message/root/RangeEnd");
                        if (xRangeEnd != null)
                        {
                            long endTimeFiletimeUTC = Convert.ToInt64(xRangeEnd.InnerText);
                            // Parsed the same way as the start value.
                            if (endTimeFiletimeUTC > 0)
                                remoteInfo.RangeEnd = DateTime.FromFileTimeUtc(endTimeFiletimeUTC);
                            else
                                remoteInfo.RangeEnd = DateTime.MinValue;
                        }

                        //If no dates are specified, then switch back to normal range restore
                        if (remoteInfo.RangeStart == DateTime.MinValue && remoteInfo.RangeEnd == DateTime.MinValue)
                        {
                            // The range is dropped only when both bounds are unset; a single bound
                            // keeps the range open-ended.
                            CoreStaticMembers.ologger.LogError("No start or end date is specified for date range restore. Reverting to normal restore");
                            remoteInfo.RangeRestore = false;
                        }
                    }
                    else
                    {
                        //no range restore, set dates to minvalue for legacy
                        remoteInfo.RangeStart = DateTime.MinValue;
                        remoteInfo.RangeEnd = DateTime.MinValue;
                    }
                }
                else
                {
                    bRangeTagFound = false;
                }

                //Make sure we are backwards compatible in case response does not contain the range restore options
                if (bRangeTagFound == false)
                {
                    // With no IsRangeRestore node at all, the response is treated as a full
                    // restore.
                    CoreStaticMembers.ologger.LogError("No range restore option tag was found in response. Assuming a full range restore");
                    remoteInfo.RangeRestore = false;
                    remoteInfo.RangeStart = DateTime.MinValue;
                    remoteInfo.RangeEnd = DateTime.MinValue;
                }

                //If we got to here, then create the restore_remote_restore.info file in common to process it later
                CreateRemoteRestoreMarkerIntelli(remoteInfo);

                // Raised only after the Intelli marker has been saved.
                RemoteRestoreComplete();
            }
            catch (Exception ex)
            {
                // Catches any failure not handled above, including one thrown by the marker save,
                // and reports it as OMC_GeneralError.
                CoreStaticMembers.ologger.LogException("Failed parsing remote restore response", ex);
                RemoteRestoreError(DalvoniaErrorCodes.OMC_GeneralError);
            }
        }

        /// <summary>
        /// Runs when oBririRo reports a completed meta function. The raw result string goes to
        /// exactly one parser, and that parser raises the completion or error event.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // The choice reads the settings singleton, not the _Settings instance passed through
            // SetSettings, so replacing _Settings does not change which parser runs.
            if (Settings.GetInstance().IsIntelli())
                ParseIntelliReturnedXML(sMetaActionResult);
            else
                ParseDalvoniaReturnedXML(sMetaActionResult);
        }

        //============ element creation parsing end =============

        /// <summary>
        /// Creates a restore marker file that indicates that we need to do a remote restore instead of a server restore
        /// </summary>
        public static void CreateRemoteRestoreMarker(RemoteRestoreInfo remoteInfo)
        {
            // Serializes a standard RemoteRestoreInfo into a RemoteRestore document. It holds the
            // machine fields, restore options, range bounds, machine paths and one Item per
            // PathsToRestore entry, and it is saved through Settings.SaveSecureFile with _MK. The
            // existing marker is deleted first, so if the save fails no marker is left behind, and
            // the method throws.
            Debug.Print("Entered CreateRemoteRestoreMarker");

            // The marker path is taken from the singleton, whatever settings the calling handler
            // was given.
            Settings _Setting = Settings.GetInstance();

            //If there is an already backup in process remote restore marker then remove it and proceed with current one
            if (File.Exists(_Setting._DalvoniaPaths.RemoteRestoreInfoPath))
                File.Delete(_Setting._DalvoniaPaths.RemoteRestoreInfoPath);

            //Start building the XML here
            XmlDocument newDoc = new XmlDocument();

            //Create root node
            XmlNode rootNode = newDoc.CreateElement("RemoteRestore");

            //--MACHINE INFORMATION

            //1) create GUID element
            XmlElement GUIDElement = newDoc.CreateElement("GUID");
            // MachineGUID is non-empty when this method is called from ParseDalvoniaReturnedXML,
            // because the parser rejects an empty GUID.
            GUIDElement.InnerText = remoteInfo.MachineGUID;
            rootNode.AppendChild(GUIDElement);

            //2) create password element
            XmlElement PasswordElement = newDoc.CreateElement("PW");
            PasswordElement.InnerText = remoteInfo.EncryptionPassword;
            // The password is element text of a marker that is saved encrypted with the machine
            // key. When no EncryptionPassword node came back, the field is null, and setting
            // InnerText to null leaves the element empty.
            rootNode.AppendChild(PasswordElement);

            //3) create machine flags element
            XmlElement MachineFlags = newDoc.CreateElement("Flags");
            // Written in decimal, and 0 when the response had no usable Flags.
            MachineFlags.InnerText = remoteInfo.MachineFlags.ToString();
            rootNode.AppendChild(MachineFlags);

            //--RESTORE OPTIONS

            //1) create location type element
            XmlElement RestoreOptionsElement = newDoc.CreateElement("LocationType");
            // Enums are stored as their integer values, so a reader must cast them back to the
            // same enum types.
            RestoreOptionsElement.InnerText = ((int)remoteInfo.RestoreLocationType).ToString();
            rootNode.AppendChild(RestoreOptionsElement);

            //2) create parent path element
            XmlElement ParentPathElement = newDoc.CreateElement("ParentPath");
            // Empty when the response had no ParentPath node.
            ParentPathElement.InnerText = remoteInfo.ParentPath;
            rootNode.AppendChild(ParentPathElement);

            //3) create replace type element
            XmlElement ReplaceOptionsElement = newDoc.CreateElement("ReplaceType");
            ReplaceOptionsElement.InnerText = ((int)remoteInfo.ReplaceOption).ToString();
            rootNode.AppendChild(ReplaceOptionsElement);

            //4) create alt location element
            XmlElement AlternativeLocationElement = newDoc.CreateElement("AlternativeLocation");
            AlternativeLocationElement.InnerText = remoteInfo.AlternativePath;
            rootNode.AppendChild(AlternativeLocationElement);

            //4) create versioning element
            XmlElement VersionRestoreElement = newDoc.CreateElement("VersionRestore");
            // bool.ToString writes "True" or "False", and Convert.ToBoolean reads either back.
            VersionRestoreElement.InnerText = remoteInfo.VersionRestore.ToString();
            rootNode.AppendChild(VersionRestoreElement);

            //5) create version element
            XmlElement FileVersionElement = newDoc.CreateElement("FileVersion");
            // -1 is written when no version was requested, matching VersionRestore False.
            FileVersionElement.InnerText = remoteInfo.FileVersion.ToString();
            rootNode.AppendChild(FileVersionElement);

            //6) create thread mode element
            XmlElement MultiThreadElement = newDoc.CreateElement("MultiThread");
            MultiThreadElement.InnerText = remoteInfo.MultiThreadedDownload.ToString();
            rootNode.AppendChild(MultiThreadElement);

            //7) create is restore deleted element
            XmlElement IsRestoreDelElement = newDoc.CreateElement("RestoreDeleted");
            IsRestoreDelElement.InnerText = remoteInfo.IsRestoreDeletedFiles.ToString();
            rootNode.AppendChild(IsRestoreDelElement);

            //8) create is range restore element
            XmlElement IsRangeRestoreElement = newDoc.CreateElement("RangeRestore");
            IsRangeRestoreElement.InnerText = remoteInfo.RangeRestore.ToString();
            rootNode.AppendChild(IsRangeRestoreElement);

            //9) create range option element
            XmlElement RangeRestoreOptionElement = newDoc.CreateElement("RangeRestoreOption");
            // -1 when no range option was given.
            RangeRestoreOptionElement.InnerText = remoteInfo.RangeOption.ToString();
            rootNode.AppendChild(RangeRestoreOptionElement);

            //10) create range start element
            XmlElement RangeStartElement = newDoc.CreateElement("RangeStart");
            // The MinValue guard is needed because ToFileTime throws for dates before 1601. A
            // start parsed as UTC from 132000000000000000 is written back as that same number,
            // since ToFileTime does not shift a date whose Kind is Utc.
            RangeStartElement.InnerText = remoteInfo.RangeStart > DateTime.MinValue ? remoteInfo.RangeStart.ToFileTime().ToString() : "-1"; //-1 means not set
            rootNode.AppendChild(RangeStartElement);

            //11) create range end element
            XmlElement RangeEndElement = newDoc.CreateElement("RangeEnd");
            // Uses the same guard and round trip as RangeStart, with -1 written for an unset end.
            RangeEndElement.InnerText = remoteInfo.RangeEnd > DateTime.MinValue ? remoteInfo.RangeEnd.ToFileTime().ToString() : "-1"; //-1 means not set
            rootNode.AppendChild(RangeEndElement);

            //12) Add paths of the target machins
            XmlElement MachinePathsElement = newDoc.CreateElement("MachinePaths");
            // The attribute names differ from those in the response: ProgData, ProgFiles86 and
            // ProgFiles64 here, against ProgramData and ProgramFilesx86/x64 there. Readers of the
            // marker must use these names.
            XmlAttribute desktopValue = newDoc.CreateAttribute("Desktop");
            desktopValue.InnerText = remoteInfo.PredefinedMachinePaths.Desktop;
            MachinePathsElement.Attributes.Append(desktopValue);
            XmlAttribute documentsValue = newDoc.CreateAttribute("Documents");
            documentsValue.InnerText = remoteInfo.PredefinedMachinePaths.Documents;
            MachinePathsElement.Attributes.Append(documentsValue);
            XmlAttribute musicValue = newDoc.CreateAttribute("Music");
            musicValue.InnerText = remoteInfo.PredefinedMachinePaths.Music;
            MachinePathsElement.Attributes.Append(musicValue);
            XmlAttribute picturesValue = newDoc.CreateAttribute("Pictures");
            picturesValue.InnerText = remoteInfo.PredefinedMachinePaths.Pictures;
            MachinePathsElement.Attributes.Append(picturesValue);
            XmlAttribute videoValue = newDoc.CreateAttribute("Videos");
            videoValue.InnerText = remoteInfo.PredefinedMachinePaths.Videos;
            MachinePathsElement.Attributes.Append(videoValue);
            XmlAttribute windowsValue = newDoc.CreateAttribute("Windows");
            windowsValue.InnerText = remoteInfo.PredefinedMachinePaths.Windows;
            MachinePathsElement.Attributes.Append(windowsValue);
            XmlAttribute progDataValue = newDoc.CreateAttribute("ProgData");
            progDataValue.InnerText = remoteInfo.PredefinedMachinePaths.ProgramData;
            MachinePathsElement.Attributes.Append(progDataValue);
            XmlAttribute progFilesX86Value = newDoc.CreateAttribute("ProgFiles86");
            progFilesX86Value.InnerText = remoteInfo.PredefinedMachinePaths.ProgramFiles86;
            MachinePathsElement.Attributes.Append(progFilesX86Value);
            XmlAttribute progFilesX64Value = newDoc.CreateAttribute("ProgFiles64");
            progFilesX64Value.InnerText = remoteInfo.PredefinedMachinePaths.ProgramFiles64;
            MachinePathsElement.Attributes.Append(progFilesX64Value);
            rootNode.AppendChild(MachinePathsElement);

            //--ITEM LIST

            //1) items element
            XmlNode ItemsElement = newDoc.CreateElement("Items");

            //2) individual item
            foreach (RemoteFileInfo itemInfo in remoteInfo.PathsToRestore)
            {
                // One Item per entry, in the same order as PathsToRestore.
                XmlElement ItemElement = newDoc.CreateElement("Item");

                XmlAttribute pathAttr = newDoc.CreateAttribute("Path");
                XmlAttribute isFolder = newDoc.CreateAttribute("IsFolder");
                XmlAttribute altNameAttr = newDoc.CreateAttribute("AlternativeName");

                pathAttr.InnerText = itemInfo.Path;
                isFolder.InnerText = itemInfo.IsFolder.ToString();
                // A null name is written as an empty attribute, so the attribute is present on
                // every Item.
                altNameAttr.InnerText = itemInfo.AlternativeName ?? "";

                ItemElement.Attributes.Append(pathAttr);
                ItemElement.Attributes.Append(isFolder);
                ItemElement.Attributes.Append(altNameAttr);

                // Items built by ParseDalvoniaReturnedXML keep FileVersion -1, so they get no
                // Version attribute. The version request for the whole restore is carried by the
                // FileVersion element instead.
                if (itemInfo.VersionRestore)
                {
                    XmlAttribute versionAttr = newDoc.CreateAttribute("Version");
                    versionAttr.InnerText = itemInfo.FileVersion.ToString();
                    ItemElement.Attributes.Append(versionAttr);
                }

                //Add item to items list
                ItemsElement.AppendChild(ItemElement);
            }

            //Add items element to root
            rootNode.AppendChild(ItemsElement);

            //Add all nodes to doc
            newDoc.AppendChild(rootNode);

            //save in marker path, encrypted as the machine info is, since it holds the password
            if (!Settings.SaveSecureFile(_Setting._DalvoniaPaths.RemoteRestoreInfoPath, _Setting._MK, newDoc.OuterXml))
                throw new Exception("Failed saving the remote restore marker");

            // Reached only when SaveSecureFile returned true. Otherwise the exception above goes
            // to the caller, which ParseDalvoniaReturnedXML reports as OMC_GeneralError.
            Debug.Print("*** Left CreateRemoteRestoreMarker With Marker saved in {0}", _Setting._DalvoniaPaths.RemoteRestoreInfoPath);
        }

        /// <summary>
        /// Serializes an Intelli RemoteRestoreInfo: the shared restore options, range bounds, and
        /// per-item machine data read from IntelliPathsToRestore. It has no GUID, PW, Flags,
        /// ParentPath, VersionRestore, FileVersion or top-level MachinePaths, and it is written as
        /// plain XML with XmlDocument.Save instead of SaveSecureFile.
        /// </summary>
        public static void CreateRemoteRestoreMarkerIntelli(RemoteRestoreInfo remoteInfo)
        {
            // Uses the same marker path as the standard writer, so whichever writer runs last
            // replaces the other's file.
            Settings _Setting = Settings.GetInstance();

            //If there is an already backup in process remote restore marker then remove it and proceed with current one
            if (File.Exists(_Setting._DalvoniaPaths.RemoteRestoreInfoPath))
                File.Delete(_Setting._DalvoniaPaths.RemoteRestoreInfoPath);

            //Start building the XML here
            XmlDocument newDoc = new XmlDocument();

            //Create root node
            XmlNode rootNode = newDoc.CreateElement("RemoteRestore");
            //--RESTORE OPTIONS

            //1) create location type element
            XmlElement RestoreOptionsElement = newDoc.CreateElement("LocationType");
            // Stored as the enum's integer value, as in the standard marker.
            RestoreOptionsElement.InnerText = ((int)remoteInfo.RestoreLocationType).ToString();
            rootNode.AppendChild(RestoreOptionsElement);

            //3) create replace type element
            XmlElement ReplaceOptionsElement = newDoc.CreateElement("ReplaceType");
            ReplaceOptionsElement.InnerText = ((int)remoteInfo.ReplaceOption).ToString();
            rootNode.AppendChild(ReplaceOptionsElement);

            //4) create alt location element
            XmlElement AlternativeLocationElement = newDoc.CreateElement("AlternativeLocation");
            AlternativeLocationElement.InnerText = remoteInfo.AlternativePath;
            rootNode.AppendChild(AlternativeLocationElement);

            //6) create thread mode element
            XmlElement MultiThreadElement = newDoc.CreateElement("MultiThread");
            MultiThreadElement.InnerText = remoteInfo.MultiThreadedDownload.ToString();
            rootNode.AppendChild(MultiThreadElement);

            //7) create is restore deleted element
            XmlElement IsRestoreDelElement = newDoc.CreateElement("RestoreDeleted");
            IsRestoreDelElement.InnerText = remoteInfo.IsRestoreDeletedFiles.ToString();
            rootNode.AppendChild(IsRestoreDelElement);

            //8) create is range restore element
            XmlElement IsRangeRestoreElement = newDoc.CreateElement("RangeRestore");
            IsRangeRestoreElement.InnerText = remoteInfo.RangeRestore.ToString();
            rootNode.AppendChild(IsRangeRestoreElement);

            //9) create range option element
            XmlElement RangeRestoreOptionElement = newDoc.CreateElement("RangeRestoreOption");
            RangeRestoreOptionElement.InnerText = remoteInfo.RangeOption.ToString();
            rootNode.AppendChild(RangeRestoreOptionElement);

            //10) create range start element
            XmlElement RangeStartElement = newDoc.CreateElement("RangeStart");
            RangeStartElement.InnerText = remoteInfo.RangeStart > DateTime.MinValue ? remoteInfo.RangeStart.ToFileTime().ToString() : "-1"; //-1 means not set
            rootNode.AppendChild(RangeStartElement);

            //11) create range end element
            XmlElement RangeEndElement = newDoc.CreateElement("RangeEnd");
            // The MinValue guard keeps ToFileTime from throwing on the unset value, and -1 is
            // written in its place.
            RangeEndElement.InnerText = remoteInfo.RangeEnd > DateTime.MinValue ? remoteInfo.RangeEnd.ToFileTime().ToString() : "-1"; //-1 means not set
            rootNode.AppendChild(RangeEndElement);

            //--ITEM LIST

            //1) items element
            XmlNode ItemsElement = newDoc.CreateElement("Items");
            //2) individual item
            foreach (RemoteFileInfoIntelli itemInfo in remoteInfo.IntelliPathsToRestore)
            {
                // One Item per IntelliPathsToRestore entry, in list order, each one carrying its
                // own machine identity.
                XmlElement ItemElement = newDoc.CreateElement("Item");

                XmlAttribute pathAttr = newDoc.CreateAttribute("Path");
                XmlAttribute isFolder = newDoc.CreateAttribute("IsFolder");
                // Unlike the standard marker, Version is always written here, so -1 appears for
                // items without a requested version.
                XmlAttribute fileVersionOfItem = newDoc.CreateAttribute("Version");
                XmlAttribute machineGUIDOfItem = newDoc.CreateAttribute("MachineGUID");
                XmlAttribute machineFlagsOfItem = newDoc.CreateAttribute("MachineFlags");
                XmlAttribute altNameAttr = newDoc.CreateAttribute("AlternativeName");

                pathAttr.InnerText = itemInfo.Path;
                isFolder.InnerText = itemInfo.IsFolder.ToString();
                // itemInfo is typed as RemoteFileInfoIntelli, so this reads the hiding FileVersion
                // field set from VersionNumber, not the base field.
                fileVersionOfItem.InnerText = itemInfo.FileVersion.ToString();
                machineGUIDOfItem.InnerText = itemInfo.MachineGUID;
                machineFlagsOfItem.InnerText = itemInfo.MachineFlags.ToString();
                altNameAttr.InnerText = itemInfo.AlternativeName ?? "";

                ItemElement.Attributes.Append(pathAttr);
                ItemElement.Attributes.Append(isFolder);
                // Attributes appear in the order appended, so AlternativeName comes before
                // Version, MachineGUID and MachineFlags.
                ItemElement.Attributes.Append(altNameAttr);
                ItemElement.Attributes.Append(fileVersionOfItem);
                ItemElement.Attributes.Append(machineGUIDOfItem);
                ItemElement.Attributes.Append(machineFlagsOfItem);

                //Add machine paths element
                XmlElement elMachinePaths = newDoc.CreateElement("MachinePaths");
                // Per-item machine paths use the same attribute names as the standard marker.
                // ParseIntelliReturnedXML never assigns them, so their values come from the
                // struct's null defaults.
                XmlAttribute desktopValue = newDoc.CreateAttribute("Desktop");
                desktopValue.InnerText = itemInfo.PredefinedMachinePaths.Desktop;
                elMachinePaths.Attributes.Append(desktopValue);
                XmlAttribute documentsValue = newDoc.CreateAttribute("Documents");
                documentsValue.InnerText = itemInfo.PredefinedMachinePaths.Documents;
                elMachinePaths.Attributes.Append(documentsValue);
                XmlAttribute musicValue = newDoc.CreateAttribute("Music");
                musicValue.InnerText = itemInfo.PredefinedMachinePaths.Music;
                elMachinePaths.Attributes.Append(musicValue);
                XmlAttribute picturesValue = newDoc.CreateAttribute("Pictures");
                picturesValue.InnerText = itemInfo.PredefinedMachinePaths.Pictures;
                elMachinePaths.Attributes.Append(picturesValue);
                XmlAttribute videoValue = newDoc.CreateAttribute("Videos");
                videoValue.InnerText = itemInfo.PredefinedMachinePaths.Videos;
                elMachinePaths.Attributes.Append(videoValue);
                XmlAttribute windowsValue = newDoc.CreateAttribute("Windows");
                windowsValue.InnerText = itemInfo.PredefinedMachinePaths.Windows;
                elMachinePaths.Attributes.Append(windowsValue);
                XmlAttribute progDataValue = newDoc.CreateAttribute("ProgData");
                progDataValue.InnerText = itemInfo.PredefinedMachinePaths.ProgramData;
                elMachinePaths.Attributes.Append(progDataValue);
                XmlAttribute progFilesX86Value = newDoc.CreateAttribute("ProgFiles86");
                progFilesX86Value.InnerText = itemInfo.PredefinedMachinePaths.ProgramFiles86;
                elMachinePaths.Attributes.Append(progFilesX86Value);
                XmlAttribute progFilesX64Value = newDoc.CreateAttribute("ProgFiles64");
                progFilesX64Value.InnerText = itemInfo.PredefinedMachinePaths.ProgramFiles64;
                elMachinePaths.Attributes.Append(progFilesX64Value);
                // MachinePaths is a child element of each Item here, not a child of the root.
                ItemElement.AppendChild(elMachinePaths);

                //Add item to items list
                ItemsElement.AppendChild(ItemElement);
            }

            //Add items element to root
            rootNode.AppendChild(ItemsElement);

            //Add all nodes to doc
            newDoc.AppendChild(rootNode);

            //save in marker path
            newDoc.Save(_Setting._DalvoniaPaths.RemoteRestoreInfoPath);
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Creates the action used to fetch the remote restore parameters from the OMC server -> This is the actual xml send to the server
        /// </summary>
        private XmlDocument xDocCreateRemoteRestoreActionXML(Dalvonia.CommonTypes.MachineInfo oChosenMachineToGetParamsFrom)
        {
            // Stays null if building the header throws, and it is returned that way, so the
            // caller's action array then holds null.
            XmlDocument oDocAction = null;
            try
            {
                // The header builder is given the MetaFunction type and version 1, and this method
                // expects it to produce an OnlineApi/Action element to attach to.
                oDocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");//version .. will be verified at server side
                // SelectSingleNode with a relative path runs from the document node, so it finds
                // the root OnlineApi element's Action child, or null if the header has none.
                XmlElement oElementAction = (XmlElement)oDocAction.SelectSingleNode("OnlineApi/Action");

                //retrieve restore params for current user and passed machine
                //<Action type="MetaFunction" version="1">
                //<ClientXml>
                //    <Root>
                //      <Settings>
                //        <Action>RemoteRestore</Action>
                //        <AccountEmail></AccountEmail>
                //        <AccountPassWord></AccountPassWord>
                //        <GUID></GUID>
                //      </Settings>
                //    </Root>
                //  </ClientXml>
                //</Action>

                XmlElement oElementClientXML = oDocAction.CreateElement("ClientXml"); //add clinetXML node
                //build client xml first
                StringBuilder strbuilClientXML = new StringBuilder();
                // Account email, account password and machine GUID are each wrapped in CDATA, so
                // characters such as & or < in them need no escaping.
                strbuilClientXML.Append("<Root><Settings>");
                strbuilClientXML.Append("<Action>RemoteRestore</Action>");
                strbuilClientXML.Append("<AccountEmail><![CDATA[" + oChosenMachineToGetParamsFrom.AccountEmail + "]]></AccountEmail>");
                strbuilClientXML.Append("<AccountPassWord><![CDATA[" + oChosenMachineToGetParamsFrom.AccountPassWord + "]]></AccountPassWord>");
                strbuilClientXML.Append("<GUID><![CDATA[" + oChosenMachineToGetParamsFrom.MachineGUID + "]]></GUID>");
                strbuilClientXML.Append("</Settings></Root>");

                // Setting InnerXml parses the built string as XML. If it is not well formed, an
                // XmlException is thrown and the catch below only logs it.
                oElementClientXML.InnerXml = strbuilClientXML.ToString();

                // When the header has no Action element, ClientXml is left unattached and the
                // document is returned without it.
                if (oElementAction != null)
                    oElementAction.AppendChild(oElementClientXML);
            }
            catch (Exception ex) //log internally
            { CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.LOGGER_ERROR, JalteTra.LogActionType.LOGGER_UNKOWN); }

            // On failure the returned document may be null or may lack ClientXml; no exception
            // reaches vSendOnlineHandlerRequest.
            return oDocAction;
        }

        #endregion

        /// <summary>
        /// Required by the base class; here every node passes, whatever its content, including
        /// null.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
