/*
 * Tests the download tab from start to finish. Card builds Ann's card: its OBTEDEX.ID names her as
 * the patient, and it may also hold a THERAPY.CSV. Download opens the presenter, starts
 * DownloadFromMedia and polls the view's call log until the background work has made its last
 * update. The tests then check the view's info text and colour, the DownloadData stored for Ann,
 * the interaction folder, what was erased from the card, the resetting of messages and the report
 * produced by each post-download setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Encore.MediaController;
using Encore.PatientDeviceMessage.Contract;
using EncoreLite.DAL.CORE;
using EncoreLite.DataContainers;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Xunit;

namespace Obtedex.EncoreBasic.DataCardUtilities.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Three days of hours. For the report: the average is (6.5 + 3.0 + 7.25) / 3 = 5.583,
        /// shown as 5.6; two days reach 4 h or more (6.5 and 7.25); 7.25 is shown as 7.3; the
        /// period runs from 2026-11-01 to 2026-11-03.
        /// </summary>
        private const string Therapy = "2026-11-01,6.5\n2026-11-02,3.0\n2026-11-03,7.25\n";

        // Ann's card, holding the therapy file when one is given.
        private static string Card(TestData data, string therapy)
        {
            string card = data.Card(0);
            // Adds a PatientInformation line to the OBTEDEX.ID that TestData.Card wrote. This is
            // how the download knows the card's patient when no current patient is given.
            File.AppendAllText(Path.Combine(card, "OBTEDEX.ID"), "PatientInformation=" + TestData.Ann + "\n");
            // Passing null for therapy leaves a card that has an identity file but no data.
            if (therapy != null)
            {
                File.WriteAllText(Path.Combine(card, "THERAPY.CSV"), therapy);
            }
            return card;
        }

        // Downloads as the dialog does, for Ann unless told, and waits for the worker's last update of the tab.
        private static void Download(RecordingView view, DownloadAction action = DownloadAction.Download, Guid? patient = null)
        {
            view.DownloadAction = action;
            var presenter = TestData.Open(view, DataCardUtilTabs.Download, patient ?? TestData.Ann);
            // The presenter's progress handler is attached only for this download and is detached
            // at the end, so it does not stay subscribed to the factory's event.
            MediaController.Factory().ReaderProgress += presenter.UpdateReaderProgress;
            // Calls is locked here because RecordingView.Record takes the same lock, and the
            // worker can record calls while this method reads or clears the list.
            lock (view.Calls)
            {
                // Clearing drops the calls made during Open, so the wait only reacts to this
                // download.
                view.Calls.Clear();
            }
            presenter.DownloadFromMedia();
            // Waits up to 20000 ms. It needs an "EnableExitButton True" entry and an
            // "UpdateDownloadInformation" entry that comes after it. Example: if the two are at
            // indexes 5 and 6, then 6 > 5 and the wait ends. Before the button is enabled,
            // finished is -1 and the wait goes on. If it times out, Assert.True fails.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                lock (view.Calls)
                {
                    int finished = view.Calls.LastIndexOf("EnableExitButton True");
                    return finished >= 0 && view.Calls.LastIndexOf("UpdateDownloadInformation") > finished;
                }
            }, 20000));
            MediaController.Factory().ReaderProgress -= presenter.UpdateReaderProgress;
        }

        [Fact]
        public void DownloadStoresTheTherapyThenErasesAndReturnsTheCard()
        {
            using (var data = new TestData())
            {
                string card = Card(data, Therapy);
                // Both options are checked. Below, the therapy file must be gone from the card,
                // while OBTEDEX.ID must still name Ann.
                var view = new RecordingView { EraseCardAfterDownloadChecked = true, ReturnCardToSamePatientChecked = true };
                Download(view);

                Assert.StartsWith("Device data downloaded successfully.", view.InfoText);
                Assert.Equal(EncoreBasicColor.SuccessForeColor, view.InfoForeColor);
                Assert.True(view.DownloadSuccessful);
                // The progress text must end at 100%.
                Assert.EndsWith("100%", view.DownloadInfoText);

                DownloadData download = EncoreStore.Load().Downloads.Single();
                Assert.Equal(TestData.Ann, download.PatientGuid);
                Assert.Equal("AB123", download.DeviceSN);
                Assert.Equal(new[] { 6.5, 3.0, 7.25 }, download.Days.Select(d => d.Hours));
                // The raw therapy file is kept in a folder named after the download's
                // InteractionGUID.
                Assert.True(File.Exists(Path.Combine(data.Folder, "interactions", download.InteractionGUID.ToString(), "THERAPY.CSV")));

                Assert.False(File.Exists(Path.Combine(card, "THERAPY.CSV")));
                Assert.Contains("PatientInformation=" + TestData.Ann, File.ReadAllText(Path.Combine(card, "OBTEDEX.ID")));
            }
        }

        [Fact]
        public void DownloadForTheCardsPatientWithNoCurrentPatient()
        {
            using (var data = new TestData())
            {
                Card(data, Therapy);
                var view = new RecordingView();
                // With no current patient, the CurrentPatient action must take the patient from
                // the card's PatientInformation line.
                Download(view, DownloadAction.CurrentPatient, Guid.Empty);

                Assert.StartsWith("Device data downloaded successfully.", view.InfoText);
                Assert.Equal(TestData.Ann, EncoreStore.Load().Downloads.Single().PatientGuid);
            }
        }

        [Fact]
        public void BlankCardStoresNothing()
        {
            using (var data = new TestData())
            {
                Card(data, null);
                var view = new RecordingView();
                Download(view);

                // With no therapy file, the download reports no data in the error colour and
                // stores nothing.
                Assert.StartsWith(" This media contains no data.", view.InfoText);
                Assert.Equal(EncoreBasicColor.ErrorForeColor, view.InfoForeColor);
                Assert.False(view.DownloadSuccessful);
                Assert.Empty(EncoreStore.Load().Downloads);
            }
        }

        [Fact]
        public void DownloadOfDaysAlreadyStoredIsRemoved()
        {
            using (var data = new TestData())
            {
                Card(data, Therapy);
                // The first download stores the three days. A second download of the same days
                // must fail and leave exactly one download and one interaction folder.
                Download(new RecordingView());
                var view = new RecordingView();
                Download(view);

                Assert.False(view.DownloadSuccessful);
                Assert.Equal(EncoreBasicColor.ErrorForeColor, view.InfoForeColor);
                Assert.Single(EncoreStore.Load().Downloads);
                Assert.Single(Directory.GetDirectories(Path.Combine(data.Folder, "interactions")));
            }
        }

        [Fact]
        public void DeviceResetAfterDeliveryBlanksTheMessages()
        {
            using (var data = new TestData())
            {
                data.Store.MessageSets.Add(new PatientMessageSet
                {
                    PatientGuid = TestData.Ann,
                    MessageInteraction = new MessageInteraction { DeliveryStatus = MessageStatus.Delivered, DeliveryStateTime = new DateTime(2026, 11, 1) },
                    Messages = new[] { "Wear the mask nightly." },
                });
                data.Store.Save();
                // A reset line after the therapy rows. After the download, the message set that
                // was Delivered must be Blank again and its Messages null.
                Card(data, Therapy + "reset,2026-11-05T10:00\n");
                Download(new RecordingView());

                PatientMessageSet messages = EncoreStore.Load().MessageSets.Single();
                Assert.Equal(MessageStatus.Blank, messages.MessageInteraction.DeliveryStatus);
                Assert.Null(messages.Messages);
            }
        }

        [Theory]
        [InlineData(PostDownloadAction.Print)]
        [InlineData(PostDownloadAction.Save)]
        [InlineData(PostDownloadAction.Preview)]
        public void ReportAfterDownloadBySettings(PostDownloadAction action)
        {
            using (var data = new TestData())
            {
                // The post-download action runs after every download without asking.
                data.Store.Settings = new SettingsData { AlwaysPerformPostDownloadAction = true, PostDownloadAction = action };
                data.Store.Save();
                Card(data, Therapy);
                var view = new RecordingView { SaveFileName = Path.Combine(data.Folder, "report.pdf") };
                Download(view);

                // The report text comes from the one file in the printer folder, the file at
                // SaveFileName, or the preview report's Text, depending on the action.
                string report = action == PostDownloadAction.Print ? File.ReadAllText(Directory.GetFiles(Path.Combine(data.Folder, "printer")).Single())
                              : action == PostDownloadAction.Save ? File.ReadAllText(view.SaveFileName)
                              : view.Report.Text;
                Assert.Contains("Patient: Ann Smith (P-001)", report);
                Assert.Contains("Device serial: AB123", report);
                Assert.Contains("Period: 2026-11-01 to 2026-11-03", report);
                Assert.Contains("2026-11-03  7.3 h", report);
                Assert.Contains("Days used 4 h or more: 2 of 3", report);
                Assert.Contains("Average hours: 5.6", report);
            }
        }
    }
}
