/*
 * Gives each test its own data folder under the temp path and points the ENCORE_DATA environment
 * variable at it. It then saves a store with two devices and two patients. Card builds a reader
 * folder holding a card folder, Open starts the presenter the way the dialog does, and Dispose
 * deletes the whole folder. The environment variable is shared by the whole process, and so is the
 * static event the delivery tests subscribe to, which is why the assembly turns off parallel test
 * runs.
 */
using System;
using System.IO;
using Encore.MediaController.Common;
using EncoreLite.BL;
using EncoreLite.DAL;
using EncoreLite.DAL.CORE;
using Obtedex.EncoreBasic.DataCardUtilitiesPresenter;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obtedex.EncoreBasic.DataCardUtilities.Tests
{
    /// <summary>
    /// A temp data folder: two patients on DS500 devices, readers added by each test.
    /// </summary>
    internal sealed class TestData : IDisposable
    {
        public static readonly Guid Ann = new Guid("0b7c4cd4-5d4b-4b8e-9d0a-6c1f1f0e5a01");
        public static readonly Guid Bob = new Guid("0b7c4cd4-5d4b-4b8e-9d0a-6c1f1f0e5a02");

        /// <summary>
        /// Each instance gets its own folder, named with a new Guid.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "encore-" + Guid.NewGuid());
        public readonly EncoreStore Store = new EncoreStore();

        public TestData()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "readers"));
            // Set for the whole process. It keeps pointing at this folder until the next TestData
            // sets it again.
            Environment.SetEnvironmentVariable("ENCORE_DATA", Folder);
            // Order matters: Devices[0] is the DS500, which accepts only SecureDigital, and
            // Devices[1] is the RP100, which has no media. DeliveryTests uses these indexes.
            Store.Devices.Add(new Device { UnitModel = "DS500", Description = "DreamStation Auto", TransportMedia = { MCTransportTypes.SecureDigital }, SmartMessaging = true });
            Store.Devices.Add(new Device { UnitModel = "RP100", Description = "RemStar Plus" });
            // Patients[0] is Ann and Patients[1] is Bob.
            Store.Patients.Add(new Patient { PatientGuid = Ann, PatientID = "P-001", Name = "Ann Smith", DeviceSN = "AB123", DeviceModel = "DS500" });
            Store.Patients.Add(new Patient { PatientGuid = Bob, PatientID = "P-002", Name = "Bob Jones", DeviceSN = "CD456", DeviceModel = "DS500" });
            Store.Save();
        }

        // A reader holding a card; an Obtedex card when a device serial is given.
        public string Card(int mediaId, string deviceSN = "AB123", string model = "DS500", MCTransportTypes transport = MCTransportTypes.SecureDigital)
        {
            // Layout: readers/<mediaId>/transport holds the transport name, and
            // readers/<mediaId>/card is the card itself.
            string reader = Path.Combine(Folder, "readers", mediaId.ToString());
            Directory.CreateDirectory(Path.Combine(reader, "card"));
            File.WriteAllText(Path.Combine(reader, "transport"), transport.ToString());
            // A null serial leaves an empty card folder with no OBTEDEX.ID.
            if (deviceSN != null)
            {
                // Writes the identity file as key=value lines. Card in DownloadTests appends a
                // PatientInformation line to it.
                File.WriteAllText(Path.Combine(reader, "card", "OBTEDEX.ID"), "Class=OxyUnit\nDeviceSN=" + deviceSN + "\nDeviceModel=" + model + "\n");
            }
            return Path.Combine(reader, "card");
        }

        // Opens the dialog on a tab, as the program does.
        public static DataCardUtilsPresenter Open(RecordingView view, DataCardUtilTabs tab, Guid patient)
        {
            // The tab and patient are set on the view before the presenter is built, then
            // SetCurrentPatient runs before UpdateReadersList.
            view.CurrentSelectedTab = tab;
            view.PatientGUID = patient;
            var presenter = new DataCardUtilsPresenter(view);
            presenter.SetCurrentPatient();
            presenter.UpdateReadersList();
            return presenter;
        }

        public void Dispose()
        {
            // Deletes the folder and everything in it, including all reader and interaction
            // folders.
            Directory.Delete(Folder, true);
        }
    }
}
