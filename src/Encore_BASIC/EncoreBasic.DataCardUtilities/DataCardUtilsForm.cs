/*
 * Builds the Data Card Utilities window in code and acts as the passive view of a presenter.
 * Button, tab and list events go to DataCardUtilsPresenter, which calls back through the
 * IDataCardUtilsView members to set label texts and colours, enable controls, fill the reader list
 * and show message boxes. The tab pages are added in the order of DataCardUtilTabs, so a tab's
 * index doubles as its enum value. On load the form asks the presenter for the current patient and
 * the reader list. Reader progress and display-patient requests are subscribed in the constructor
 * and removed again when the form closes.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Encore.MediaController;
using EncoreLite.DataContainers;
using GrapeCity.ActiveReports;
using Obtedex.EncoreBasic.DataCardUtilitiesPresenter;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;
using Obtedex.EncoreBasic.Infrastructure.Utilities;

namespace Obtedex.EncoreBasic.DataCardUtilities
{
    /// <summary>
    /// The Data Card Utilities dialog: its pages follow DataCardUtilTabs.
    /// </summary>
    public class DataCardUtilsForm : Form, IDataCardUtilsView
    {
        #region Members

        /// <summary>
        /// Created in the constructor only after every page is built, because the presenter
        /// receives this form and the event handlers below call into it.
        /// </summary>
        private readonly DataCardUtilsPresenter _presenter;
        /// <summary>
        /// Backing fields for PatientName and PatientID. The labels show these values with a
        /// prefix, so the getters read the fields rather than the label text.
        /// </summary>
        private string _patientName;
        private string _patientID;

        /// <summary>
        /// Header labels for general info, patient name and patient ID, stacked top-down above the
        /// tabs.
        /// </summary>
        private readonly Label _infoLabel = NewLabel();
        private readonly Label _patientNameLabel = NewLabel();
        private readonly Label _patientIdLabel = NewLabel();
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly Button _refreshButton = new Button { Text = "Refresh", AutoSize = true };
        private readonly Button _exitButton = new Button { Text = "Exit", AutoSize = true };

        /// <summary>
        /// DropDownList lets the user pick only from the DownloadAction values added in the
        /// constructor, so the DownloadAction getter casts one of those boxed enum values back
        /// while an item is selected.
        /// </summary>
        private readonly ComboBox _downloadAction = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly CheckBox _eraseAfterDownload = new CheckBox { Text = "Erase card after download", AutoSize = true };
        private readonly CheckBox _returnToSamePatient = new CheckBox { Text = "Return card to same patient", AutoSize = true };
        private readonly Button _downloadButton = new Button { Text = "Download", AutoSize = true };
        private readonly Label _downloadInfo = NewLabel();
        private readonly Label _downloadDetails = NewLabel();

        private readonly Label _eraseDetails = NewLabel();
        private readonly Button _eraseButton = new Button { Text = "Erase", AutoSize = true };
        private readonly Label _eraseInfo = NewLabel();

        /// <summary>
        /// Holds the ReaderItem entries that AddReader adds. Selecting one enables Initialize,
        /// which starts disabled; Finish stays disabled until SetFinishTab.
        /// </summary>
        private readonly ListBox _readers = new ListBox { Width = 540, Height = 80 };
        private readonly Button _initializeButton = new Button { Text = "Initialize", AutoSize = true, Enabled = false };
        private readonly Button _finishButton = new Button { Text = "Finish", AutoSize = true, Enabled = false };
        private readonly Label _initializeInfo = NewLabel();

        private readonly CheckBox _deletePrescription = new CheckBox { Text = "Delete prescription after delivery", AutoSize = true };
        private readonly Button _prescriptionButton = new Button { Text = "Write Prescription", AutoSize = true };
        private readonly Label _prescriptionInfo = NewLabel();

        private readonly Label _previewDetails = NewLabel();

        private readonly CheckBox _deleteMessages = new CheckBox { Text = "Delete messages after delivery", AutoSize = true };
        private readonly Button _messagesButton = new Button { Text = "Write Messages", AutoSize = true };
        private readonly Label _messagesInfo = NewLabel();

        private readonly Label _assignDetails = NewLabel();
        private readonly Button _assignButton = new Button { Text = "Assign Card", AutoSize = true };
        private readonly Label _assignInfo = NewLabel();

        #endregion Members

        #region C'Tors

        public DataCardUtilsForm(Guid patientGuid)
        {
            PatientGUID = patientGuid;
            Text = "Data Card Utilities";
            Size = new Size(600, 560);

            // The items are added in a different order from the enum's declaration. Download is
            // first, so SelectedIndex 0 makes Download the default even though its enum value is
            // 3.
            _downloadAction.Items.AddRange(new object[] { DownloadAction.Download, DownloadAction.CurrentPatient, DownloadAction.NewPatient, DownloadAction.AutoDetect });
            _downloadAction.SelectedIndex = 0;

            // Pages in the order of DataCardUtilTabs.
            _tabs.TabPages.Add(Page("Download", _downloadDetails, _downloadAction, _eraseAfterDownload, _returnToSamePatient, _downloadButton, _downloadInfo));
            _tabs.TabPages.Add(Page("Erase Card", _eraseDetails, _eraseButton, _eraseInfo));
            _tabs.TabPages.Add(Page("Initialize", _initializeInfo, _readers, _initializeButton, _finishButton));
            _tabs.TabPages.Add(Page("Write Prescription", _deletePrescription, _prescriptionButton, _prescriptionInfo));
            _tabs.TabPages.Add(Page("Preview Card", _previewDetails));
            _tabs.TabPages.Add(Page("Write Messages", _deleteMessages, _messagesButton, _messagesInfo));
            _tabs.TabPages.Add(Page("Assign Card", _assignDetails, _assignButton, _assignInfo));

            var header = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8) };
            header.Controls.AddRange(new Control[] { _infoLabel, _patientNameLabel, _patientIdLabel });
            // RightToLeft places the first control at the right edge, so Exit sits at the far
            // right with Refresh to its left.
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            footer.Controls.AddRange(new Control[] { _exitButton, _refreshButton });
            // The Fill control is added first because WinForms docks controls from the end of the
            // collection backwards: footer and header take their strips, then the tabs fill what
            // remains. If the tabs were added last, they would take the whole client area and lie
            // under the other two.
            Controls.Add(_tabs);
            Controls.Add(header);
            Controls.Add(footer);

            _presenter = new DataCardUtilsPresenter(this);

            // Every tab change lets the presenter refresh the pages, including changes made in
            // code through CurrentSelectedTab or SetFinishTab.
            _tabs.SelectedIndexChanged += (s, e) => _presenter.UpdateTabs();
            // Initialize is enabled exactly while a reader is selected; losing the selection
            // disables it again.
            _readers.SelectedIndexChanged += (s, e) => EnableInitializeButton(_readers.SelectedItem != null);
            _downloadButton.Click += (s, e) => _presenter.DownloadFromMedia();
            _eraseButton.Click += (s, e) => _presenter.EraseMedia();
            _initializeButton.Click += (s, e) => _presenter.InitializeMedia();
            _finishButton.Click += (s, e) => _presenter.FinishInitialization();
            _prescriptionButton.Click += (s, e) => _presenter.WritePrescription();
            _messagesButton.Click += (s, e) => _presenter.WriteMessages();
            _assignButton.Click += (s, e) => _presenter.AssignCard();
            // Refresh takes the same path as OnLoad's second step: the presenter re-reads the
            // readers, then the view and Exit are re-enabled.
            _refreshButton.Click += (s, e) => RefreshView();
            _exitButton.Click += (s, e) => Close();

            // The media controller's progress and the requests to show the patient again.
            MediaController.Factory().ReaderProgress += _presenter.UpdateReaderProgress;
            // EventManager's event is static, so it keeps this form referenced until OnFormClosed
            // removes the handler. Each subscription here needs its matching removal there.
            EventManager.DisplayPatientRequested += OnDisplayPatientRequested;
        }

        #endregion C'Tors

        #region Form

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The patient is set before the readers are read. RefreshView then enables the view
            // and Exit.
            _presenter.SetCurrentPatient();
            RefreshView();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Removing with a new delegate from the same method group works because delegates
            // compare equal by target and method. Without these removals, the media controller and
            // EventManager would keep calling into a closed form.
            MediaController.Factory().ReaderProgress -= _presenter.UpdateReaderProgress;
            EventManager.DisplayPatientRequested -= OnDisplayPatientRequested;
            base.OnFormClosed(e);
        }

        private void OnDisplayPatientRequested(object sender, DisplayPatientEventArgs e)
        {
            // The event's arguments are not read; the presenter looks the patient up again.
            RefreshPatientDetail();
        }

        private static Label NewLabel()
        {
            // A MaximumSize height of zero sets no height limit, so AutoSize labels wrap at 540
            // pixels and grow downwards. The method is static so the field initializers above can
            // call it.
            return new Label { AutoSize = true, MaximumSize = new Size(540, 0), Margin = new Padding(3, 6, 3, 6) };
        }

        private static TabPage Page(string title, params Control[] controls)
        {
            // WrapContents false keeps the controls in one column in the order given, and
            // AutoScroll adds a scroll bar when they overflow the page.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
            panel.Controls.AddRange(controls);
            var page = new TabPage(title);
            page.Controls.Add(panel);
            return page;
        }

        // What the card and the current patient carry.
        private static string Describe(DataCardPatientInfo info)
        {
            // With no card, only this line is returned and every other field is ignored.
            if (info.NoMediaPresent)
            {
                return "No Obtedex card.";
            }

            var text = new StringBuilder();
            // Null strings concatenate as empty text. Each AppendLine ends its line, so text that
            // callers append starts on a new line.
            text.AppendLine("Card: " + info.CardPatientName + " " + info.CardPatientID);
            text.AppendLine("Device: " + info.CardPatientDeviceSerial + " " + info.CardPatientDeviceModel + " " + info.CardPatientDeviceDescription);
            text.AppendLine("Current patient: " + info.CurrentPatientName + " " + info.CurrentPatientID + " " + info.CurrentPatientDeviceSerial);
            // The flags are tested in priority order. For example, with
            // CardBelongsToCurrentPatient and CardBelongsToLocalPatient both true, only the
            // current-patient sentence appears. Several local patients takes precedence over one.
            text.AppendLine(info.CardBelongsToCurrentPatient ? "The card belongs to the current patient."
                          : info.CardBelongsToMultipleLocalPatient ? "The card's device is used by several local patients."
                          : info.CardBelongsToLocalPatient ? "The card belongs to a local patient."
                          : "The card belongs to no local patient.");
            return text.ToString();
        }

        /// <summary>
        /// A reader list entry. ListBox shows an item through ToString, so the list displays Name
        /// while MediaID stays available to SelectedMediaID.
        /// </summary>
        private class ReaderItem
        {
            public int MediaID;
            public string Name;

            public override string ToString()
            {
                return Name;
            }
        }

        #endregion Form

        #region IDataCardUtilsView

        public string InfoText { get { return _infoLabel.Text; } set { _infoLabel.Text = value; } }
        public Color InfoForeColor { get { return _infoLabel.ForeColor; } set { _infoLabel.ForeColor = value; } }
        public Color InfoBackColor { get { return _infoLabel.BackColor; } set { _infoLabel.BackColor = value; } }
        public bool InfoTextVisible { get { return _infoLabel.Visible; } set { _infoLabel.Visible = value; } }

        public string DownloadInfoText { get { return _downloadInfo.Text; } set { _downloadInfo.Text = value; } }
        public Color DownloadInfoForeColor { get { return _downloadInfo.ForeColor; } set { _downloadInfo.ForeColor = value; } }
        public Color DownloadInfoBackColor { get { return _downloadInfo.BackColor; } set { _downloadInfo.BackColor = value; } }

        public string WritePrescriptionInfo { get { return _prescriptionInfo.Text; } set { _prescriptionInfo.Text = value; } }
        public Color WritePrescriptionInfoForeColor { get { return _prescriptionInfo.ForeColor; } set { _prescriptionInfo.ForeColor = value; } }
        public Color WritePrescriptionInfoBackColor { get { return _prescriptionInfo.BackColor; } set { _prescriptionInfo.BackColor = value; } }

        public string WriteMessagesInfo { get { return _messagesInfo.Text; } set { _messagesInfo.Text = value; } }
        public Color WriteMessagesInfoForeColor { get { return _messagesInfo.ForeColor; } set { _messagesInfo.ForeColor = value; } }
        public Color WriteMessagesInfoBackColor { get { return _messagesInfo.BackColor; } set { _messagesInfo.BackColor = value; } }

        public string AssignPatientInfoText { get { return _assignInfo.Text; } set { _assignInfo.Text = value; } }
        public Color AssignPatientInfoForeColor { get { return _assignInfo.ForeColor; } set { _assignInfo.ForeColor = value; } }
        public Color AssignPatientInfoBackColor { get { return _assignInfo.BackColor; } set { _assignInfo.BackColor = value; } }

        public string EraseMediaInfoText { get { return _eraseInfo.Text; } set { _eraseInfo.Text = value; } }
        public Color EraseMediaInfoForeColor { get { return _eraseInfo.ForeColor; } set { _eraseInfo.ForeColor = value; } }
        public Color EraseMediaInfoBackColor { get { return _eraseInfo.BackColor; } set { _eraseInfo.BackColor = value; } }

        public string InitializeInfoText { get { return _initializeInfo.Text; } set { _initializeInfo.Text = value; } }
        public Color InitializeInfoForeColor { get { return _initializeInfo.ForeColor; } set { _initializeInfo.ForeColor = value; } }
        public Color InitializeInfoBackColor { get { return _initializeInfo.BackColor; } set { _initializeInfo.BackColor = value; } }

        public string PatientName
        {
            get { return _patientName; }
            // A null value shows as the prefix alone, "Patient: ".
            set { _patientName = value; _patientNameLabel.Text = "Patient: " + value; }
        }

        public string PatientID
        {
            get { return _patientID; }
            set { _patientID = value; _patientIdLabel.Text = "Patient ID: " + value; }
        }

        public Guid PatientGUID { get; set; }
        public Cursor CurrentCursor { get { return Cursor; } set { Cursor = value; } }
        /// <summary>
        /// The ComboBox matches the set value through Equals, which compares boxed enums by value.
        /// </summary>
        public DownloadAction DownloadAction { get { return (DownloadAction)_downloadAction.SelectedItem; } set { _downloadAction.SelectedItem = value; } }
        /// <summary>
        /// The cast relies on the page order matching DataCardUtilTabs: index 2 is the Initialize
        /// page, and DataCardUtilTabs.Initialize is 2. Setting a different index raises
        /// SelectedIndexChanged, and so UpdateTabs.
        /// </summary>
        public DataCardUtilTabs CurrentSelectedTab { get { return (DataCardUtilTabs)_tabs.SelectedIndex; } set { _tabs.SelectedIndex = (int)value; } }

        public int SelectedMediaID
        {
            // Returns -1 when no reader is selected.
            get { return _readers.SelectedItem is ReaderItem reader ? reader.MediaID : -1; }
            set
            {
                // Every item is a ReaderItem, since only AddReader fills the list. If no reader
                // has the ID, the selection stays as it was; if several do, the last one is
                // selected.
                foreach (ReaderItem reader in _readers.Items)
                {
                    if (reader.MediaID == value)
                    {
                        _readers.SelectedItem = reader;
                    }
                }
            }
        }

        /// <summary>
        /// These three properties are plain state for the presenter, with no control behind them.
        /// </summary>
        public bool DownloadFinished { get; set; }
        public bool DownloadSuccessful { get; set; }
        public bool MediaControllerProcessing { get; set; }
        public bool EraseCardAfterDownloadChecked { get { return _eraseAfterDownload.Checked; } set { _eraseAfterDownload.Checked = value; } }
        public bool ReturnCardToSamePatientChecked { get { return _returnToSamePatient.Checked; } set { _returnToSamePatient.Checked = value; } }
        public bool DeletePrescriptionAfterDelivery { get { return _deletePrescription.Checked; } set { _deletePrescription.Checked = value; } }
        public bool DeleteMessagesAfterDelivery { get { return _deleteMessages.Checked; } set { _deleteMessages.Checked = value; } }

        /// <summary>
        /// Exit is left out so the form can still be closed while the tabs are disabled;
        /// EnableExitButton controls it separately.
        /// </summary>
        public void EnableView(bool enable)
        {
            _tabs.Enabled = enable;
            _refreshButton.Enabled = enable;
        }

        public void EnableExitButton(bool enable)
        {
            _exitButton.Enabled = enable;
        }

        /// <summary>
        /// Covers the action buttons of the Download, Erase, Write Prescription, Write Messages and
        /// Assign pages. Initialize, Finish and the Preview page are not touched.
        /// </summary>
        public void EnableSingleRICardTabs(bool enable)
        {
            foreach (Button button in new[] { _downloadButton, _eraseButton, _prescriptionButton, _messagesButton, _assignButton })
            {
                button.Enabled = enable;
            }
        }

        public void EnableInitializeButton(bool enable)
        {
            _initializeButton.Enabled = enable;
        }

        public void EnableFinishButton(bool enable)
        {
            _finishButton.Enabled = enable;
        }

        public void ShowWarningMessage(string title, string text)
        {
            MessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public void ShowErrorMessage(string title, string text)
        {
            MessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowInformationMessage(string title, string text)
        {
            MessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public bool ShowWarningYesNo(string title, string text)
        {
            return MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        public InitializationRetryDialogResult ShowRetryDialog()
        {
            DialogResult result = MessageBox.Show(this, "The card is still in its reader. Remove it and click Retry, or click Cancel to undo the initialization.",
                                                  "Initialize", MessageBoxButtons.RetryCancel, MessageBoxIcon.Question);
            // Any answer except Retry, including Cancel or closing the box, counts as
            // NotSuccessful.
            return result == DialogResult.Retry ? InitializationRetryDialogResult.Retry : InitializationRetryDialogResult.NotSuccessful;
        }

        public void ShowReportDialog(SectionReport report, TherapyReportType reportType)
        {
            // ShowDialog does not dispose the form, so the using block disposes it after the
            // dialog closes.
            using (var dialog = new Form { Text = "Therapy Report (" + reportType + ")", Size = new Size(500, 460) })
            {
                var close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
                // A multiline TextBox breaks lines only on CR LF, so bare LF is replaced. The
                // TextBox is added before the Bottom button so the button docks first and the text
                // fills the rest.
                dialog.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = report.Text.Replace("\n", Environment.NewLine) });
                dialog.Controls.Add(close);
                // Esc closes the dialog through CancelButton, and a click on the button closes it
                // through its DialogResult.
                dialog.CancelButton = close;
                dialog.ShowDialog(this);
            }
        }

        public string ShowFileSaveDialog(TherapyReportType reportType)
        {
            // The string form of reportType goes into the suggested file name, and a cancelled
            // dialog returns null.
            using (var dialog = new SaveFileDialog { Filter = "PDF files (*.pdf)|*.pdf", FileName = "TherapyReport" + reportType + ".pdf" })
            {
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public void SetFinishTab()
        {
            // When this changes the page, it raises SelectedIndexChanged, and so the presenter's
            // UpdateTabs, before the text and the Finish button are set.
            CurrentSelectedTab = DataCardUtilTabs.Initialize;
            _initializeInfo.Text = "Remove the card from its reader, then click Finish.";
            EnableFinishButton(true);
        }

        // The presenter leaves the view disabled after reading the readers; enable it again.
        public void RefreshView()
        {
            _presenter.UpdateReadersList();
            EnableView(true);
            EnableExitButton(true);
        }

        public void RefreshPatientDetail()
        {
            // Also runs for each display-patient request from EventManager.
            _presenter.SetCurrentPatient();
        }

        public void ClearUninitializedReaderList()
        {
            // Removes every ReaderItem, after which SelectedMediaID returns -1 until a reader is
            // added and selected.
            _readers.Items.Clear();
        }

        public void AddReader(int mediaId, string name)
        {
            _readers.Items.Add(new ReaderItem { MediaID = mediaId, Name = name });
        }

        public void UpdateDownloadInformation(DataCardPatientInfo info)
        {
            // When a card is present, the erase note starts on a new line after Describe's last
            // AppendLine.
            _downloadDetails.Text = Describe(info) + (info.DeleteAfterDownload ? "The card's data is deleted after download." : string.Empty);
        }

        public void UpdatePreviewInformation(DataCardPatientInfo info)
        {
            _previewDetails.Text = Describe(info);
        }

        public void UpdateEraseInformation(DataCardPatientInfo info)
        {
            _eraseDetails.Text = Describe(info);
        }

        public void UpdateAssignCardInformation(DataCardPatientInfo info)
        {
            // DisplayWarning adds the SmartCard caution after the card description; when it is
            // false, the text is Describe's alone.
            _assignDetails.Text = Describe(info) + (info.DisplayWarning ? "A SmartCard: check it is the patient's before assigning it." : string.Empty);
        }

        #endregion IDataCardUtilsView
    }
}
