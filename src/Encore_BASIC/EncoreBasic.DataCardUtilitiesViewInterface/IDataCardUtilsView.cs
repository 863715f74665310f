/*
 * Defines the contract between the Data Card Utilities presenter and its window. Properties expose
 * each page's info text and colours, the patient, the selected tab, the download action, the
 * selected reader and the check-box choices. Methods enable controls, show message and file
 * dialogs, fill the reader list and pass card details for display. The enums give the download
 * choices, the tab indices and the outcome of the initialization retry prompt.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EncoreLite.DataContainers;
using GrapeCity.ActiveReports;

namespace Obtedex.EncoreBasic.DataCardUtilitiesViewInterface
{
    /// <summary>
    /// The Data Card Utilities dialog, as its presenter sees it.
    /// </summary>
    public interface IDataCardUtilsView
    {
        #region Properties

        string InfoText { get; set; }
        Color InfoForeColor { get; set; }
        Color InfoBackColor { get; set; }
        bool InfoTextVisible { get; set; }

        string DownloadInfoText { get; set; }
        Color DownloadInfoForeColor { get; set; }
        Color DownloadInfoBackColor { get; set; }

        string WritePrescriptionInfo { get; set; }
        Color WritePrescriptionInfoForeColor { get; set; }
        Color WritePrescriptionInfoBackColor { get; set; }

        string WriteMessagesInfo { get; set; }
        Color WriteMessagesInfoForeColor { get; set; }
        Color WriteMessagesInfoBackColor { get; set; }

        string AssignPatientInfoText { get; set; }
        Color AssignPatientInfoForeColor { get; set; }
        Color AssignPatientInfoBackColor { get; set; }

        string EraseMediaInfoText { get; set; }
        Color EraseMediaInfoForeColor { get; set; }
        Color EraseMediaInfoBackColor { get; set; }

        string InitializeInfoText { get; set; }
        Color InitializeInfoForeColor { get; set; }
        Color InitializeInfoBackColor { get; set; }

        string PatientName { get; set; }
        string PatientID { get; set; }
        Guid PatientGUID { get; set; }
        Cursor CurrentCursor { get; set; }
        DownloadAction DownloadAction { get; set; }
        DataCardUtilTabs CurrentSelectedTab { get; set; }
        /// <summary>
        /// The form returns -1 here when no reader is selected.
        /// </summary>
        int SelectedMediaID { get; set; }

        /// <summary>
        /// In the form these three are stored flags only, not tied to any control.
        /// </summary>
        bool DownloadFinished { get; set; }
        bool DownloadSuccessful { get; set; }
        bool MediaControllerProcessing { get; set; }
        bool EraseCardAfterDownloadChecked { get; set; }
        bool ReturnCardToSamePatientChecked { get; set; }
        bool DeletePrescriptionAfterDelivery { get; set; }
        bool DeleteMessagesAfterDelivery { get; set; }

        #endregion Properties

        #region Methods

        void EnableView(bool enable);
        void EnableExitButton(bool enable);
        void EnableSingleRICardTabs(bool enable);
        void EnableInitializeButton(bool enable);
        void EnableFinishButton(bool enable);

        void ShowWarningMessage(string title, string text);
        void ShowErrorMessage(string title, string text);
        void ShowInformationMessage(string title, string text);
        bool ShowWarningYesNo(string title, string text);
        InitializationRetryDialogResult ShowRetryDialog();
        void ShowReportDialog(SectionReport report, TherapyReportType reportType);
        string ShowFileSaveDialog(TherapyReportType reportType);

        void SetFinishTab();
        void RefreshView();
        void RefreshPatientDetail();
        void ClearUninitializedReaderList();
        void AddReader(int mediaId, string name);

        void UpdateDownloadInformation(DataCardPatientInfo info);
        void UpdatePreviewInformation(DataCardPatientInfo info);
        void UpdateEraseInformation(DataCardPatientInfo info);
        void UpdateAssignCardInformation(DataCardPatientInfo info);

        #endregion Methods
    }

    /// <summary>
    /// The declared order differs from the form's list, which shows Download first and selects it
    /// by default. The list matches by value, so reordering here changes the numbers but not what
    /// the user sees.
    /// </summary>
    public enum DownloadAction
    {
        CurrentPatient,
        NewPatient,
        AutoDetect,
        Download,
    }

    /// <summary>
    /// The numeric values are tab indices: the form casts SelectedIndex to this enum, so the
    /// members and the pages must stay in the same order.
    /// </summary>
    public enum DataCardUtilTabs
    {
        Download,
        EraseCard,
        Initialize,
        WritePrescription,
        PreviewCard,
        WriteMessages,
        AssignCard,
    }

    /// <summary>
    /// The form maps any answer other than Retry to NotSuccessful.
    /// </summary>
    public enum InitializationRetryDialogResult
    {
        Retry,
        NotSuccessful,
    }
}
