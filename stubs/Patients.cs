// Stand-in for the Encore platform's patients, devices and patient messages, kept in the encore.xml store.
using System;
using System.Collections.Generic;
using System.Linq;
using Encore.DataContainers;
using Encore.DeviceManagement.Contract;
using Encore.MediaController.Common;
using Encore.PatientDeviceMessage.Contract;
using EncoreLite.BL;
using EncoreLite.DAL.CORE;
using EncoreLite.DataContainers;

namespace EncoreLite.BL
{
    public class Patient
    {
        public Guid PatientGuid;
        public string PatientID;
        public string Name;
        public string DeviceSN;
        public string DeviceModel;

        // The serial of the newest download, else the patient's own device.
        public string GetLastDeviceSN()
        {
            DownloadData last = EncoreStore.Load().Downloads.LastOrDefault(d => d.PatientGuid == PatientGuid);
            return last != null ? last.DeviceSN : DeviceSN;
        }

        public DownloadInteraction GetInteractionManager(Guid interactionGuid)
        {
            DownloadData data = EncoreStore.Load().Downloads.Find(d => d.PatientGuid == PatientGuid && d.InteractionGUID == interactionGuid);
            return data != null ? new DownloadInteraction(data) : null;
        }
    }

    public class PatientList
    {
        private static Guid _currentPatientGuid;

        public Dictionary<Guid, Patient> Patients { get; private set; }

        public Patient CurrentPatient
        {
            get
            {
                Patient patient;
                Patients.TryGetValue(_currentPatientGuid, out patient);
                return patient;
            }
        }

        public static PatientList Factory()
        {
            return new PatientList { Patients = EncoreStore.Load().Patients.ToDictionary(p => p.PatientGuid) };
        }

        public void SetCurrentPatient(Guid patientGuid)
        {
            _currentPatientGuid = patientGuid;
        }
    }
}

namespace Encore.DataContainers
{
    public class PatientInfo
    {
        public Guid? PatientGuid { get; set; }
    }
}

namespace Encore.BL
{
    public class PatientFacade
    {
        public static PatientFacade Factory()
        {
            return new PatientFacade();
        }

        public bool GetPatientsByDeviceSerialNumber(string deviceSerialNumber, ref List<PatientInfo> patients)
        {
            patients = EncoreStore.Load().Patients
                                  .Where(p => string.Equals(p.DeviceSN, deviceSerialNumber, StringComparison.OrdinalIgnoreCase))
                                  .Select(p => new PatientInfo { PatientGuid = p.PatientGuid }).ToList();
            return true;
        }
    }
}

namespace EncoreLite.DAL
{
    // A row of the devices table.
    public class Device
    {
        public string UnitModel;
        public string Description;
        public List<MCTransportTypes> TransportMedia = new List<MCTransportTypes>();
        public bool SmartMessaging;
    }

    public static class LookupTables
    {
        public static string GetDeviceDescriptionByUnitModel(string unitModel)
        {
            Device device = FindDevice(unitModel);
            return device != null ? device.Description : string.Empty;
        }

        internal static Device FindDevice(string unitModel)
        {
            return EncoreStore.Load().Devices.Find(d => d.UnitModel == unitModel);
        }
    }

    public class PatientMessagesDataAccess
    {
        public PatientMessageSet GetPatientMessageIntercations(Guid patientGuid)
        {
            return EncoreStore.Load().MessageSets.Find(s => s.PatientGuid == patientGuid);
        }

        // Saves the interaction, and the messages too when asked.
        public void SavePatientMessages(PatientMessageSet messageSet, Guid patientGuid, bool saveMessages)
        {
            EncoreStore store = EncoreStore.Load();
            PatientMessageSet stored = store.MessageSets.Find(s => s.PatientGuid == patientGuid);
            if (stored == null)
            {
                stored = new PatientMessageSet { PatientGuid = patientGuid };
                store.MessageSets.Add(stored);
            }
            stored.MessageInteraction = messageSet.MessageInteraction;
            if (saveMessages)
            {
                stored.Messages = messageSet.Messages;
            }
            store.Save();
        }

        public DeviceFeatureInfo GetDeviceFeatureInfo(Guid patientGuid)
        {
            Patient patient = EncoreStore.Load().Patients.Find(p => p.PatientGuid == patientGuid);
            Device device = patient != null ? LookupTables.FindDevice(patient.DeviceModel) : null;
            return new DeviceFeatureInfo { SmartMessaging = device != null && device.SmartMessaging };
        }
    }
}

namespace Encore.DeviceManagement.Contract
{
    public class DeviceFeatureInfo
    {
        public bool SmartMessaging { get; set; }
    }
}

namespace Encore.PatientDeviceMessage.Contract
{
    public enum MessageStatus
    {
        Blank,
        Delivered,
    }

    public class MessageInteraction
    {
        public MessageStatus DeliveryStatus;
        public DateTime DeliveryStateTime;
    }

    public class PatientMessageSet
    {
        public Guid PatientGuid;
        public MessageInteraction MessageInteraction;
        public string[] Messages;
    }
}
