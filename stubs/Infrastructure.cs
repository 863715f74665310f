// Stand-in for the Encore platform's infrastructure: sign-in, time zones, logging, and the PDF renderer.
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using EncoreLite.DAL.CORE;
using GrapeCity.ActiveReports;

namespace EncoreLite.Infrastructure
{
    public static class Utilities
    {
        // Hours from UTC, from the store's settings.
        public static double TimeZoneOffset
        {
            get { return Settings.Factory().Data.TimeZoneOffset; }
        }

        // Sign-in stand-in: the user signed in to this machine.
        public static void Authenticate()
        {
            Thread.CurrentPrincipal = new GenericPrincipal(new Encore.DataContainers.Security.EncoreIdentity(Environment.UserName), new string[0]);
        }

        // Renderer stand-in: writes the report's text.
        public static void SaveReportAsPDF(SectionReport report, string filename)
        {
            File.WriteAllText(filename, report.Text);
        }
    }

    public static class CurrentIdentifier
    {
        public static Guid InteractionGuid { get; set; }
    }
}

namespace Encore.DataContainers.Security
{
    public class EncoreIdentity : IIdentity
    {
        public EncoreIdentity(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public string AuthenticationType { get { return "Encore"; } }
        public bool IsAuthenticated { get { return true; } }
    }
}

namespace Encore.Utilities
{
    public static class Utility
    {
        public static DateTime ToUTCTime(DateTime localTime, double timeZoneOffset)
        {
            return DateTime.SpecifyKind(localTime.AddHours(-timeZoneOffset), DateTimeKind.Utc);
        }
    }
}

namespace Encore.Logger
{
    public static class Log
    {
        public static void LogError(string message, Type type)
        {
            Console.Error.WriteLine(type + ": " + message);
        }

        public static void LogError(string message, System.Exception exception, Type type)
        {
            LogError(message + " " + exception, type);
        }
    }
}

namespace Encore.Exception
{
    public class EncoreNetException : System.Exception
    {
        public EncoreNetException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace GrapeCity.ActiveReports
{
    // Stand-in for an ActiveReports report: its text, and a printer that writes it under printer/ of the data folder.
    public class SectionReport
    {
        public SectionReport(string text)
        {
            Text = text;
            Document = new ReportDocument { Printer = new ReportPrinter(this) };
        }

        public string Text { get; private set; }
        public ReportDocument Document { get; private set; }
    }

    public class ReportDocument
    {
        public ReportPrinter Printer { get; internal set; }
    }

    public class ReportPrinter
    {
        private readonly SectionReport _report;

        internal ReportPrinter(SectionReport report)
        {
            _report = report;
        }

        /// <summary>
        /// Unlike ActiveReports, whose Print sends the document to a printer, this stub writes the
        /// report text to a file under printer/ of the data folder. The file is named by local time
        /// to the millisecond, so a second print in the same millisecond overwrites the first.
        /// </summary>
        public void Print()
        {
            string folder = Path.Combine(EncoreStore.DataFolder, "printer");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt"), _report.Text);
        }
    }
}
