// Stand-in for the Encore platform's downloads, therapy reports and prescriptions, kept in the encore.xml store
// and under interactions/<InteractionGuid>/ of the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Encore.DataContainers;
using Encore.DataContainers.Prescription;
using Encore.MediaController;
using Encore.MediaController.Common;
using EncoreLite.BL;
using EncoreLite.DAL;
using EncoreLite.DAL.CORE;
using EncoreLite.DataContainers;
using GrapeCity.ActiveReports;

namespace Encore.DataContainers
{
    public enum DeviceDataUploadStatus
    {
        Failed,
        NotUploaded,
        Parsing,
        Upload,
        Parsed,
        UploadedButExistsForMoreRecentDate,
    }

    public class DeviceUploadStatus
    {
        public DeviceUploadStatus(Guid patientGuid, Guid interactionGuid, DeviceDataUploadStatus uploadStatus, MediaControllerStatus mcStatus)
        {
            PatientGuid = patientGuid;
            InteractionGuid = interactionGuid;
            UploadStatus = uploadStatus;
            MCStatus = mcStatus;
        }

        public Guid PatientGuid { get; private set; }
        public Guid InteractionGuid { get; private set; }
        public DeviceDataUploadStatus UploadStatus { get; private set; }
        public MediaControllerStatus MCStatus { get; set; }
    }
}

namespace Encore.DataContainers.Prescription
{
    public class DeviceRxData
    {
        public Guid PatientGuid;
        public Guid InteractionGUID;
        public string Text;

        // The unit model of the patient's device.
        [System.Xml.Serialization.XmlIgnore]
        public string Device;
    }
}

namespace EncoreLite.DataContainers
{
    // A download of a card's files, and the therapy days parsed from them.
    public class DownloadInteraction
    {
        public DownloadInteraction(Guid patientGuid, Guid interactionGuid)
            : this(new DownloadData { PatientGuid = patientGuid, InteractionGUID = interactionGuid })
        {
        }

        internal DownloadInteraction(DownloadData data)
        {
            Data = data;
            UploadStatus = DeviceDataUploadStatus.NotUploaded;
        }

        public DownloadData Data { get; private set; }
        public string RawTherapyData { get; private set; }
        public DeviceDataUploadStatus UploadStatus { get; private set; }

        public Guid PatientGuid
        {
            get { return Data.PatientGuid; }
        }

        public string DataPath
        {
            get { return Path.Combine(EncoreStore.DataFolder, "interactions", Data.InteractionGUID.ToString()); }
        }

        // Parses the copied therapy file: yyyy-MM-dd,hours lines.
        public void Load()
        {
            Data.DeviceSN = MediaControllerUtilities.Value(MediaControllerUtilities.ReadId(Path.Combine(DataPath, MediaControllerUtilities.IdFile)), "DeviceSN");
            RawTherapyData = File.ReadAllText(Path.Combine(DataPath, "THERAPY.CSV"));
            Data.Days.Clear();
            foreach (string[] fields in RawTherapyData.Split('\n').Select(l => l.Trim().Split(',')).Where(f => f.Length == 2))
            {
                DateTime date;
                double hours;
                if (DateTime.TryParseExact(fields[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    && double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out hours))
                {
                    Data.Days.Add(new TherapyDay { Date = date, Hours = hours });
                }
            }
            UploadStatus = Data.Days.Count > 0 ? DeviceDataUploadStatus.Parsed : DeviceDataUploadStatus.Failed;
        }

        public void Save()
        {
            EncoreStore store = EncoreStore.Load();
            store.Downloads.RemoveAll(d => d.InteractionGUID == Data.InteractionGUID);
            store.Downloads.Add(Data);
            store.Save();
        }

        public void Delete()
        {
            EncoreStore store = EncoreStore.Load();
            store.Downloads.RemoveAll(d => d.InteractionGUID == Data.InteractionGUID);
            store.Save();
            if (Directory.Exists(DataPath))
            {
                Directory.Delete(DataPath, true);
            }
        }
    }
}

namespace Encore.BL.ComplianceInformation
{
    public class ComplianceInfoManagement
    {
        // Optional properties are any card files beside the identity and the therapy file.
        public MediaControllerStatus DownloadOptionalProperties(MediaDescriptor md, int index, ref bool isPresent)
        {
            MediaControllerStatus status = MediaControllerUtilities.CheckCard(md, false);
            if (status == MediaControllerStatus.Success)
            {
                string[] known = { MediaControllerUtilities.IdFile, "THERAPY.CSV", "LOCKED" };
                isPresent = Directory.GetFiles(MediaControllerUtilities.CardPath(md)).Any(f => !known.Contains(Path.GetFileName(f)));
            }
            return status;
        }
    }
}

namespace Encore.BL.Facades
{
    public static class InteractionsFacade
    {
        // Removes the patient's older downloads that the new one covers; true when the new one adds no day.
        public static bool RemoveOverlappingDownloads(Guid patientGuid, DownloadInteraction interaction)
        {
            List<DateTime> days = interaction.Data.Days.Select(d => d.Date).ToList();
            List<DownloadData> older = EncoreStore.Load().Downloads
                .Where(d => d.PatientGuid == patientGuid && d.InteractionGUID != interaction.Data.InteractionGUID).ToList();

            if (days.All(day => older.Any(d => d.Days.Any(x => x.Date == day))))
            {
                interaction.Delete();
                return true;
            }

            foreach (DownloadData covered in older.Where(d => d.Days.All(x => days.Contains(x.Date))))
            {
                new DownloadInteraction(covered).Delete();
            }
            return false;
        }

        public static SectionReport GetTherapyReport(DownloadInteraction interaction, TherapyReportType reportType)
        {
            Patient patient;
            PatientList.Factory().Patients.TryGetValue(interaction.PatientGuid, out patient);
            List<TherapyDay> days = interaction.Data.Days.OrderBy(d => d.Date).ToList();

            var text = new StringBuilder();
            text.AppendLine("Therapy report (" + reportType + ")");
            text.AppendLine("Patient: " + (patient != null ? patient.Name + " (" + patient.PatientID + ")" : interaction.PatientGuid.ToString()));
            text.AppendLine("Device serial: " + interaction.Data.DeviceSN);
            text.AppendLine("Period: " + days.First().Date.ToString("yyyy-MM-dd") + " to " + days.Last().Date.ToString("yyyy-MM-dd"));
            foreach (TherapyDay day in days)
            {
                text.AppendLine(day.Date.ToString("yyyy-MM-dd") + "  " + day.Hours.ToString("0.0", CultureInfo.InvariantCulture) + " h");
            }
            text.AppendLine("Days used 4 h or more: " + days.Count(d => d.Hours >= 4) + " of " + days.Count);
            text.AppendLine("Average hours: " + days.Average(d => d.Hours).ToString("0.0", CultureInfo.InvariantCulture));
            return new SectionReport(text.ToString());
        }
    }

    public static class PrescriptionsFacade
    {
        public static DeviceRxData GetCurrentDevicePrescription(int index)
        {
            Patient patient = PatientList.Factory().CurrentPatient;
            DeviceRxData rx = EncoreStore.Load().Prescriptions.Where(p => patient != null && p.PatientGuid == patient.PatientGuid).ElementAtOrDefault(index);
            if (rx != null)
            {
                rx.Device = patient.DeviceModel;
            }
            return rx;
        }

        public static IList<MCTransportTypes> GetValidTransportMedia(string device)
        {
            Device row = LookupTables.FindDevice(device);
            return row != null ? row.TransportMedia : new List<MCTransportTypes>();
        }

        public static MediaControllerStatus SendPrescriptionToMedia(DeviceRxData rx, MediaDescriptor md, bool doNotDelete)
        {
            MediaControllerStatus status = MediaControllerUtilities.CheckCard(md, true);
            if (status != MediaControllerStatus.Success)
            {
                return status;
            }

            File.WriteAllText(Path.Combine(MediaControllerUtilities.CardPath(md), "PRESCRIPTION.RX"), rx.Text);
            if (!doNotDelete)
            {
                EncoreStore store = EncoreStore.Load();
                store.Prescriptions.RemoveAll(p => p.InteractionGUID == rx.InteractionGUID);
                store.Save();
            }
            return status;
        }
    }
}
