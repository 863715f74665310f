// Stand-in for the Encore platform's database: one XML document, encore.xml, in the data folder named by ENCORE_DATA.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Encore.DataContainers.Prescription;
using Encore.PatientDeviceMessage.Contract;
using EncoreLite.BL;
using EncoreLite.DAL;
using EncoreLite.DataContainers;

namespace EncoreLite.DAL.CORE
{
    public class EncoreStore
    {
        #region Members

        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(EncoreStore));

        public SettingsData Settings = new SettingsData();
        public List<Device> Devices = new List<Device>();
        public List<Patient> Patients = new List<Patient>();
        public List<DeviceRxData> Prescriptions = new List<DeviceRxData>();
        public List<PatientMessageSet> MessageSets = new List<PatientMessageSet>();
        public List<DownloadData> Downloads = new List<DownloadData>();

        #endregion Members

        #region Public

        // The data folder, read at each call.
        public static string DataFolder
        {
            get { return Environment.GetEnvironmentVariable("ENCORE_DATA"); }
        }

        public static EncoreStore Load()
        {
            using (Stream stream = File.OpenRead(Path.Combine(DataFolder, "encore.xml")))
            {
                return (EncoreStore)_serializer.Deserialize(stream);
            }
        }

        public void Save()
        {
            using (Stream stream = File.Create(Path.Combine(DataFolder, "encore.xml")))
            {
                _serializer.Serialize(stream, this);
            }
        }

        #endregion Public
    }

    public class SettingsData
    {
        public bool AlwaysPerformPostDownloadAction;
        public PostDownloadAction PostDownloadAction;
        public double TimeZoneOffset;
    }

    public class Settings
    {
        public SettingsData Data { get; private set; }

        public static Settings Factory()
        {
            return new Settings { Data = EncoreStore.Load().Settings };
        }
    }
}

namespace EncoreLite.DataContainers
{
    public enum PostDownloadAction
    {
        Nothing,
        Print,
        Save,
        Preview,
    }

    public enum TherapyReportType
    {
        Reduced,
    }

    // One stored download: the therapy hours per day that a card held.
    public class DownloadData
    {
        public Guid PatientGuid;
        public Guid InteractionGUID;
        public string DeviceSN;
        public List<TherapyDay> Days = new List<TherapyDay>();
    }

    public class TherapyDay
    {
        [XmlAttribute]
        public DateTime Date;
        [XmlAttribute]
        public double Hours;
    }
}
