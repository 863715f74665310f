using System;
using System.Windows.Forms;

namespace Obtedex.EncoreBasic.DataCardUtilities
{
    public static class Program
    {
        /// <summary>
        /// Opens the Data Card Utilities for the patient whose GUID is the first argument; none: no current patient.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Guid patientGuid = args.Length > 0 ? new Guid(args[0]) : Guid.Empty;
            Application.Run(new DataCardUtilsForm(patientGuid));
        }
    }
}
