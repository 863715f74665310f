/*
 * Carries what is known of the inserted card and the current patient into the view as settable
 * strings and flags, with no logic of its own. The form's Describe reads the names, IDs, device
 * fields and ownership flags. The Update methods add sentences for DeleteAfterDownload and
 * DisplayWarning.
 */
namespace Obtedex.EncoreBasic.DataCardUtilitiesViewInterface
{
    /// <summary>
    /// What is known of the inserted card and of the current patient.
    /// </summary>
    public class DataCardPatientInfo
    {
        public string CurrentPatientName { get; set; }
        public string CurrentPatientID { get; set; }
        public string CurrentPatientDeviceSerial { get; set; }

        public string CardPatientName { get; set; }
        public string CardPatientID { get; set; }
        public string CardPatientDeviceSerial { get; set; }
        public string CardPatientDeviceModel { get; set; }
        public string CardPatientDeviceDescription { get; set; }

        public bool CardBelongsToLocalPatient { get; set; }
        public bool CardBelongsToCurrentPatient { get; set; }
        public bool CardBelongsToMultipleLocalPatient { get; set; }
        public bool MultipleRIPresent { get; set; }
        /// <summary>
        /// When true, the form's Describe prints only a no-card line and ignores the card and
        /// patient fields.
        /// </summary>
        public bool NoMediaPresent { get; set; }
        public bool DeleteAfterDownload { get; set; }
        public bool DisplayWarning { get; set; }
        public bool isSmartCard { get; set; }
        public bool NoDSNFoundOnCard { get; set; }
        public bool NoDSNFoundForCurrentPatient { get; set; }
    }
}
