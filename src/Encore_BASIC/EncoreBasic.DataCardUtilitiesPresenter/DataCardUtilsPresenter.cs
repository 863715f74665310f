/*
 * Acts as the presenter behind a data-card utilities view: it lists the attached media readers,
 * sorts their media into cards with RICardPresent set and uninitialized SecureDigital media, and
 * runs each tab's action (download, erase, assign, write prescription, write messages, initialize)
 * against the view. UpdateReadersList must fill the media lists first, because most actions do
 * nothing unless exactly one RICardPresent medium was found. A download goes DownloadFromMedia →
 * parsingWorker_DoWork on a BackgroundWorker → parsingWorker_RunWorkerCompleted, which shows the
 * result and runs erase, reassign and report follow-ups. Initialization is two calls:
 * InitializeMedia writes the card, then FinishInitialization polls until it is removed or undoes
 * it. _dataCardPatientInfo is one shared instance that every tab refresh overwrites and hands to
 * the view.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.ComponentModel;
using System.Collections;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using EncoreLite.DataContainers;
using EncoreLite.DAL;
using EncoreLite.DAL.CORE;
using EncoreLite.BL;
using EncoreLite.Infrastructure;
using Encore.Logger;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;
using Encore.MediaController.Common;
using Encore.MediaController;
using Encore.BL.Facades;
using Encore.PatientDeviceMessage.Contract;
using Encore.DeviceManagement.Contract;
using Encore.BL.ComplianceInformation;

namespace Obtedex.EncoreBasic.DataCardUtilitiesPresenter
{
    /// <summary>
    /// The GuidAttribute gives the class a fixed GUID for COM interop. All of its state lives in
    /// the fields below and persists between calls, so the order in which the view calls the public
    /// methods matters.
    /// </summary>
    [GuidAttribute("3535F8BC-B6E0-43DE-8252-566602ABEC73")]
    public class DataCardUtilsPresenter
    {

        #region Members

        /// <summary>
        /// All output goes through this view. No method checks it for null, so the constructor's
        /// argument must be a live view.
        /// </summary>
        IDataCardUtilsView _dataCardUtilsView;
        /// <summary>
        /// DownloadFromMedia sets this to the single card being downloaded, and InitializeMedia
        /// sets it to the chosen uninitialized medium (or null). The worker, the post-download
        /// erase/reassign and the undo in FinishInitialization all act on whatever it holds at that
        /// moment.
        /// </summary>
        private MediaDescriptor _selectedInitializedMedia;

        /// <summary>
        /// WhatMediaReadersArePresent refills this by ref. Both UpdateReadersList and
        /// IsMediaStillPresent overwrite it, so its contents reflect whichever of them ran last.
        /// </summary>
        private List<MediaDescriptor> _currentAvaliableMedia = new List<MediaDescriptor>();
        /// <summary>
        /// Holds media whose RICardPresent flag is set. The download, erase, assign, prescription
        /// and message actions act only when it holds exactly one entry, and they always use index
        /// 0.
        /// </summary>
        private List<MediaDescriptor> _obtedexMedia = new List<MediaDescriptor>();
        /// <summary>
        /// Holds SecureDigital media that are present but lack RICardPresent. These are the only
        /// media offered by the Initialize tab and searched by InitializeMedia.
        /// </summary>
        private List<MediaDescriptor> _nonObtedexMedia = new List<MediaDescriptor>();
         
        /// <summary>
        /// One instance is reused for the object's whole lifetime: the Read/Check/AutoDetect
        /// methods mutate it in place, it is passed to the view's Update…Information calls, and it
        /// is handed into the worker arguments.
        /// </summary>
        DataCardPatientInfo _dataCardPatientInfo = new DataCardPatientInfo();

        /// <summary>
        /// Resolves status texts by a composed key at run time (see
        /// parsingWorker_RunWorkerCompleted). The static Properties.Resources accessors are used
        /// for fixed keys.
        /// </summary>
        private ResourceManager _resourceManager;
        /// <summary>
        /// Holds -1 when no initialization has succeeded. It is set to the MediaID only on a
        /// successful InitializeMedia, and IsMediaStillPresent searches the reader list for that
        /// ID.
        /// </summary>
        private int _lastInitializedMedia = -1;
        /// <summary>
        /// InitializeMedia resets this to Default and then sets it to OxyUnit just before writing,
        /// so the undo in FinishInitialization uninitializes with the same class that was written.
        /// </summary>
        private DeviceMediaClass _lastInitializedMediaClass = DeviceMediaClass.Default;

        #endregion Members

        #region C'Tors

        /// <summary>
        /// Builds the ResourceManager over this assembly's Resources table. GetString on it returns
        /// null for an absent key, which is why the callers coalesce its results to string.Empty.
        /// </summary>
        public DataCardUtilsPresenter(IDataCardUtilsView view)
        {
            // Set the view.
            _dataCardUtilsView = view;
            _resourceManager = new ResourceManager("Obtedex.EncoreBasic.DataCardUtilitiesPresenter.Properties.Resources", typeof(DataCardUtilsPresenter).Assembly);
        }

        #endregion C'Tors

        #region Public

        /// <summary>
        /// Progress handler for a reader. It turns Progress/FinalTotal into a whole percentage on
        /// the download status line using success colours. It rejects a null e but never reads o.
        /// </summary>
        public void UpdateReaderProgress(object o, ReaderProgressEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e", "The 'ReaderProgressEventArgs' argument cannot be null.");
            }

            // The float cast prevents integer division from truncating to 0. For example, Progress
            // 30 and FinalTotal 120 give 0.25 × 100 = 25, which the int cast truncates, so the
            // text ends "25%".
            _dataCardUtilsView.DownloadInfoText = Properties.Resources.Download_ProgressMessage + ((int)(((float)e.Progress / e.FinalTotal) * 100)).ToString() + "%";
            _dataCardUtilsView.DownloadInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.SuccessForeColor;
            _dataCardUtilsView.DownloadInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.SuccessBackColor;                
        }

        /// <summary>
        /// Runs on the BackgroundWorker started by DownloadFromMedia. It picks the patient GUID
        /// from the view's DownloadAction, and only for a non-empty GUID does it copy the card to
        /// disk, load, parse and save the interaction, then put a DeviceUploadStatus in e.Result.
        /// For an empty GUID, e.Result is left unset.
        /// </summary>
        private void parsingWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The cursor found on entry is put back at the very end of the method, whatever path
            // the download took.
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

            // The `as` cast yields null if the argument is of another type. param is read only in
            // the CurrentPatient case below.
            Infrastructure.Utilities.ParsingExecuteWorkEventArgs param = e.Argument as ParsingExecuteWorkEventArgs;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;
            _dataCardUtilsView.EnableView(false);

            // Get the patient ID.
            Guid patientIdForDownload = _dataCardUtilsView.PatientGUID;
            // The default is the view's patient. CurrentPatient swaps in the GUID that
            // DownloadFromMedia read from the card, while NewPatient and unknown actions clear it,
            // which skips the whole download block. AutoDetect and Download keep the view's
            // patient unchanged.
            switch (_dataCardUtilsView.DownloadAction)
            {
                case DownloadAction.CurrentPatient:
                    {
                        patientIdForDownload = param.PatientGUID;
                    }
                    break;

                case DownloadAction.NewPatient:
                    {
                        patientIdForDownload = Guid.Empty;
                    }
                    break;

                case DownloadAction.AutoDetect:
                    {
                        // If passing the patient ID takes care of auto-detection & creating a patient.
                    }
                    break;

                case DownloadAction.Download:
                    {
                        // If passing the patient ID takes care of uploading to the current patient.
                    }
                    break;

                default:
                    {
                        patientIdForDownload = Guid.Empty;
                    }
                    break;
            }

            // Every side effect of a download (copy, database writes, e.Result) sits inside this
            // guard.
            if (patientIdForDownload != Guid.Empty)
            {
                _dataCardUtilsView.DownloadFinished = false;
                _dataCardUtilsView.InfoForeColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.Midnight;
                _dataCardUtilsView.InfoBackColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.Solstice;
                
                _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

                // Set here and cleared in parsingWorker_RunWorkerCompleted, so the view knows the
                // media controller is busy for the whole worker run.
                _dataCardUtilsView.MediaControllerProcessing = true;

                //Create a new download interaction
                DownloadInteraction downloadInteraction = new DownloadInteraction(patientIdForDownload, Guid.NewGuid());

                // Call the media controller to move the files from the media to the local disk.
                MediaControllerStatus mcStatus = MediaControllerUtilities.CopyMediaContent(_selectedInitializedMedia, downloadInteraction.DataPath);


                // Starts as Failed, so any copy status not handled explicitly below is reported as
                // a failure.
                DeviceDataUploadStatus uploadStatus = DeviceDataUploadStatus.Failed;

                
                // Branches on the copy result. Only Success goes on to load and parse,
                // OperationCanceled marks the worker as cancelled, and every other status only
                // sets uploadStatus.
                switch (mcStatus)
                {
                    case MediaControllerStatus.Success:
                        {
                            // Load.
                            downloadInteraction.Load();
                            // Load fills RawTherapyData and UploadStatus. Both are read below, so
                            // Load must come before the reset check.
                            uploadStatus = downloadInteraction.UploadStatus;



                            //Check if the device was reset using device commands after the last download. We do this by 
                            //by checking the last reset time in the device stats file that modern devices write to the
                            // therapy data file
                            DateTime lastCommandedDeviceResetTime = MediaControllerUtilities.DeviceReset(downloadInteraction.RawTherapyData);
                            // DateTime.MinValue is the "no commanded reset found" value. Only a
                            // real reset time triggers the message-blanking block.
                            if (lastCommandedDeviceResetTime != DateTime.MinValue)
                            {
                                // The reset time is converted to UTC with the configured offset so
                                // it can be compared with DeliveryStateTime, which this file
                                // always writes from DateTime.UtcNow.
                                lastCommandedDeviceResetTime = Encore.Utilities.Utility.ToUTCTime(lastCommandedDeviceResetTime, EncoreLite.Infrastructure.Utilities.TimeZoneOffset);
                                PatientMessagesDataAccess patientMessagesDataAccess = new PatientMessagesDataAccess();
                                PatientMessageSet patientMessageSet = patientMessagesDataAccess.GetPatientMessageIntercations(_dataCardUtilsView.PatientGUID);

                                // Message state is blanked only when a set exists with an
                                // interaction, and the device was reset after that interaction's
                                // last state change. A reset older than the last delivery leaves
                                // the messages alone.
                                if (patientMessageSet != null && patientMessageSet.MessageInteraction != null && lastCommandedDeviceResetTime > patientMessageSet.MessageInteraction.DeliveryStateTime)
                                {
                                    // If the MESSAGE interaction had a delivery state of "Successful",
                                    // then it was not in a "blank" state, and needs to be uploaded too.
                                    if (uploadStatus == DeviceDataUploadStatus.NotUploaded)
                                    {
                                        // Promoting NotUploaded to Parsing makes
                                        // OperationSuccessful report success. Because Parsing is
                                        // neither Upload nor Parsed, the interaction is still
                                        // deleted in the else branch below.
                                        uploadStatus = DeviceDataUploadStatus.Parsing;    
                                    }

                                    // Empty the message packets in memory.
                                    patientMessageSet.Messages = null;

                                    // Update message interaction delivery state.
                                    patientMessageSet.MessageInteraction.DeliveryStatus = MessageStatus.Blank;
                                    // Stamping UtcNow as the new state time means a later download
                                    // only blanks the messages again if the device reports a newer
                                    // reset.
                                    patientMessageSet.MessageInteraction.DeliveryStateTime = DateTime.UtcNow;

                                    // Save the blank patient messages
                                    patientMessagesDataAccess.SavePatientMessages(patientMessageSet, _dataCardUtilsView.PatientGUID, true);
                                }
                                    
                            }

                            // Check for a successful parse or successful upload.
                            if (uploadStatus == DeviceDataUploadStatus.Upload || uploadStatus == DeviceDataUploadStatus.Parsed)
                            {
                                // Save onto the local disk.
                                downloadInteraction.Save();

                                // Update the compliance
                                ComplianceInfoManagement complianceInfoManagement = new ComplianceInfoManagement();
                                bool isCustomReportInfoPresent = false;
                                // Refreshes compliance data from the card being downloaded,
                                // passing 0 for the second argument. The ref flag receives whether
                                // custom report information was present.
                                complianceInfoManagement.DownloadOptionalProperties(_selectedInitializedMedia, 0, ref isCustomReportInfoPresent);

                                // Remove overlaps.
                                if (InteractionsFacade.RemoveOverlappingDownloads(patientIdForDownload, downloadInteraction))
                                {
                                    // When RemoveOverlappingDownloads returns true, the status is
                                    // downgraded to NotUploaded. The completion handler then shows
                                    // a non-success result and skips the post-download report
                                    // action.
                                    uploadStatus = DeviceDataUploadStatus.NotUploaded;
                                }
                            }
                            else
                            {
                                // Delete the interaction.
                                downloadInteraction.Delete();
                            }
                        }
                        break;

                    case MediaControllerStatus.OperationCanceled:
                        {
                            // Setting Cancel makes RunWorkerCompleted see Cancelled and skip all
                            // result display. The view is still re-enabled in its finally block.
                            e.Cancel = true;
                        }
                        break;

                    default:
                        {
                            // A VirtualCard copy status maps to NotUploaded, and every other
                            // non-success status to Failed. Either way the text shown comes from
                            // the MCStatus resource.
                            if (mcStatus == MediaControllerStatus.VirtualCard)
                            {
                                uploadStatus = DeviceDataUploadStatus.NotUploaded;
                            }
                            else
                            {
                                uploadStatus = DeviceDataUploadStatus.Failed;
                            }
                        }
                        break;
                }

                // Built for every copied outcome, including failures. The patient and interaction
                // GUIDs carried here are what the post-download print/save/preview actions use.
                e.Result = new DeviceUploadStatus(downloadInteraction.PatientGuid, downloadInteraction.Data.InteractionGUID, uploadStatus, mcStatus);
            }

            // Reset the Cursor
            _dataCardUtilsView.CurrentCursor = tempCursor;
        }

        /// <summary>
        /// BackgroundWorker raises this through the context captured at RunWorkerAsync. It turns
        /// the DeviceUploadStatus into a message and colours, optionally erases or reassigns the
        /// card and runs the configured report action. It always re-enables the view and refreshes
        /// the download tab afterwards.
        /// </summary>
        private void parsingWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;

            try
            {
                // A cancelled run shows nothing here; only the finally block and the tab refresh
                // below run.
                if (!e.Cancelled)
                {
                    if (e.Error != null)
                    {
                        // A worker exception is rethrown as a wrapper so it lands in the local
                        // catch, which shows Download_UnknownError on the download line.
                        throw new Encore.Exception.EncoreNetException("An Error occurred during the data parsing and saving. The message from background worker thread is : " + e.Error.Message, e.Error.InnerException);
                    }

                    _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

                    // The direct cast needs e.Result to be a DeviceUploadStatus. Anything else
                    // throws into the catch below and shows the unknown-error text.
                    DeviceUploadStatus deviceUploadStatus = (DeviceUploadStatus)e.Result;

                    _dataCardUtilsView.MediaControllerProcessing = false;
                    _dataCardUtilsView.DownloadFinished = true;

                    // The resource key is composed from the enum name. For example, MCStatus
                    // MediaRemoved looks up "DownloadMCS_MediaRemoved" and UploadStatus Failed
                    // looks up "DownloadSCUS_Failed". A missing key becomes an empty string
                    // instead of null.
                    string mcsMessage = _resourceManager.GetString("DownloadMCS_" + deviceUploadStatus.MCStatus.ToString()) ?? string.Empty;
                    string scusMessage = _resourceManager.GetString("DownloadSCUS_" + deviceUploadStatus.UploadStatus.ToString()) ?? string.Empty;

                    // Set the display text for certain cases.
                    if (deviceUploadStatus.MCStatus == MediaControllerStatus.MultipleDevices || deviceUploadStatus.MCStatus == MediaControllerStatus.VirtualCard
                     || deviceUploadStatus.MCStatus == MediaControllerStatus.UnsupportedDevice)
                    {
                        // For these three media-controller outcomes only the media message is
                        // shown; the upload message is dropped.
                        scusMessage = string.Empty;
                    }

                    // The separator is used only when both parts exist. Media text "A" and upload
                    // text "B" give "A - B", while an empty part gives just the other text.
                    string hyphenString = ((mcsMessage.Length > 0) && (scusMessage.Length > 0)) ? " - " : string.Empty;

                    bool downloadWasSuccessful = OperationSuccessful(deviceUploadStatus.MCStatus, deviceUploadStatus.UploadStatus);
                    // A good parse on write-protected media gets its own message. Because MCStatus
                    // is not Success, OperationSuccessful is false and the error colours are used.
                    if ((deviceUploadStatus.UploadStatus == DeviceDataUploadStatus.Upload || deviceUploadStatus.UploadStatus == DeviceDataUploadStatus.UploadedButExistsForMoreRecentDate || deviceUploadStatus.UploadStatus == DeviceDataUploadStatus.Parsed)
                         && (deviceUploadStatus.MCStatus == MediaControllerStatus.MediaProtectedError))
                    {
                        _dataCardUtilsView.InfoText = Properties.Resources.Download_MediaProtectedError;
                    }

                    else
                    {
                        _dataCardUtilsView.InfoText = mcsMessage + hyphenString + scusMessage;
                    }

                    // The colours follow OperationSuccessful: success colours only when the copy
                    // succeeded and the upload status is Upload,
                    // UploadedButExistsForMoreRecentDate, Parsed or Parsing.
                    _dataCardUtilsView.InfoForeColor = downloadWasSuccessful ? Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.SuccessForeColor : Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    _dataCardUtilsView.InfoBackColor = downloadWasSuccessful ? Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.SuccessBackColor : Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;

                    if (downloadWasSuccessful)
                    {
                        bool updateTab = false;

                        // Erase runs first and overwrites MCStatus with its own result. That
                        // result then gates the reassign step below.
                        if (_dataCardUtilsView.EraseCardAfterDownloadChecked && (deviceUploadStatus.MCStatus != MediaControllerStatus.MediaProtectedError))
                        {
                            // Erase successful, setup the media again for the patient.
                            deviceUploadStatus.MCStatus = MediaControllerUtilities.Erase(_selectedInitializedMedia);
                            updateTab = true;
                        }

                        // Writing the view's patient GUID back happens after any erase, so when
                        // both boxes are checked the card is wiped and then tagged for the same
                        // patient.
                        if (_dataCardUtilsView.ReturnCardToSamePatientChecked && (deviceUploadStatus.MCStatus != MediaControllerStatus.MediaProtectedError))
                        {
                            // Assign,setup the media again for the patient.
                            deviceUploadStatus.MCStatus = MediaControllerUtilities.WritePatientGuid(_selectedInitializedMedia, _dataCardUtilsView.PatientGUID);
                        }

                        // UpdateReadersList rewrites InfoText through SetFormInfo, so the download
                        // message is saved before the call and put back after it.
                        if (updateTab)
                        {
                            // Save the message first - the update readers will reset it
                            var previousMessage = _dataCardUtilsView.InfoText;
                            UpdateReadersList();

                            // Restore the message
                            _dataCardUtilsView.InfoText = previousMessage;
                        }

                        _dataCardUtilsView.DownloadSuccessful = downloadWasSuccessful;
                    }

                    // The post-download action depends only on the upload status (Upload or
                    // Parsed), not on MCStatus or the erase/reassign results.
                    if (deviceUploadStatus.UploadStatus == DeviceDataUploadStatus.Upload || deviceUploadStatus.UploadStatus == DeviceDataUploadStatus.Parsed)
                    {
                        Settings settings = Settings.Factory();
                        PostDownloadAction postDownloadAction = PostDownloadAction.Nothing;
                        // The stored PostDownloadAction is used only when
                        // AlwaysPerformPostDownloadAction is on. Otherwise the action stays
                        // Nothing and the switch falls to default.
                        if (settings.Data.AlwaysPerformPostDownloadAction)
                        {
                            postDownloadAction = settings.Data.PostDownloadAction;
                        }

                        switch (postDownloadAction)
                        {
                            case PostDownloadAction.Print:
                                {
                                    PrintReport(deviceUploadStatus.PatientGuid, deviceUploadStatus.InteractionGuid);
                                }
                                break;

                            case PostDownloadAction.Save:
                                {
                                    SaveReport(deviceUploadStatus.PatientGuid, deviceUploadStatus.InteractionGuid);
                                }
                                break;

                            case PostDownloadAction.Preview:
                                {
                                    ShowReport(deviceUploadStatus.PatientGuid, deviceUploadStatus.InteractionGuid);
                                }
                                break;

                            default:
                                {
                                    // Nothing to do.
                                    ;
                                }
                                break;
                        }
                    }

                    // If rescued before the current data was written, and the Device was downloaded this will update
                    // the field correctly on screen.
                    _dataCardUtilsView.RefreshPatientDetail();                             
                }
            }
            catch 
            {
                // Any failure in the block above, including the rethrown worker error, ends up
                // here and shows the unknown-error text on the download line.
                _dataCardUtilsView.DownloadInfoText = Properties.Resources.Download_UnknownError;
                _dataCardUtilsView.DownloadInfoForeColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                _dataCardUtilsView.DownloadInfoBackColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
            }
            finally
            {
                // Runs for every path, including cancellation and exceptions. After it,
                // UpdateDownloadTab re-reads the card, because erase or reassign may have changed
                // it.
                _dataCardUtilsView.EnableView(true);
                _dataCardUtilsView.EnableExitButton(true);

                _dataCardUtilsView.CurrentCursor = tempCursor;
            }

            // Update the tab because the read card info could have changed.
            UpdateDownloadTab();
        }


        /// <summary>
        /// Copies the current patient's name and ID from the patient list into the shared info and
        /// the view. A GUID missing from the list shows the UnknownInfo text, and an empty GUID
        /// clears the fields. Failures are only logged.
        /// </summary>
        public void SetCurrentPatient()
        {
            try
            {
                PatientList pl;
                if (!_dataCardUtilsView.PatientGUID.Equals(Guid.Empty))
                {
                    pl = PatientList.Factory();
                    // The lookup is done by key. A patient GUID that is set but not in the list
                    // takes the UnknownInfo branch instead of throwing.
                    if (pl.Patients.ContainsKey(_dataCardUtilsView.PatientGUID))
                    {
                        _dataCardPatientInfo.CurrentPatientName = pl.Patients[_dataCardUtilsView.PatientGUID].Name;
                        _dataCardPatientInfo.CurrentPatientID = pl.Patients[_dataCardUtilsView.PatientGUID].PatientID;
                    }
                    else
                    {
                        _dataCardPatientInfo.CurrentPatientName = Properties.Resources.UnknownInfo;
                        _dataCardPatientInfo.CurrentPatientID = Properties.Resources.UnknownInfo;
                    }
                }
                else
                {
                    // The device serial is cleared only in this no-patient branch; the other
                    // branches leave the previous serial in place.
                    _dataCardPatientInfo.CurrentPatientName = string.Empty;
                    _dataCardPatientInfo.CurrentPatientDeviceSerial = string.Empty;
                    _dataCardPatientInfo.CurrentPatientID = string.Empty;
                }

                _dataCardUtilsView.PatientName = _dataCardPatientInfo.CurrentPatientName;
                _dataCardUtilsView.PatientID = _dataCardPatientInfo.CurrentPatientID;
            }
            catch(Exception ex) 
            {
                // The error is logged and swallowed, so the view keeps whatever name and ID it
                // showed before.
                Log.LogError("An unknown error occurred while retrieving current patient information.", ex, MethodBase.GetCurrentMethod().DeclaringType);
                // Not a big issue.
            }
        }

        /// <summary>
        /// Re-enumerates readers, rebuilds the two media lists, sets the header message and tab
        /// availability, then refreshes the selected tab. Most other public actions depend on the
        /// lists it builds, so it has to run before them.
        /// </summary>
        public void UpdateReadersList()
        {
            // Authenticate is called only when the thread principal is not yet an EncoreIdentity,
            // so repeated refreshes do not authenticate again.
            if (!(Thread.CurrentPrincipal.Identity is Encore.DataContainers.Security.EncoreIdentity))
            {
                Utilities.Authenticate();
            }

            // The "updating readers" text is shown before the slow enumeration so the view has
            // something to display while it waits.
            SetFormInfo(FormInfoText.UpdatingReaders);
            _dataCardUtilsView.InfoTextVisible = true;
            _dataCardUtilsView.EnableView(false);
            
            try
            {                
                // Determine if any Media readers are present
                MediaControllerStatus mcStatus = MediaControllerUtilities.WhatMediaReadersArePresent(ref _currentAvaliableMedia);

                // MediaRemoved
                if(mcStatus == MediaControllerStatus.MediaRemoved)
                {
                    // MediaRemoved returns before the lists are cleared, so both split lists keep
                    // the previous pass's contents.
                    SetFormInfo(FormInfoText.NoMediaFound);
                    _dataCardUtilsView.EnableExitButton(true);
                    return;
                }

                // Failure
                if (mcStatus == MediaControllerStatus.OtherFailure)
                {
                    // OtherFailure shows the DownloadMCS_Failure text through SetFormInfo and also
                    // returns before any list work.
                    SetFormInfo(FormInfoText.UnknownFailure);
                    _dataCardUtilsView.EnableExitButton(true);
                    return;
                }

                // Parse, Obtedex vs non Obtedex media
                if (mcStatus == MediaControllerStatus.Success)
                {
                    // check if at least 1 media reader is present, with or without Obtedex media
                    if (_currentAvaliableMedia.Count == 0)
                    {
                        // With no readers at all it returns here, without clearing the split lists
                        // and without re-enabling the exit button.
                        SetFormInfo(FormInfoText.NoMediaFound);
                        return;
                    }

                    // some media exists - separate Obtedex , and non-Obtedex readers
                    _obtedexMedia.Clear();
                    // Both lists are cleared on every successful pass so repeated refreshes do not
                    // accumulate duplicate descriptors.
                    _nonObtedexMedia.Clear();

                    _dataCardPatientInfo.MultipleRIPresent = false;

                    // Each medium is classified. An RI card on any transport goes to the first
                    // list, a present SecureDigital medium without an RI card goes to the second,
                    // and anything else (for example CompactFlash without an RI card) goes to
                    // neither.
                    foreach (MediaDescriptor mediaDesc in _currentAvaliableMedia)
                    {
                        if (mediaDesc.RICardPresent)
                            _obtedexMedia.Add(mediaDesc);

                        if (mediaDesc.TransportMedia == MCTransportTypes.SecureDigital && mediaDesc.MediaPresent && mediaDesc.RICardPresent == false)
                        {
                            _nonObtedexMedia.Add(mediaDesc);
                        }
                    }

                    // The three counts decide the tab state. Zero disables the single-card tabs,
                    // one enables them and reads the card, and more than one disables them and
                    // flags MultipleRIPresent.
                    if(_obtedexMedia.Count == 0)
                    {
                        SetFormInfo(FormInfoText.NoMediaFound);
                        _dataCardUtilsView.EnableSingleRICardTabs(false);
                    }
                    else if (_obtedexMedia.Count == 1)
                    {
                        _dataCardUtilsView.EnableSingleRICardTabs(true);

                        // Every " 0" is removed from the reader name: "Reader 0" becomes "Reader",
                        // but "Drive 01" also becomes "Drive1".
                        _dataCardUtilsView.InfoText = _obtedexMedia[0].Name.Replace(" 0", "");
                        _dataCardUtilsView.InfoForeColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.SuccessForeColor;
                        _dataCardUtilsView.InfoBackColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.SuccessBackColor;

                        // Reading patient info of the card for displaying.
                        ReadCardPatientInfo();                                                   
                    }
                    // Multiple readers present support is not yet implemented.
                    else
                    {
                        _dataCardPatientInfo.MultipleRIPresent = true;

                        _dataCardUtilsView.EnableSingleRICardTabs(false);

                        SetFormInfo(FormInfoText.MultipleRICards);                        
                        _dataCardUtilsView.InfoForeColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        _dataCardUtilsView.InfoBackColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                    }

                    // Runs for every count, so the selected tab is always repainted after the
                    // lists change.
                    UpdateTabs();
                }
            }
            catch (Exception ex) 
            {
                // Errors are only logged; the view stays in whatever state it had reached before
                // the failure.
                Log.LogError("An unknown error occurred while updating the readers.", ex, MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        /// <summary>
        /// Despite the comment inside, only the currently selected tab is refreshed. Each case
        /// calls that tab's Update method, and an unknown tab value is logged.
        /// </summary>
        public void UpdateTabs()
        {
            // Update the info for all the tabs.
            switch (_dataCardUtilsView.CurrentSelectedTab)
            {
                case DataCardUtilTabs.Download:
                    {
                        UpdateDownloadTab();
                    }
                    break;

                case DataCardUtilTabs.EraseCard:
                    {
                        UpdateEraseCardTab();
                    }
                    break;

                case DataCardUtilTabs.Initialize:
                    {
                        UpdateInitializeTab();
                    }
                    break;

                case DataCardUtilTabs.WritePrescription:
                    {
                        UpdateWritePrescriptionTab();
                    }
                    break;

                case DataCardUtilTabs.PreviewCard:
                    {
                        UpdatePreviewCardTab();
                    }
                    break;

                case DataCardUtilTabs.WriteMessages:
                    {
                        UpdateWriteMessagesTab();
                    }
                    break;

                case DataCardUtilTabs.AssignCard:
                    {
                        UpdateAssignTab();
                    }
                    break;

                default:
                    {
                        Log.LogError("Invalid Tab Encountered : " + _dataCardUtilsView.CurrentSelectedTab.ToString(), MethodBase.GetCurrentMethod().DeclaringType);
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the device prescription to the single card. It does nothing unless a patient is
        /// set and exactly one RICardPresent medium exists, and it checks the card's transport
        /// against the transports allowed for the prescription's device before sending.
        /// </summary>
        public void WritePrescription()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

            try
            {
                // Check if it is a valid Guid.
                if (!_dataCardUtilsView.PatientGUID.Equals(Guid.Empty) && _obtedexMedia != null && _obtedexMedia.Count == 1)
                {
                    // Grey out the page.
                    _dataCardUtilsView.EnableView(false);
                    _dataCardUtilsView.EnableExitButton(false);

                    // Get the DeviceRxData
                    DeviceRxData deviceRxData = PrescriptionsFacade.GetCurrentDevicePrescription(0);

                    // Check what extensions can be of help in medias
                    IList<MCTransportTypes> validTransportMediaList = PrescriptionsFacade.GetValidTransportMedia(deviceRxData.Device);

                    // NO valid media
                    if (validTransportMediaList.Count == 0)
                    {
                        // An empty list of valid transports means the prescription's device cannot
                        // take any medium, so it stops with an error and re-enables the view.
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.NoMediaAvaliableForPrescription;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        
                        _dataCardUtilsView.EnableView(true);
                        _dataCardUtilsView.EnableExitButton(true);
                        return;
                    }

                    // Check if the selected media is of valid type.
                    MediaDescriptor currentMedia = _obtedexMedia[0];
                    bool transportWasSuccessful = false;
                    // Membership test: the card is accepted if its transport appears anywhere in
                    // the allowed list.
                    foreach (MCTransportTypes transportType in validTransportMediaList)
                    {
                        if (transportType == currentMedia.TransportMedia)
                        {
                            transportWasSuccessful = true;
                            break;
                        }
                    }

                    if (!transportWasSuccessful)
                    {
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.NoSupportedMediaForDevice;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        _dataCardUtilsView.EnableView(true);
                        _dataCardUtilsView.EnableExitButton(true);
                        return;
                    }

                    // The view's checkbox is inverted into the "do not delete" flag that
                    // SendPrescriptionToMedia expects.
                    bool doNotDeletePrescription = !_dataCardUtilsView.DeletePrescriptionAfterDelivery;

                    // The next method uses the interaction guid to determine what file extension type to write
                    CurrentIdentifier.InteractionGuid = deviceRxData.InteractionGUID;
                    MediaControllerStatus mcStatus = PrescriptionsFacade.SendPrescriptionToMedia(deviceRxData, currentMedia, doNotDeletePrescription);

                    // The delivery result is shown for every status, success or failure, before
                    // the view is re-enabled.
                    DisplayPrescriptionDeliveryResult(mcStatus, currentMedia);

                    // Restore and view.
                    _dataCardUtilsView.EnableView(true);
                    _dataCardUtilsView.EnableExitButton(true);

                    // Send a event to update the patient in patient details so that the new prescription could be loaded.
                    Infrastructure.Utilities.DisplayPatientEventArgs displayPatientEventArg = new Infrastructure.Utilities.DisplayPatientEventArgs(_dataCardUtilsView.PatientGUID);
                    // The event is raised after any delivery attempt that did not throw, so
                    // patient details reload with whatever prescription now exists.
                    EventManager.RaiseDisplayPatientRequested(_dataCardUtilsView, displayPatientEventArg);
                }
            }
            catch (Exception exception)
            {
                // Any exception re-enables the view and exit button and shows the complete-failure
                // text, so the page never stays greyed out.
                _dataCardUtilsView.EnableView(true);
                _dataCardUtilsView.EnableExitButton(true);

                _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.Prescription_CompleteFailure;
                _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                Log.LogError("An unknown error occurred while writing the prescription the media.", exception, MethodBase.GetCurrentMethod().DeclaringType);
            }

            // The cursor is restored here rather than in a finally block. Both the early returns
            // and the catch path still reach this line.
            _dataCardUtilsView.CurrentCursor = tempCursor;
        }

        /// <summary>
        /// Writes the patient's messages to the single card. It has the same patient and one-card
        /// preconditions as WritePrescription, but accepts only SecureDigital media.
        /// </summary>
        public void WriteMessages()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

            try
            {
                // Check if it is a valid Guid.
                if (!_dataCardUtilsView.PatientGUID.Equals(Guid.Empty) && _obtedexMedia != null && _obtedexMedia.Count == 1)
                {
                    // Grey out the page.
                    _dataCardUtilsView.EnableView(false);
                    _dataCardUtilsView.EnableExitButton(false);

                    // Check if the selected media is "SecureDigital".
                    MediaDescriptor currentMedia = _obtedexMedia[0];

                    // Any transport other than SecureDigital stops here with the unsupported-media
                    // text.
                    if (currentMedia.TransportMedia != MCTransportTypes.SecureDigital)
                    {
                        _dataCardUtilsView.WriteMessagesInfo = Properties.Resources.NoSupportedMediaForMessages;
                        _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        _dataCardUtilsView.EnableView(true);
                        _dataCardUtilsView.EnableExitButton(true);
                        return;
                    }

                    // Inverted checkbox, with the same meaning as in WritePrescription.
                    bool doNotDeleteMessages = !_dataCardUtilsView.DeleteMessagesAfterDelivery;
                    PatientMessagesDataAccess proxy = new PatientMessagesDataAccess();

                    //Find out if we have a device that supports smart messaging 1.0
                    //If we have such a device, the messages saved will be of the new format : *.bin 
                    //Otherwise, we will save messages in the original : *.dat
                    var deviceFeatureInfo = proxy.GetDeviceFeatureInfo(_dataCardUtilsView.PatientGUID);
                    
                    // Get the PatientMessageSet from the database
                    PatientMessageSet patientMessageSet = proxy.GetPatientMessageIntercations(_dataCardUtilsView.PatientGUID);
                    // The device feature info is passed along with the message set so the media
                    // controller can decide how to write the messages for this patient's device.
                    MediaControllerStatus mcStatus = MediaControllerUtilities.SendMessagesToMedia(patientMessageSet, deviceFeatureInfo,  currentMedia, doNotDeleteMessages);

                    // If the Messages have been successfully written to the media.
                    if (mcStatus == MediaControllerStatus.Success)
                    {
                        // Update the delivery status to Delivered and end time.
                        patientMessageSet.MessageInteraction.DeliveryStatus = Encore.PatientDeviceMessage.Contract.MessageStatus.Delivered;
                        // The interaction is marked Delivered only on Success. The UtcNow stamp is
                        // the time later compared with a device's reset time during download.
                        patientMessageSet.MessageInteraction.DeliveryStateTime = DateTime.UtcNow;

                        // Save the modified patient message interactions.
                        proxy.SavePatientMessages(patientMessageSet, _dataCardUtilsView.PatientGUID, false);
                    }
                    
                    DisplayMessageDeliveryResult(mcStatus, currentMedia);

                    // Restore and view.
                    _dataCardUtilsView.EnableView(true);
                    _dataCardUtilsView.EnableExitButton(true);

                }
            }
            catch (Exception exception)
            {
                _dataCardUtilsView.EnableView(true);
                _dataCardUtilsView.EnableExitButton(true);

                // A failure while writing messages shows the Prescription_CompleteFailure resource
                // text in the messages panel.
                _dataCardUtilsView.WriteMessagesInfo = Properties.Resources.Prescription_CompleteFailure;
                _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                Log.LogError("An unknown error occured while writing the Messages the media.", exception, MethodBase.GetCurrentMethod().DeclaringType);
            }

            _dataCardUtilsView.CurrentCursor = tempCursor;
        }

        /// <summary>
        /// Maps a message-write status to the messages panel text and colours. OtherFailure,
        /// MediaProtectedError, MediaNotPresent and MediaRemoved each have their own text, and
        /// every other status except Success shares a generic error.
        /// </summary>
        private void DisplayMessageDeliveryResult(MediaControllerStatus messageSentStatus, MediaDescriptor whereToDeliver)
        {
            switch (messageSentStatus)
            {
                case MediaControllerStatus.OtherFailure:
                    {
                        _dataCardUtilsView.WriteMessagesInfo = Properties.Resources.Prescription_CompleteFailure;
                        _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                case MediaControllerStatus.MediaProtectedError:
                    {
                        _dataCardUtilsView.WriteMessagesInfo = Properties.Resources.MediaWriteProtectedErrorForMessages;
                        _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                case MediaControllerStatus.MediaNotPresent:
                    {
                        _dataCardUtilsView.WriteMessagesInfo = Properties.Resources.InsertAObtedexMedia;
                        _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                case MediaControllerStatus.MediaRemoved:
                    {
                        _dataCardUtilsView.WriteMessagesInfo = Properties.Resources.MediaRemoved;
                        _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                case MediaControllerStatus.Success:
                    {
                        // Refresh - so that the image is uptodate.
                        MediaController mediaController = MediaController.Factory();
                        List<Setting> settings;
                        // On success, the card's settings are read again through the controller so
                        // it holds the card's current state.
                        mediaController.ReadSettings(whereToDeliver.MediaID, out settings);

                        // DoEvents handles pending window messages before the success text is set,
                        // letting the form repaint.
                        Application.DoEvents();

                        _dataCardUtilsView.WriteMessagesInfo = Properties.Resources.MessagesDeliveredToMedia;
                        _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.SuccessBackColor;
                        _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.SuccessForeColor;
                    }
                    break;

                default:
                    {
                        _dataCardUtilsView.WriteMessagesInfo = Properties.Resources.ErrorDeliveringMessagesToMedia;
                        _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;
            }
        }

        /// <summary>
        /// Makes the view's patient current and writes that patient's GUID onto the single card.
        /// Write-protected and other failures show a warning dialog, and success shows text in the
        /// assign panel.
        /// </summary>
        public void AssignCard()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;

            try
            {
                // Check if the view is ready and also if the parameters are valid.
                if (_obtedexMedia != null && _obtedexMedia.Count == 1)
                {
                    _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;
                    _dataCardUtilsView.EnableView(false);

                    // Set as the current patient
                    PatientList patientList = PatientList.Factory();
                    // The patient becomes current in the shared patient list before the card
                    // write, so this happens even if the write then fails.
                    patientList.SetCurrentPatient(_dataCardUtilsView.PatientGUID);

                    // WriteGuidAndDeviceSN
                    MediaControllerStatus mcStatus = MediaControllerUtilities.WritePatientGuid(_obtedexMedia[0], _dataCardUtilsView.PatientGUID);

                    // Check if media cannot be written
                    if (mcStatus == MediaControllerStatus.MediaProtectedError)
                    {
                        // Write-protected media get their own warning header and text; the card is
                        // unchanged.
                        _dataCardUtilsView.CurrentCursor = tempCursor;
                        _dataCardUtilsView.ShowWarningMessage(Properties.Resources.DataCardUtils_MediaWriteProtectedHeader, Properties.Resources.DataCardUtils_UnableToUpdatePatientInfoOnMedia);
                    }
                    // Check if any other error other thna success has occurred
                    else if (mcStatus != MediaControllerStatus.Success && mcStatus != MediaControllerStatus.MediaProtectedError)
                    {
                        // Any other non-success status shows the generic unknown-error warning.
                        _dataCardUtilsView.CurrentCursor = tempCursor;
                        _dataCardUtilsView.ShowWarningMessage(Properties.Resources.DataCardUtils_UnknownErrorHeader, Properties.Resources.DataCardUtils_UnknownErrorUpdatingCard);
                    }
                    // Successful
                    else
                    {
                        _dataCardUtilsView.CurrentCursor = tempCursor;
                        _dataCardUtilsView.AssignPatientInfoText = Properties.Resources.DataCardUtils_AssignCardSuccessful;
                        _dataCardUtilsView.AssignPatientInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.SuccessForeColor;
                        _dataCardUtilsView.AssignPatientInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.SuccessBackColor;                        
                    }

                    // Reached on every non-throwing path, so the cursor and view are restored
                    // whatever the status.
                    _dataCardUtilsView.CurrentCursor = tempCursor;
                    _dataCardUtilsView.EnableView(true);
                }
            }
            catch (Exception unknownException)
            {
                // Exceptions are logged and the view re-enabled, with no message shown to the
                // user.
                _dataCardUtilsView.CurrentCursor = tempCursor;
                _dataCardUtilsView.EnableView(true);
                Log.LogError("An unknown error occurred while setting up the media for the patient.", unknownException, MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        /// <summary>
        /// Reads the patient identification stored on the single card, fills the card fields of the
        /// shared info, and starts a background worker with that data. Everything after the read
        /// runs in the worker's two handlers.
        /// </summary>
        public void DownloadFromMedia()
        {
            try
            {
                // Check if the view is ready and also if the parameters are valid.
                if (_obtedexMedia != null && _obtedexMedia.Count == 1)
                {
                    // Grey out the page.
                    _dataCardUtilsView.EnableView(false);
                    _dataCardUtilsView.EnableExitButton(false);

                    // Set Initial message.
                    _dataCardUtilsView.DownloadInfoText = Properties.Resources.Download_Wait;
                    _dataCardUtilsView.DownloadInfoBackColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.TransparentColor;
                    _dataCardUtilsView.DownloadInfoForeColor = Obtedex.EncoreBasic.Infrastructure.Utilities.EncoreBasicColor.InfoText;

                    // Launch a background thread to start parsing and move it to the database.
                    BackgroundWorker parsingWorker = new BackgroundWorker();
                    // A new worker is created and wired on each call, and the handlers are
                    // attached before RunWorkerAsync so none of its events are missed.
                    parsingWorker.DoWork += new DoWorkEventHandler(parsingWorker_DoWork);
                    parsingWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(parsingWorker_RunWorkerCompleted);

                    // Save the currently initialized media.
                    _selectedInitializedMedia = _obtedexMedia[0];

                    //
                    // Get PatientGuid and PatientId and PatientDeviceSN from the media if they exist at this moment in time.                  
                    //

                    // Read settings off the card.
                    List<Setting> settings = null;
                    // Settings are read from the card now so the worker gets the GUID the card
                    // holds at the moment of download.
                    MediaControllerUtilities.ReadSettings(_selectedInitializedMedia, ref settings);

                    // Get the byte array values
                    byte[] byteGuidValue = null;
                    // If several PatientInformation settings exist, the last one wins. With none,
                    // byteGuidValue stays null.
                    if (settings != null && settings.Count > 0)
                    {
                        foreach (var setting in settings)
                        {
                            if (setting.Type == MediaControllerSettingType.PatientInformation)
                            {
                                byteGuidValue = setting.Value;
                            }
                        }
                    }

                    // Convert to readable values.
                    Encoding encoding = Encoding.ASCII;
                    string guidString = string.Empty;
                    bool foundGuid = true;
                    if (byteGuidValue != null)
                        guidString = encoding.GetString(byteGuidValue, 0, 36); // ASCII char in Bytes: 36 digit's ID

                    Guid cardPatientGuid = Guid.Empty;
                    try
                    {
                        // The Guid constructor throws FormatException for an empty or malformed
                        // string, and that switches to the name fallback below.
                        cardPatientGuid = new Guid(guidString);
                    }
                    catch
                    {
                        foundGuid = false;
                    }

                    string nameString = string.Empty;
                    // "0" marks "no matched patient" and is turned into an empty CardPatientID
                    // further down.
                    string idString = "0";
                    PatientList patientsList = PatientList.Factory();
                    if (foundGuid)
                    {
                        // A parsed GUID known locally gives the patient's name and the GUID text
                        // as the ID. An unknown GUID shows UnknownInfo and keeps the ID empty.
                        if (patientsList.Patients.ContainsKey(cardPatientGuid))
                        {
                            nameString = patientsList.Patients[cardPatientGuid].Name;
                            idString = cardPatientGuid.ToString();
                        }
                        else
                        {
                            nameString = Properties.Resources.UnknownInfo;
                        }
                    }
                    else
                    {
                        // Otherwise old-fashion way using first and last names in fields.

                        string lastNameString = byteGuidValue == null ? string.Empty : encoding.GetString(byteGuidValue, 0, 25);
                        // Fallback layout: bytes 0–24 hold one name and bytes 25–49 the other,
                        // with trailing NUL padding trimmed below. It needs at least 50 bytes.
                        string firstNameString = byteGuidValue == null ? string.Empty : encoding.GetString(byteGuidValue, 25, 25);

                        // Both name fields are trimmed of trailing NULs, then put into the
                        // PatientFullName template by GetFullName.
                        nameString = GetFullName(lastNameString.TrimEnd(new char[] { '\0' }), firstNameString.TrimEnd(new char[] { '\0' }));
                    }

                    // Get DSN.
                    string deviceSerialNumString = _selectedInitializedMedia.DeviceSN;
                    // Stays empty, so CurrentPatientDeviceSerial is cleared for this download.
                    string currentPatientDeviceSerialNumberString = string.Empty;

                    // Update the patient info in the view.
                    _dataCardPatientInfo.CardPatientName = nameString;
                    // Converts the "0" marker back to an empty ID for display.
                    _dataCardPatientInfo.CardPatientID = (idString == "0") ? string.Empty : idString;
                    _dataCardPatientInfo.CardPatientDeviceSerial = deviceSerialNumString;

                    // Determine if the card content belongs to the selected patient.
                    _dataCardPatientInfo.CurrentPatientName = patientsList.Patients.ContainsKey(_dataCardUtilsView.PatientGUID) ? patientsList.Patients[_dataCardUtilsView.PatientGUID].Name : string.Empty;
                    _dataCardPatientInfo.CurrentPatientDeviceSerial = currentPatientDeviceSerialNumberString;

                    // The card's GUID (Guid.Empty if none was parsed) goes into the worker
                    // argument. DoWork uses it only for the CurrentPatient action.
                    ParsingExecuteWorkEventArgs param = new ParsingExecuteWorkEventArgs(cardPatientGuid, _obtedexMedia[0], _dataCardPatientInfo);
                    // RunWorkerAsync returns at once. The view stays disabled until the completion
                    // handler's finally block re-enables it.
                    parsingWorker.RunWorkerAsync(param);
                }
            }
            catch (Exception)
            {
                // Failures before the worker starts clear the processing flag and show the
                // unknown-error text on the shared info line. The view is not re-enabled here.
                _dataCardUtilsView.MediaControllerProcessing = false;

                _dataCardUtilsView.InfoText = Properties.Resources.Download_UnknownError;
                _dataCardUtilsView.InfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                _dataCardUtilsView.InfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
            }
        }

        /// <summary>
        /// Erases the single card. It warns on write protection, shows an error dialog on any other
        /// failure, and on success re-lists the readers and refreshes the erase tab before showing
        /// success text.
        /// </summary>
        public void EraseMedia()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;

            try
            {
                // Check if the view is ready and also if the parameters are valid.
                if (_obtedexMedia != null && _obtedexMedia.Count == 1)
                {
                    _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;
                    _dataCardUtilsView.EnableView(false);

                    // Erase the media.
                    MediaControllerStatus mcStatus = MediaControllerUtilities.Erase(_obtedexMedia[0]);

                    // Check if media cannot be written
                    if (mcStatus == MediaControllerStatus.MediaProtectedError)
                    {
                        // Write-protected media get a warning, not an error dialog, and the card
                        // is left untouched.
                        _dataCardUtilsView.CurrentCursor = tempCursor;
                        _dataCardUtilsView.ShowWarningMessage(Properties.Resources.DataCardUtils_MediaWriteProtectedHeader, Properties.Resources.DataCardUtils_UnableToEraseWriteProteced);
                    }

                    else if (mcStatus != MediaControllerStatus.Success && mcStatus != MediaControllerStatus.MediaProtectedError)
                    {
                        _dataCardUtilsView.CurrentCursor = tempCursor;
                        _dataCardUtilsView.ShowErrorMessage(Properties.Resources.DataCardUtils_UnknownErrorHeader, Properties.Resources.DataCardUtils_EraseUnknownErrorMessage);
                    }
                    else
                    {
                        // Timing problems - no internal check is done for IsMediaEmpty.
                        UpdateReadersList();
                        // The erase tab is refreshed after the reader list is rebuilt, and the
                        // success text is set after both, so neither refresh overwrites it.
                        UpdateEraseCardTab();
                        _dataCardUtilsView.EraseMediaInfoText = Properties.Resources.DataCardUtils_EraseSuccessful;
                        _dataCardUtilsView.EraseMediaInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.SuccessForeColor;
                        _dataCardUtilsView.EraseMediaInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.SuccessBackColor;
                    }
                    
                    // The view and cursor are restored on every non-throwing path. On an exception
                    // the catch re-enables the view but leaves the cursor as it was.
                    _dataCardUtilsView.EnableView(true);
                    _dataCardUtilsView.CurrentCursor = tempCursor;
                }
            }
            catch (Exception unknownException)
            {
                _dataCardUtilsView.EnableView(true);
                Log.LogError("An unknown error occurred while erasing the media for the patient.", unknownException, MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        /// <summary>
        /// Maps a FormInfoText value to text and colours. UpdatingReaders, NoMediaFound,
        /// MultipleRICards and UnknownFailure write the shared info line, and the three initialize
        /// values write the Initialize panel.
        /// </summary>
        private void SetFormInfo(FormInfoText message)
        {
            switch (message)
            {
                case FormInfoText.UpdatingReaders:
                    {
                        _dataCardUtilsView.InfoText = Properties.Resources.UpdatingReaders;
                        _dataCardUtilsView.InfoForeColor = Infrastructure.Utilities.EncoreBasicColor.InfoText;
                        _dataCardUtilsView.InfoBackColor = Infrastructure.Utilities.EncoreBasicColor.TransparentColor;
                    }
                    break;

                case FormInfoText.NoMediaFound:
                    {
                        _dataCardUtilsView.InfoText = Properties.Resources.DataCardUtils_NoMediaDetected;
                        _dataCardUtilsView.InfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        _dataCardUtilsView.InfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                    }
                    break;

                case FormInfoText.MultipleRICards:
                    {
                        _dataCardUtilsView.InfoText = Properties.Resources.DataCardUtils_MulRICards;
                        _dataCardUtilsView.InfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        _dataCardUtilsView.InfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                    }
                    break;

                case FormInfoText.NoNonObtedexMediaPresent:
                    {
                        _dataCardUtilsView.InitializeInfoText = Properties.Resources.InitializeMedia_NoNonObtedexMediaFound;
                        _dataCardUtilsView.InitializeInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        _dataCardUtilsView.InitializeInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                    }
                    break;

                case FormInfoText.InitializeMediaHeader:
                    {
                        _dataCardUtilsView.InitializeInfoText = Properties.Resources.InitializeMedia_PageHeader;
                        _dataCardUtilsView.InitializeInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.InfoText;
                        _dataCardUtilsView.InitializeInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.TransparentColor;
                    }
                    break;

                case FormInfoText.MediaAlreadyInitialized:
                    {
                        _dataCardUtilsView.InitializeInfoText = Properties.Resources.InitializeMedia_MediaAlreadyInitialized;
                        _dataCardUtilsView.InitializeInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        _dataCardUtilsView.InitializeInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                    }
                    break;

                case FormInfoText.UnknownFailure:
                    {
                        // The unknown reader failure reuses the DownloadMCS_Failure resource text.
                        _dataCardUtilsView.InfoText = Properties.Resources.DownloadMCS_Failure;
                        _dataCardUtilsView.InfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                        _dataCardUtilsView.InfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                    }
                    break;

                default:
                    {
                        // No messages - do nothing.
                        ;
                    }
                    break;
            }
        }

        /// <summary>
        /// Initializes the uninitialized SecureDigital medium chosen in the view. It checks for
        /// existing files and asks before writing over them, writes with the OxyUnit class, and on
        /// success records the MediaID and moves the view to the finish step. Every failure shows a
        /// dialog and rebuilds the Initialize tab.
        /// </summary>
        public void InitializeMedia()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;
            try
            {
                // Both markers are reset first, so a failed or declined run never leaves an
                // earlier medium's ID for IsMediaStillPresent or the undo.
                _lastInitializedMedia = -1;
                _lastInitializedMediaClass = DeviceMediaClass.Default;

                _dataCardUtilsView.EnableInitializeButton(false);
                _dataCardUtilsView.EnableExitButton(false);

                bool continueWithInitialization = true;
                bool isMediaEmpty = false;

                MediaDescriptor selectedMedia = null;
                try
                {
                    // Find returns null when no listed medium has the selected ID. The catch also
                    // maps any exception from the lookup to null.
                    selectedMedia = _nonObtedexMedia.Find(x => x.MediaID == _dataCardUtilsView.SelectedMediaID);
                }
                catch 
                {
                    selectedMedia = null;
                }

                // Check if the view is ready and also if the parameters are valid.
                _selectedInitializedMedia = selectedMedia;
                // With no match (including an empty list), it only re-enables exit and rebuilds
                // the tab. _selectedInitializedMedia has already been set to null.
                if (selectedMedia != null)
                {
                    // Check if the non Obtedex media actually has files in it already.
                    MediaControllerStatus mcStatus = MediaControllerUtilities.IsMediaEmpty(selectedMedia, ref isMediaEmpty);

                    // A failed emptiness check is thrown so the catch at the bottom shows the
                    // generic initialize error and logs it.
                    if (mcStatus != MediaControllerStatus.Success)
                    {
                        throw new Exception("Unable to execute IsMediaEmpty on media controller - an unknown error occurred");
                    }

                    // A non-empty medium triggers a Yes/No warning, with the cursor restored first
                    // so the dialog shows a normal pointer. An empty medium goes straight on.
                    if (!isMediaEmpty)
                    {
                        // ask if the user wants to continue since the media contains files.
                        this._dataCardUtilsView.CurrentCursor = tempCursor;
                        // The warning joins three resource texts, each separated by a blank line.
                        string warning = Properties.Resources.InitializeMedia_MediaContainsFilesM1 +
                                         Environment.NewLine +
                                         Environment.NewLine +
                                         Properties.Resources.InitializeMedia_MediaContainsFilesM2 +
                                         Environment.NewLine +
                                         Environment.NewLine +
                                         Properties.Resources.InitializeMedia_MediaContainsFilesM3;

                        string title = Properties.Resources.InitializeMedia_MediaContainsFilesHeader;

                        continueWithInitialization = _dataCardUtilsView.ShowWarningYesNo(title, warning);
                    }
                    else
                    {
                        continueWithInitialization = true;
                    }

                    if (continueWithInitialization)
                    {
                        this._dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

                        // Initialize media.
                        _lastInitializedMediaClass = DeviceMediaClass.OxyUnit;
                        // The class is stored before the call so the undo path uses the same
                        // value, even if this call fails partway.
                        mcStatus = MediaControllerUtilities.InitializeMedia(selectedMedia, _lastInitializedMediaClass);
                        if (mcStatus == MediaControllerStatus.Success)
                        {
                            _dataCardUtilsView.CurrentCursor = tempCursor;
                            // The ID is recorded only on Success. FinishInitialization's presence
                            // polling looks for it.
                            _lastInitializedMedia = selectedMedia.MediaID;
                            _dataCardUtilsView.SetFinishTab();
                        }
                        else if (mcStatus == MediaControllerStatus.MediaProtectedError)
                        {
                            _dataCardUtilsView.CurrentCursor = tempCursor;
                            _dataCardUtilsView.ShowErrorMessage(Properties.Resources.InitializeMedia_ErrorHeader, Properties.Resources.InitializeMedia_MediaWriteProtected);
                            _dataCardUtilsView.EnableExitButton(true);
                            // After write protection, removal or another failure, the Initialize
                            // tab is rebuilt from the current lists so the user can try again.
                            UpdateInitializeTab();
                        }
                        else if (mcStatus == MediaControllerStatus.MediaRemoved)
                        {
                            _dataCardUtilsView.CurrentCursor = tempCursor;
                            _dataCardUtilsView.ShowErrorMessage(Properties.Resources.InitializeMedia_ErrorHeader, Properties.Resources.InitializeMedia_MediaRemoved);
                            _dataCardUtilsView.EnableExitButton(true);
                            UpdateInitializeTab();
                        }
                        else
                        {
                            _dataCardUtilsView.CurrentCursor = tempCursor;
                            _dataCardUtilsView.ShowErrorMessage(Properties.Resources.InitializeMedia_ErrorHeader, Properties.Resources.InitializeMedia_UnknownError);
                            _dataCardUtilsView.EnableExitButton(true);
                            UpdateInitializeTab();
                        }
                    }
                    else
                    {
                        // The user declined to overwrite existing files, so nothing is written.
                        _dataCardUtilsView.EnableExitButton(true);
                        UpdateInitializeTab();
                    }
                }
                else
                {
                    _dataCardUtilsView.CurrentCursor = tempCursor;
                    _dataCardUtilsView.EnableExitButton(true);
                    UpdateInitializeTab();
                }
            }
            catch (Exception exception)
            {
                _dataCardUtilsView.CurrentCursor = tempCursor;
                _dataCardUtilsView.ShowErrorMessage(Properties.Resources.InitializeMedia_ErrorHeader, Properties.Resources.InitializeMedia_UnknownError);
                _dataCardUtilsView.EnableExitButton(true);
                UpdateInitializeTab();

                // Exceptions, including the IsMediaEmpty failure thrown above, show the generic
                // error dialog and are logged.
                Log.LogError("Error encountered during the initialization process", exception, MethodBase.GetCurrentMethod().DeclaringType);
            }                     
        }
        

        /// <summary>
        /// Waits for the just-initialized card to be removed. While IsMediaStillPresent reports it,
        /// the retry dialog is shown, and once it is gone a success message is shown. A
        /// NotSuccessful answer undoes the initialization; any other answer leaves the loop without
        /// further action.
        /// </summary>
        public void FinishInitialization()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.EnableFinishButton(false);
            try
            {
                // WARNING!!! this is part of the LOGIC - DO NOT use hard coded strings or modify the delegate contract.
                InitializationRetryDialogResult result = InitializationRetryDialogResult.Retry;
                // The loop repeats only while the dialog answers Retry, and it breaks as soon as
                // the card is no longer detected.
                while (result == InitializationRetryDialogResult.Retry)
                {
                    _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;
                    // IsMediaStillPresent also replaces the available-media list and throws on any
                    // reader failure, which ends the loop in the catch below.
                    if (IsMediaStillPresent())
                    {
                        _dataCardUtilsView.CurrentCursor = tempCursor;
                        // The dialog result decides the next pass: Retry polls again,
                        // NotSuccessful falls to the undo below, and anything else exits.
                        result = _dataCardUtilsView.ShowRetryDialog();
                    }
                    else
                    {
                        _dataCardUtilsView.CurrentCursor = tempCursor;
                        _dataCardUtilsView.ShowInformationMessage(Properties.Resources.InitializeMedia_SuccessHeader,
                                                                  Properties.Resources.InitializeMedia_Success);
                        _dataCardUtilsView.RefreshView();
                        break;
                    }
                }

                if (result == InitializationRetryDialogResult.NotSuccessful)
                {
                    _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

                    if (_selectedInitializedMedia != null)
                    {
                        // The undo uses the stored medium and class from InitializeMedia. Each
                        // outcome shows its own dialog and then refreshes the view.
                        MediaControllerStatus mcStatus = MediaControllerUtilities.UninitializeMedia(_selectedInitializedMedia, _lastInitializedMediaClass);
                        if (mcStatus == MediaControllerStatus.Success)
                        {
                            _dataCardUtilsView.CurrentCursor = tempCursor;
                            _dataCardUtilsView.ShowInformationMessage(Properties.Resources.UndoInitializationSuccessful_Header,
                                                                      Properties.Resources.UndoInitializationSuccessful_Message);
                            _dataCardUtilsView.RefreshView();
                        }
                        else if (mcStatus == MediaControllerStatus.MediaRemoved)
                        {
                            _dataCardUtilsView.CurrentCursor = tempCursor;
                            _dataCardUtilsView.ShowErrorMessage(Properties.Resources.UndoInitializationFailed_Header,
                                                                                  Properties.Resources.UndoInitializationFailed_Message);
                            _dataCardUtilsView.RefreshView();
                        }
                        else if (mcStatus == MediaControllerStatus.MediaProtectedError)
                        {
                            _dataCardUtilsView.CurrentCursor = tempCursor;
                            _dataCardUtilsView.ShowErrorMessage(Properties.Resources.UndoInitializationFailed_Header,
                                                                                  Properties.Resources.UndoInitializationWritePreotected);
                            _dataCardUtilsView.RefreshView();
                        }
                        else
                        {
                            _dataCardUtilsView.CurrentCursor = tempCursor;
                            _dataCardUtilsView.ShowErrorMessage(Properties.Resources.UndoInitializationFailed_Header,
                                                                                  Properties.Resources.UndoInitializationUnknownError);
                            _dataCardUtilsView.RefreshView();
                        }
                    }
                    else
                    {
                        // With no stored medium there is nothing to undo, so the undo-failed
                        // message is shown.
                        _dataCardUtilsView.CurrentCursor = tempCursor;
                        _dataCardUtilsView.ShowErrorMessage(Properties.Resources.UndoInitializationFailed_Header,
                                                            Properties.Resources.UndoInitializationFailed_Message);
                        _dataCardUtilsView.RefreshView();
                    }
                }                                        
            }
            catch (Exception exception)
            {
                // Any exception, including reader failures from the presence check, shows the
                // generic error and refreshes the view.
                _dataCardUtilsView.CurrentCursor = tempCursor;
                _dataCardUtilsView.ShowErrorMessage(Properties.Resources.InitializeMedia_ErrorHeader, Properties.Resources.InitializeMedia_UnknownError);
                
                // fall-back
                _dataCardUtilsView.RefreshView();
                
                Log.LogError("Error encountered during the FinishInitialization process", exception, MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        #endregion Public

        #region Private

        /// <summary>
        /// Maps a prescription-write status to the prescription panel text and colours. A group of
        /// format, space, busy and mid-function failures share one delivery-error text, and
        /// unlisted statuses fall to the same text in the default case.
        /// </summary>
        private void DisplayPrescriptionDeliveryResult(MediaControllerStatus prescriptionSentStatus, MediaDescriptor whereToDeliver)
        {
            switch (prescriptionSentStatus)
            {
                case MediaControllerStatus.OtherFailure:
                    {
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.Prescription_GenericFailure;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                // These eight statuses are grouped and all show the same delivery-error text.
                case MediaControllerStatus.InvalidFormat:
                case MediaControllerStatus.ChangeMediaErrors:
                case MediaControllerStatus.BusyVolatile:
                case MediaControllerStatus.NotEnoughSpace:
                case MediaControllerStatus.InvalidParameter:
                case MediaControllerStatus.MidFunctionFailure:
                case MediaControllerStatus.MidFunctionFailure2:
                case MediaControllerStatus.CorruptData:
                    {
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.Prescription_ErrorDeliveringToMedia;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                case MediaControllerStatus.MediaProtectedError:
                    {
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.MediaWriteProtectedError;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                case MediaControllerStatus.MediaNotPresent:
                    {
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.InsertAObtedexMedia;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                case MediaControllerStatus.MediaRemoved:
                    {
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.MediaRemoved;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;

                case MediaControllerStatus.Success:
                    {
                        // Refresh - so that the image is uptodate.
                        MediaController mediaController = MediaController.Factory();
                        List<Setting> settings;
                        // On success the card's settings are read again through the controller
                        // before the success text is shown, as in the messages path.
                        mediaController.ReadSettings(whereToDeliver.MediaID, out settings);

                        Application.DoEvents();
                        
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.Prescription_DeliveredToMedia;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.SuccessBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.SuccessForeColor;


                    }
                    break;

                default:
                    {
                        _dataCardUtilsView.WritePrescriptionInfo = Properties.Resources.Prescription_ErrorDeliveringToMedia;
                        _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.ErrorBackColor;
                        _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.ErrorForeColor;
                    }
                    break;
            }
        }

        /// <summary>
        /// Re-reads the reader list and reports true only if the medium recorded by InitializeMedia
        /// is still listed with both MediaPresent and RICardPresent set. With the ID left at -1,
        /// nothing normally matches and the result is false. A non-success status throws to the
        /// caller.
        /// </summary>
        private bool IsMediaStillPresent()
        {
            bool retVal = false;

            try
            {
                // Determine if any Media readers are present
                MediaControllerStatus mcStatus = MediaControllerUtilities.WhatMediaReadersArePresent(ref _currentAvaliableMedia);

                // OK
                if (mcStatus == MediaControllerStatus.Success)
                {
                    // Find returns null when the recorded medium is no longer listed, for example
                    // after the card was pulled, which gives false.
                    MediaDescriptor lastInitializedMD = _currentAvaliableMedia.Find(x => x.MediaID == _lastInitializedMedia);
                    if (lastInitializedMD != null && lastInitializedMD.MediaPresent && lastInitializedMD.RICardPresent)
                    {
                        retVal = true;
                    }
                }
                else // failure
                {
                    throw new Exception("An unknown error occurred while retrieving readers.");
                }
            }
            catch
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Success needs both checks. For example, Success with Parsing gives true, Success with
        /// NotUploaded gives false, and MediaProtectedError with Upload gives false.
        /// </summary>
        private bool OperationSuccessful(MediaControllerStatus mcs, DeviceDataUploadStatus scus)
        {
            bool retVal = true;

            if (mcs != MediaControllerStatus.Success)
            {
                retVal = false;
            }

            if (scus != DeviceDataUploadStatus.Upload && scus != DeviceDataUploadStatus.UploadedButExistsForMoreRecentDate && scus != DeviceDataUploadStatus.Parsed && scus != DeviceDataUploadStatus.Parsing)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Re-reads the card into the shared info, sets NoMediaPresent and DeleteAfterDownload, and
        /// pushes the result to the download panel. With no card, ReadCardPatientInfo leaves the
        /// earlier card fields as they were.
        /// </summary>
        private void UpdateDownloadTab()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

            // Show the messages.
            _dataCardUtilsView.InfoTextVisible = true;

            // Update the read card information.
            ReadCardPatientInfo();

            // No media.
            _dataCardPatientInfo.NoMediaPresent = (_obtedexMedia.Count == 0);

            // Auto-Eject.
            _dataCardPatientInfo.DeleteAfterDownload = false;
            if (!_dataCardPatientInfo.NoMediaPresent)
            {
                // DeleteAfterDownload is true only when the single card's transport is
                // CompactFlash; otherwise it stays false.
                _dataCardPatientInfo.DeleteAfterDownload = (_obtedexMedia[0].TransportMedia == MCTransportTypes.CompactFlash);
            }

            // Update the view.
            _dataCardUtilsView.UpdateDownloadInformation(_dataCardPatientInfo);
            
            _dataCardUtilsView.CurrentCursor = tempCursor;
        }

        /// <summary>
        /// Same read-and-push sequence as the download tab, sent to the preview panel, without the
        /// auto-delete flag.
        /// </summary>
        private void UpdatePreviewCardTab()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

            // Show the messages.
            _dataCardUtilsView.InfoTextVisible = true;

            // Update the read card information.
            ReadCardPatientInfo();

            // No media.
            _dataCardPatientInfo.NoMediaPresent = (_obtedexMedia.Count == 0);
           
            // Update the view.
            _dataCardUtilsView.UpdatePreviewInformation(_dataCardPatientInfo);
            _dataCardUtilsView.CurrentCursor = tempCursor;
        }

        /// <summary>
        /// Same read-and-push sequence, sent to the erase panel. EraseMedia calls it after a
        /// successful erase.
        /// </summary>
        private void UpdateEraseCardTab()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

            // Show the messages.
            _dataCardUtilsView.InfoTextVisible = true;

            // Update the read card information.
            ReadCardPatientInfo();

            // No media.
            _dataCardPatientInfo.NoMediaPresent = (_obtedexMedia.Count == 0);

            // Update the view.
            _dataCardUtilsView.UpdateEraseInformation(_dataCardPatientInfo);
            _dataCardUtilsView.CurrentCursor = tempCursor;
        }

        /// <summary>
        /// Rebuilds the list of media that can be initialized. It shows an error when there are no
        /// media at all, an "already initialized" error when only RI cards exist, and otherwise the
        /// header plus one reader entry per uninitialized medium.
        /// </summary>
        private void UpdateInitializeTab()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

            // The shared info line is hidden because this tab reports through its own
            // InitializeInfo fields.
            _dataCardUtilsView.InfoTextVisible = false;

            if (_nonObtedexMedia.Count == 0 && _obtedexMedia.Count == 0)
            {
                SetFormInfo(FormInfoText.NoNonObtedexMediaPresent);
                _dataCardUtilsView.ClearUninitializedReaderList();
                _dataCardUtilsView.EnableInitializeButton(false);
            }
            else if (_nonObtedexMedia.Count == 0 && _obtedexMedia.Count != 0)
            {
                SetFormInfo(FormInfoText.MediaAlreadyInitialized);
                _dataCardUtilsView.ClearUninitializedReaderList();
                _dataCardUtilsView.EnableInitializeButton(false);
            }
            else
            {
                SetFormInfo(FormInfoText.InitializeMediaHeader);
                _dataCardUtilsView.ClearUninitializedReaderList();
                foreach (var nonObtedexMedia in _nonObtedexMedia)
                {
                    // Each reader entry uses the medium's ID as the key and its name plus a fixed
                    // resource suffix as the label.
                    _dataCardUtilsView.AddReader(nonObtedexMedia.MediaID, nonObtedexMedia.Name + Properties.Resources.InitializeMedia_NonObtedexMedia);
                }
            }

            _dataCardUtilsView.CurrentCursor = tempCursor;
        }

        /// <summary>
        /// Same read-and-push sequence for the assign panel, plus a warning flag that is set only
        /// when the single card is CompactFlash.
        /// </summary>
        private void UpdateAssignTab()
        {
            Cursor tempCursor = _dataCardUtilsView.CurrentCursor;
            _dataCardUtilsView.CurrentCursor = Cursors.WaitCursor;

            // Show the messages.
            _dataCardUtilsView.InfoTextVisible = true;

            // Update the read card information.
            ReadCardPatientInfo();

            // No media.
            _dataCardPatientInfo.NoMediaPresent = (_obtedexMedia.Count == 0);     

            // Display warning.
            _dataCardPatientInfo.DisplayWarning = false;
            if (_obtedexMedia.Count == 1)
            {
                _dataCardPatientInfo.DisplayWarning = _obtedexMedia[0].TransportMedia == MCTransportTypes.CompactFlash;
            }

            _dataCardUtilsView.UpdateAssignCardInformation(_dataCardPatientInfo);
            _dataCardUtilsView.CurrentCursor = tempCursor;
        }

        private void UpdateWritePrescriptionTab()
        {
            // Opening the tab clears any earlier delivery result so stale text is not shown.
            _dataCardUtilsView.WritePrescriptionInfo = string.Empty;
            _dataCardUtilsView.WritePrescriptionInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.TransparentColor;
            _dataCardUtilsView.WritePrescriptionInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.TransparentColor;
        }

        private void UpdateWriteMessagesTab()
        {
            _dataCardUtilsView.WriteMessagesInfo = string.Empty;
            _dataCardUtilsView.WriteMessagesInfoBackColor = Infrastructure.Utilities.EncoreBasicColor.TransparentColor;
            _dataCardUtilsView.WriteMessagesInfoForeColor = Infrastructure.Utilities.EncoreBasicColor.TransparentColor;
        }

        /// <summary>
        /// Fills the card half of the shared info from the first RICardPresent medium: it resets
        /// the fields, marks CompactFlash as a smart card, uppercases the serial, looks up a device
        /// description, finds local patients using that serial, and compares the card with the
        /// current patient. With no card it returns without resetting anything.
        /// </summary>
        private void ReadCardPatientInfo()
        {
            try
            {
                PatientList patientsList = PatientList.Factory();

                if (_obtedexMedia.Count > 0)
                {
                    // Reset the values.
                    _dataCardPatientInfo.CardPatientName = string.Empty;
                    _dataCardPatientInfo.CardPatientID = string.Empty;
                    _dataCardPatientInfo.CardPatientDeviceSerial = string.Empty;
                    _dataCardPatientInfo.CardPatientDeviceModel = string.Empty;
                    _dataCardPatientInfo.CardPatientDeviceDescription = string.Empty;
                    _dataCardPatientInfo.CardBelongsToLocalPatient = false;
                    _dataCardPatientInfo.CardBelongsToCurrentPatient = false;
                    _dataCardPatientInfo.CardBelongsToMultipleLocalPatient = false;
                    _dataCardPatientInfo.isSmartCard = false;
                    _dataCardPatientInfo.NoDSNFoundOnCard = false;
                    _dataCardPatientInfo.NoDSNFoundForCurrentPatient = false;

                    // identify if smart card
                    if (_obtedexMedia[0].TransportMedia == MCTransportTypes.CompactFlash)
                    {
                        _dataCardPatientInfo.isSmartCard = true;
                    }

                    // Check if the device serial number exists.
                    if (!string.IsNullOrEmpty(_obtedexMedia[0].DeviceSN))
                    {
                        _dataCardPatientInfo.CardPatientDeviceSerial = _obtedexMedia[0].DeviceSN.ToUpper();
                        _dataCardPatientInfo.CardPatientDeviceModel = _obtedexMedia[0].DeviceModel;

                        string deviceDescription = string.Empty;
                        if (!string.IsNullOrEmpty(_dataCardPatientInfo.CardPatientDeviceModel))
                        {
                            deviceDescription = LookupTables.GetDeviceDescriptionByUnitModel(_dataCardPatientInfo.CardPatientDeviceModel);
                            // An unknown model shows the Download_UnsupportedDevice text followed
                            // by the model. A missing model leaves the description empty.
                            _dataCardPatientInfo.CardPatientDeviceDescription = (string.IsNullOrEmpty(deviceDescription) ? Properties.Resources.Download_UnsupportedDevice + _dataCardPatientInfo.CardPatientDeviceModel : deviceDescription);
                        }

                        // Check if the media is local.
                        AutoDetectPatient(_dataCardPatientInfo.CardPatientDeviceDescription, patientsList);
                    }
                    else
                    {
                        // A card with no serial skips the local-patient search and only sets
                        // NoDSNFoundOnCard; the current-patient comparison below still runs.
                        _dataCardPatientInfo.NoDSNFoundOnCard = true;
                    }

                    // Check if current patient is valid, then find if the card belongs to the current patient.
                    if (!_dataCardUtilsView.PatientGUID.Equals(Guid.Empty))
                    {
                        // The current-patient comparison runs only when the view has a patient
                        // selected.
                        CheckCurrentPatientDSN(patientsList);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error, including an unknown current patient in the lookup, clears only
                // CardBelongsToLocalPatient and is logged.
                _dataCardPatientInfo.CardBelongsToLocalPatient = false;
                Log.LogError("Unable to retrieve patient information from the card.", ex, MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        /// <summary>
        /// Makes the view's patient current as a side effect, then compares the card's uppercased
        /// serial with that patient's last device serial. It also sets CurrentPatientID and Name
        /// from the patient list.
        /// </summary>
        private void CheckCurrentPatientDSN(PatientList patientList)
        {
            patientList.SetCurrentPatient(_dataCardUtilsView.PatientGUID);

            Patient currentPatient = patientList.CurrentPatient;
            string currentPatientDeviceSerialNumberString = currentPatient.GetLastDeviceSN();

            // Check if the patient card is the same as card
            if (!string.IsNullOrEmpty(currentPatientDeviceSerialNumberString))
            {
                _dataCardPatientInfo.CurrentPatientDeviceSerial = currentPatientDeviceSerialNumberString;

                // The comparison is exact and case-sensitive: card serial "ab12" becomes "AB12"
                // and matches only a stored "AB12".
                if (_obtedexMedia[0].DeviceSN.ToUpper() == currentPatientDeviceSerialNumberString)
                {
                    _dataCardPatientInfo.CardBelongsToCurrentPatient = true;
                }
                else
                {
                    _dataCardPatientInfo.CardBelongsToCurrentPatient = false;
                }
            }
            else
            {
                // A patient with no recorded serial sets NoDSNFoundForCurrentPatient, and
                // CardBelongsToCurrentPatient keeps its reset value of false.
                _dataCardPatientInfo.NoDSNFoundForCurrentPatient = true;
            }

            _dataCardPatientInfo.CurrentPatientID = patientList.Patients[_dataCardUtilsView.PatientGUID].PatientID;
            _dataCardPatientInfo.CurrentPatientName = patientList.Patients[_dataCardUtilsView.PatientGUID].Name;
        }

        /// <summary>
        /// Looks up local patients by the card's serial. No match or a failed query marks the card
        /// as not local, several matches set CardBelongsToMultipleLocalPatient, and exactly one
        /// sets CardBelongsToLocalPatient and copies that patient's name and ID. It returns that
        /// patient's GUID, or Guid.Empty in every other case.
        /// </summary>
        private Guid AutoDetectPatient(string deviceDescription, PatientList patientList)
        {
            Guid retVal = Guid.Empty;
            List<PatientInfo> availableLocalPatients = null;

            try
            {
                Encore.BL.PatientFacade patientFacade = Encore.BL.PatientFacade.Factory();
                // The query fills the list by ref, and its return value tells a failed query apart
                // from an empty result.
                bool loadPatientsSuccessful = patientFacade.GetPatientsByDeviceSerialNumber(_dataCardPatientInfo.CardPatientDeviceSerial, ref availableLocalPatients);

                // Query failed.
                if (!loadPatientsSuccessful)
                {
                    _dataCardPatientInfo.CardBelongsToLocalPatient = false;
                }
                // No patient using the device.
                else if (availableLocalPatients.Count == 0)
                {
                    _dataCardPatientInfo.CardBelongsToLocalPatient = false;
                }
                // Multiple patients using the same device.
                else if (availableLocalPatients.Count > 1)
                {
                    // With several matches, only the multiple-patients flag is set; the card name
                    // and ID stay empty.
                    _dataCardPatientInfo.CardBelongsToMultipleLocalPatient = true;
                }
                // One patient using the device.
                else
                {
                    _dataCardPatientInfo.CardBelongsToLocalPatient = true;
                    // PatientGuid is nullable, and .Value takes its value for the single match.
                    retVal = availableLocalPatients[0].PatientGuid.Value;

                    // Check if the current patient has been setup.
                    if (_dataCardUtilsView.PatientGUID.Equals(Guid.Empty))
                    {
                        // The current-patient fields are filled from the matched patient only when
                        // the view has no patient selected.
                        _dataCardPatientInfo.CurrentPatientID = patientList.Patients[retVal].PatientID;
                        _dataCardPatientInfo.CurrentPatientName = patientList.Patients[retVal].Name;
                        _dataCardPatientInfo.CurrentPatientDeviceSerial = _obtedexMedia[0].DeviceSN.ToUpper();
                    }

                    _dataCardPatientInfo.CardPatientName = patientList.Patients[retVal].Name;
                    _dataCardPatientInfo.CardPatientID = patientList.Patients[retVal].PatientID;
                }

                // Bottom numbers should already have been set, just close.
                _dataCardPatientInfo.CardPatientDeviceSerial = _obtedexMedia[0].DeviceSN.ToUpper();
                // Device serial, model and description are rewritten on every non-throwing path,
                // including no match and several matches.
                _dataCardPatientInfo.CardPatientDeviceModel = _obtedexMedia[0].DeviceModel;
                _dataCardPatientInfo.CardPatientDeviceDescription = deviceDescription;
            }
            catch (Exception ex)
            {
                _dataCardPatientInfo.CardBelongsToLocalPatient = false;
                Log.LogError("Unable to retrieve patient information from the card.", ex, MethodBase.GetCurrentMethod().DeclaringType);
            }

            return retVal;
        }

        /// <summary>
        /// Fills the two tokens in the PatientFullName resource template. For instance, a template
        /// "%LastName%, %FirstName%" called with ("Ann", "Lee") gives "Lee, Ann". A token missing
        /// from the template simply drops that value.
        /// </summary>
        private string GetFullName(string firstName, string lastName)
        {
            string retVal = Properties.Resources.PatientFullName;

            retVal = retVal.Replace("%FirstName%", firstName);
            retVal = retVal.Replace("%LastName%", lastName);

            return retVal;
        }

        /// <summary>
        /// Builds the reduced therapy report for the downloaded interaction and opens it in the
        /// view's report dialog. A missing interaction or report shows nothing, and every exception
        /// is swallowed.
        /// </summary>
        private void ShowReport(Guid patientGuid, Guid interactionGuid)
        {
            try
            {
                PatientList patientList = PatientList.Factory();
                // Making the patient current is needed so CurrentPatient returns the patient that
                // owns the interaction.
                patientList.SetCurrentPatient(patientGuid);

                Patient currentPatient = patientList.CurrentPatient;
                DownloadInteraction interaction = currentPatient.GetInteractionManager(interactionGuid) as DownloadInteraction;

                if (interaction != null)
                {
                    GrapeCity.ActiveReports.SectionReport report = InteractionsFacade.GetTherapyReport(interaction, TherapyReportType.Reduced);
                    if (report != null)
                    {
                        _dataCardUtilsView.ShowReportDialog(report, TherapyReportType.Reduced);
                    }
                }
            }
            catch
            {
                // Exiting.
            }
        }

        /// <summary>
        /// Builds the reduced report and saves it as PDF to a file the user picks. An empty or null
        /// filename means the dialog was cancelled and nothing is written.
        /// </summary>
        private void SaveReport(Guid patientGuid, Guid interactionGuid)
        {
            try
            {
                PatientList patientList = PatientList.Factory();
                patientList.SetCurrentPatient(patientGuid);

                Patient currentPatient = patientList.CurrentPatient;
                DownloadInteraction interaction = currentPatient.GetInteractionManager(interactionGuid) as DownloadInteraction;

                if (interaction != null)
                {
                    GrapeCity.ActiveReports.SectionReport report = InteractionsFacade.GetTherapyReport(interaction, TherapyReportType.Reduced);
                    if (report != null)
                    {
                        string filename = _dataCardUtilsView.ShowFileSaveDialog(TherapyReportType.Reduced);
                        if (!string.IsNullOrEmpty(filename))
                        {
                            Utilities.SaveReportAsPDF(report, filename);
                        }
                    }
                }
            }
            catch (System.IO.PathTooLongException)
            {
                // Only an over-long path gets a message; any other exception is swallowed.
                _dataCardUtilsView.ShowWarningMessage(Application.ProductName, Infrastructure.SharedResources.EncoreBasicResources.GetStringResource("FileNameTooLong"));
            }
            catch
            {
                // Exiting.
            }
        }

        /// <summary>
        /// Builds the reduced report and sends it to the printer of the report's document. Either
        /// branch of the 64-bit check makes the same call, and all exceptions are swallowed.
        /// </summary>
        private void PrintReport(Guid patientGuid, Guid interactionGuid)
        {
            try
            {
                PatientList patientList = PatientList.Factory();
                patientList.SetCurrentPatient(patientGuid);

                Patient currentPatient = patientList.CurrentPatient;
                DownloadInteraction interaction = currentPatient.GetInteractionManager(interactionGuid) as DownloadInteraction;

                if (interaction != null)
                {
                    GrapeCity.ActiveReports.SectionReport report = InteractionsFacade.GetTherapyReport(interaction, TherapyReportType.Reduced);
                    if (report != null)
                    {
                        if (Infrastructure.Utilities.PresenterUtilities.Is64BitOperatingSystem() == true)
                        {
                            report.Document.Printer.Print();
                        }
                        else
                        {
                            report.Document.Printer.Print();
                        }
                    }
                }
            }
            catch
            {
                // Exiting.
            }
        }
        #endregion
    }
}
