// Stand-in for the Encore media controller and the card-reader hardware: each reader is a folder readers/<MediaID>/
// of the data folder; card/ is the inserted card, card/OBTEDEX.ID makes it an Obtedex card, card/LOCKED write-protects it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Encore.DeviceManagement.Contract;
using Encore.MediaController.Common;
using Encore.PatientDeviceMessage.Contract;
using EncoreLite.DAL.CORE;

namespace Encore.MediaController.Common
{
    public enum MCTransportTypes
    {
        SecureDigital,
        CompactFlash,
    }

    public enum DeviceMediaClass
    {
        Default,
        OxyUnit,
    }

    public enum MediaControllerSettingType
    {
        PatientInformation,
    }

    public enum MediaControllerStatus
    {
        Success,
        BlankCard,
        MediaRemoved,
        MediaNotPresent,
        MediaProtectedError,
        OtherFailure,
        OperationCanceled,
        VirtualCard,
        MultipleDevices,
        UnsupportedDevice,
        InvalidFormat,
        ChangeMediaErrors,
        BusyVolatile,
        NotEnoughSpace,
        InvalidParameter,
        MidFunctionFailure,
        MidFunctionFailure2,
        CorruptData,
    }

    public class MediaDescriptor
    {
        public int MediaID { get; set; }
        public string Name { get; set; }
        public MCTransportTypes TransportMedia { get; set; }
        public bool MediaPresent { get; set; }
        public bool RICardPresent { get; set; }
        public string DeviceSN { get; set; }
        public string DeviceModel { get; set; }
    }

    public class Setting
    {
        public MediaControllerSettingType Type { get; set; }
        public byte[] Value { get; set; }
    }

    public class ReaderProgressEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public int FinalTotal { get; set; }
    }
}

namespace Encore.MediaController
{
    public class MediaController
    {
        private static readonly MediaController _instance = new MediaController();

        // Raised after each file copied off a card.
        public event EventHandler<ReaderProgressEventArgs> ReaderProgress;

        public static MediaController Factory()
        {
            return _instance;
        }

        public MediaControllerStatus ReadSettings(int mediaId, out List<Setting> settings)
        {
            settings = null;
            return MediaControllerUtilities.ReadSettings(new MediaDescriptor { MediaID = mediaId }, ref settings);
        }

        internal void RaiseReaderProgress(int progress, int finalTotal)
        {
            ReaderProgress?.Invoke(this, new ReaderProgressEventArgs { Progress = progress, FinalTotal = finalTotal });
        }
    }

    public static class MediaControllerUtilities
    {
        #region Constants

        internal const string IdFile = "OBTEDEX.ID";
        private const string LockFile = "LOCKED";
        private const string TherapyFile = "THERAPY.CSV";
        private const string PatientInformation = "PatientInformation";

        #endregion Constants

        #region Readers

        public static MediaControllerStatus WhatMediaReadersArePresent(ref List<MediaDescriptor> media)
        {
            try
            {
                var found = new List<MediaDescriptor>();
                foreach (string reader in Directory.GetDirectories(Path.Combine(EncoreStore.DataFolder, "readers")).OrderBy(d => d))
                {
                    var md = new MediaDescriptor { MediaID = int.Parse(Path.GetFileName(reader)) };
                    md.TransportMedia = (MCTransportTypes)Enum.Parse(typeof(MCTransportTypes), File.ReadAllText(Path.Combine(reader, "transport")).Trim());
                    md.Name = (md.TransportMedia == MCTransportTypes.SecureDigital ? "SD Card Reader " : "SmartCard Reader ") + md.MediaID;
                    md.MediaPresent = Directory.Exists(CardPath(md));
                    md.RICardPresent = File.Exists(Path.Combine(CardPath(md), IdFile));
                    if (md.RICardPresent)
                    {
                        Dictionary<string, string> id = ReadId(Path.Combine(CardPath(md), IdFile));
                        md.DeviceSN = Value(id, "DeviceSN");
                        md.DeviceModel = Value(id, "DeviceModel");
                    }
                    found.Add(md);
                }
                media = found;
                return MediaControllerStatus.Success;
            }
            catch (System.Exception)
            {
                return MediaControllerStatus.OtherFailure;
            }
        }

        #endregion Readers

        #region Card

        public static MediaControllerStatus ReadSettings(MediaDescriptor md, ref List<Setting> settings)
        {
            MediaControllerStatus status = CheckCard(md, false);
            if (status != MediaControllerStatus.Success)
            {
                return status;
            }

            settings = new List<Setting>();
            string idFile = Path.Combine(CardPath(md), IdFile);
            string patient = File.Exists(idFile) ? Value(ReadId(idFile), PatientInformation) : null;
            if (!string.IsNullOrEmpty(patient))
            {
                settings.Add(new Setting { Type = MediaControllerSettingType.PatientInformation, Value = Encoding.ASCII.GetBytes(patient) });
            }
            return status;
        }

        public static MediaControllerStatus WritePatientGuid(MediaDescriptor md, Guid patientGuid)
        {
            return ChangeId(md, id => id[PatientInformation] = patientGuid.ToString());
        }

        public static MediaControllerStatus Erase(MediaDescriptor md)
        {
            MediaControllerStatus status = ChangeId(md, id => id.Remove(PatientInformation));
            if (status == MediaControllerStatus.Success)
            {
                Clear(md, IdFile);
            }
            return status;
        }

        public static MediaControllerStatus IsMediaEmpty(MediaDescriptor md, ref bool isEmpty)
        {
            MediaControllerStatus status = CheckCard(md, false);
            if (status == MediaControllerStatus.Success)
            {
                isEmpty = !Directory.EnumerateFileSystemEntries(CardPath(md)).Any(f => Path.GetFileName(f) != LockFile);
            }
            return status;
        }

        public static MediaControllerStatus InitializeMedia(MediaDescriptor md, DeviceMediaClass mediaClass)
        {
            MediaControllerStatus status = CheckCard(md, true);
            if (status == MediaControllerStatus.Success)
            {
                Clear(md);
                WriteId(Path.Combine(CardPath(md), IdFile), new Dictionary<string, string> { { "Class", mediaClass.ToString() } });
            }
            return status;
        }

        public static MediaControllerStatus UninitializeMedia(MediaDescriptor md, DeviceMediaClass mediaClass)
        {
            MediaControllerStatus status = CheckCard(md, true);
            if (status == MediaControllerStatus.Success)
            {
                File.Delete(Path.Combine(CardPath(md), IdFile));
            }
            return status;
        }

        public static MediaControllerStatus CopyMediaContent(MediaDescriptor md, string path)
        {
            MediaControllerStatus status = CheckCard(md, false);
            if (status != MediaControllerStatus.Success)
            {
                return status;
            }
            if (!File.Exists(Path.Combine(CardPath(md), TherapyFile)))
            {
                return MediaControllerStatus.BlankCard;
            }

            string[] files = Directory.GetFiles(CardPath(md)).Where(f => Path.GetFileName(f) != LockFile).ToArray();
            Directory.CreateDirectory(path);
            for (int i = 0; i < files.Length; i++)
            {
                File.Copy(files[i], Path.Combine(path, Path.GetFileName(files[i])), true);
                MediaController.Factory().RaiseReaderProgress(i + 1, files.Length);
            }
            return status;
        }

        public static MediaControllerStatus SendMessagesToMedia(PatientMessageSet messageSet, DeviceFeatureInfo featureInfo, MediaDescriptor md, bool doNotDelete)
        {
            MediaControllerStatus status = CheckCard(md, true);
            if (status != MediaControllerStatus.Success)
            {
                return status;
            }

            // Smart messaging devices read the newer format.
            string file = featureInfo.SmartMessaging ? "MESSAGES.BIN" : "MESSAGES.DAT";
            File.WriteAllLines(Path.Combine(CardPath(md), file), messageSet.Messages ?? new string[0]);

            if (!doNotDelete)
            {
                EncoreStore store = EncoreStore.Load();
                store.MessageSets.Find(s => s.PatientGuid == messageSet.PatientGuid).Messages = null;
                store.Save();
            }
            return status;
        }

        // The time of the last commanded reset that the device wrote to its therapy file.
        public static DateTime DeviceReset(string rawTherapyData)
        {
            DateTime reset = DateTime.MinValue;
            foreach (string line in (rawTherapyData ?? string.Empty).Split('\n'))
            {
                if (line.StartsWith("reset,"))
                {
                    reset = DateTime.ParseExact(line.Substring(6).Trim(), "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
                }
            }
            return reset;
        }

        #endregion Card

        #region Internal

        internal static string CardPath(MediaDescriptor md)
        {
            return Path.Combine(EncoreStore.DataFolder, "readers", md.MediaID.ToString(), "card");
        }

        // MediaRemoved without a card; MediaProtectedError when a write meets the write-protect switch.
        internal static MediaControllerStatus CheckCard(MediaDescriptor md, bool write)
        {
            if (!Directory.Exists(CardPath(md)))
            {
                return MediaControllerStatus.MediaRemoved;
            }
            if (write && File.Exists(Path.Combine(CardPath(md), LockFile)))
            {
                return MediaControllerStatus.MediaProtectedError;
            }
            return MediaControllerStatus.Success;
        }

        internal static Dictionary<string, string> ReadId(string file)
        {
            return File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                       .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
        }

        internal static string Value(Dictionary<string, string> id, string key)
        {
            string value;
            return id.TryGetValue(key, out value) ? value : null;
        }

        private static void WriteId(string file, Dictionary<string, string> id)
        {
            File.WriteAllLines(file, id.Select(p => p.Key + "=" + p.Value));
        }

        private static MediaControllerStatus ChangeId(MediaDescriptor md, Action<Dictionary<string, string>> change)
        {
            MediaControllerStatus status = CheckCard(md, true);
            if (status == MediaControllerStatus.Success)
            {
                string file = Path.Combine(CardPath(md), IdFile);
                Dictionary<string, string> id = ReadId(file);
                change(id);
                WriteId(file, id);
            }
            return status;
        }

        // Removes all but the write-protect switch and the files named.
        private static void Clear(MediaDescriptor md, params string[] keep)
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(CardPath(md)).ToList())
            {
                string name = Path.GetFileName(entry);
                if (name == LockFile || keep.Contains(name))
                {
                    continue;
                }
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
        }

        #endregion Internal
    }
}
