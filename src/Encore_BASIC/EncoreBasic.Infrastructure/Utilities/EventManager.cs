/*
 * Holds event argument types and a static event through which one part of the application asks the
 * others to show a patient again. The Data Card Utilities form subscribes to that event and
 * refreshes its patient details.
 */
using System;
using Encore.MediaController.Common;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;

namespace Obtedex.EncoreBasic.Infrastructure.Utilities
{
    /// <summary>
    /// What the download worker is handed.
    /// </summary>
    public class ParsingExecuteWorkEventArgs : EventArgs
    {
        public ParsingExecuteWorkEventArgs(Guid patientGuid, MediaDescriptor media, DataCardPatientInfo patientInfo)
        {
            PatientGUID = patientGuid;
        }

        public Guid PatientGUID { get; private set; }
    }

    public class DisplayPatientEventArgs : EventArgs
    {
        public DisplayPatientEventArgs(Guid patientGuid)
        {
        }
    }

    /// <summary>
    /// Events between the parts of Encore Basic.
    /// </summary>
    public static class EventManager
    {
        /// <summary>
        /// Static, so every subscriber stays referenced until it removes its handler.
        /// </summary>
        public static event EventHandler<DisplayPatientEventArgs> DisplayPatientRequested;

        public static void RaiseDisplayPatientRequested(object sender, DisplayPatientEventArgs e)
        {
            // The null-conditional call does nothing when nobody has subscribed.
            DisplayPatientRequested?.Invoke(sender, e);
        }
    }

    public static class PresenterUtilities
    {
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
