/*
 * Stands in for the dialog view in tests. Every property is a plain auto-property, so tests set
 * the inputs the presenter reads and read back what it wrote. The Enable, Show, Refresh and reader
 * methods, and UpdateDownloadInformation, add a text entry to Calls. The two dialogs that return a
 * value give back answers the test chose in advance. Adding to and reading Calls happens under a
 * lock on the list itself, because a download worker can record calls while a test is polling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EncoreLite.DataContainers;
using GrapeCity.ActiveReports;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;

namespace Obtedex.EncoreBasic.DataCardUtilities.Tests
{
    /// <summary>
    /// A view that keeps what the presenter sets and records what it calls.
    /// </summary>
    internal class RecordingView : IDataCardUtilsView
    {
        #region Recording

        /// <summary>
        /// Each entry is the method name followed by its arguments, joined with single spaces. A
        /// bool appears as True or False, so an entry looks like "EnableView True". Any code that
        /// reads this list while a worker may be running must lock it.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// Returned by ShowWarningYesNo and ShowRetryDialog. Unless a test sets them, they keep
        /// their default values.
        /// </summary>
        public bool WarningYesNoAnswer;
        public InitializationRetryDialogResult RetryAnswer;
        /// <summary>
        /// Returned by ShowFileSaveDialog; it is null unless the test sets it.
        /// </summary>
        public string SaveFileName;
        /// <summary>
        /// Holds the last report passed to ShowReportDialog. That dialog is not recorded in Calls.
        /// </summary>
        public SectionReport Report;
        /// <summary>
        /// The last info passed to any of the four Update…Information methods.
        /// </summary>
        public DataCardPatientInfo Info;

        /// <summary>
        /// Matches by prefix and over the whole history. "EnableSingleRICardTabs True" therefore
        /// succeeds if any earlier call matched, even when the last one was False.
        /// </summary>
        public bool Called(string call)
        {
            lock (Calls)
            {
                return Calls.Any(c => c.StartsWith(call));
            }
        }

        /// <summary>
        /// Each argument is turned into text with its own ToString and joined with spaces, so
        /// "AddReader", 0 and the reader name become a single entry.
        /// </summary>
        private void Record(params object[] call)
        {
            lock (Calls)
            {
                Calls.Add(string.Join(" ", call));
            }
        }

        #endregion Recording

        #region IDataCardUtilsView

        public string InfoText { get; set; }
        public Color InfoForeColor { get; set; }
        public Color InfoBackColor { get; set; }
        public bool InfoTextVisible { get; set; }
        public string DownloadInfoText { get; set; }
        public Color DownloadInfoForeColor { get; set; }
        public Color DownloadInfoBackColor { get; set; }
        public string WritePrescriptionInfo { get; set; }
        public Color WritePrescriptionInfoForeColor { get; set; }
        public Color WritePrescriptionInfoBackColor { get; set; }
        public string WriteMessagesInfo { get; set; }
        public Color WriteMessagesInfoForeColor { get; set; }
        public Color WriteMessagesInfoBackColor { get; set; }
        public string AssignPatientInfoText { get; set; }
        public Color AssignPatientInfoForeColor { get; set; }
        public Color AssignPatientInfoBackColor { get; set; }
        public string EraseMediaInfoText { get; set; }
        public Color EraseMediaInfoForeColor { get; set; }
        public Color EraseMediaInfoBackColor { get; set; }
        public string InitializeInfoText { get; set; }
        public Color InitializeInfoForeColor { get; set; }
        public Color InitializeInfoBackColor { get; set; }
        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public Guid PatientGUID { get; set; }
        public Cursor CurrentCursor { get; set; }
        public DownloadAction DownloadAction { get; set; }
        public DataCardUtilTabs CurrentSelectedTab { get; set; }
        public int SelectedMediaID { get; set; }
        public bool DownloadFinished { get; set; }
        public bool DownloadSuccessful { get; set; }
        public bool MediaControllerProcessing { get; set; }
        public bool EraseCardAfterDownloadChecked { get; set; }
        public bool ReturnCardToSamePatientChecked { get; set; }
        public bool DeletePrescriptionAfterDelivery { get; set; }
        public bool DeleteMessagesAfterDelivery { get; set; }

        public void EnableView(bool enable) { Record("EnableView", enable); }
        public void EnableExitButton(bool enable) { Record("EnableExitButton", enable); }
        public void EnableSingleRICardTabs(bool enable) { Record("EnableSingleRICardTabs", enable); }
        public void EnableInitializeButton(bool enable) { Record("EnableInitializeButton", enable); }
        public void EnableFinishButton(bool enable) { Record("EnableFinishButton", enable); }
        /// <summary>
        /// The title is dropped from all three message calls; only the text is recorded.
        /// </summary>
        public void ShowWarningMessage(string title, string text) { Record("ShowWarningMessage", text); }
        public void ShowErrorMessage(string title, string text) { Record("ShowErrorMessage", text); }
        public void ShowInformationMessage(string title, string text) { Record("ShowInformationMessage", text); }

        public bool ShowWarningYesNo(string title, string text)
        {
            Record("ShowWarningYesNo", text);
            return WarningYesNoAnswer;
        }

        public InitializationRetryDialogResult ShowRetryDialog()
        {
            Record("ShowRetryDialog");
            return RetryAnswer;
        }

        public void ShowReportDialog(SectionReport report, TherapyReportType reportType) { Report = report; }
        public string ShowFileSaveDialog(TherapyReportType reportType) { return SaveFileName; }
        public void SetFinishTab() { Record("SetFinishTab"); }
        public void RefreshView() { Record("RefreshView"); }
        public void RefreshPatientDetail() { Record("RefreshPatientDetail"); }
        public void ClearUninitializedReaderList() { Record("ClearUninitializedReaderList"); }
        public void AddReader(int mediaId, string name) { Record("AddReader", mediaId, name); }
        /// <summary>
        /// Info is set before the call is recorded, so a test that sees this entry in Calls also
        /// finds that update in Info. Of the four update methods, only this one is recorded, and
        /// DownloadTests waits on it.
        /// </summary>
        public void UpdateDownloadInformation(DataCardPatientInfo info) { Info = info; Record("UpdateDownloadInformation"); }
        public void UpdatePreviewInformation(DataCardPatientInfo info) { Info = info; }
        public void UpdateEraseInformation(DataCardPatientInfo info) { Info = info; }
        public void UpdateAssignCardInformation(DataCardPatientInfo info) { Info = info; }

        #endregion IDataCardUtilsView
    }
}
