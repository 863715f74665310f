/*
 * Drives the Data Card Utilities presenter against the folder-backed card and store stubs. Each
 * test sets up store rows and reader folders through TestData, which is disposed at the end, and
 * writes card files by hand. It then opens the presenter on one tab for a chosen current patient
 * and checks what the RecordingView recorded or which files are left on the card. Some tests
 * change the disk and call the presenter again, which checks that state from an earlier read does
 * not linger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Encore.MediaController;
using Encore.MediaController.Common;
using EncoreLite.BL;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Xunit;

namespace Obtedex.EncoreBasic.DataCardUtilities.Tests
{
    public class CardTests
    {
        [Fact]
        public void PreviewTellsWhoseCardItIs()
        {
            using (var data = new TestData())
            {
                // The card holds a lower-case serial. The view must show it in capitals and still
                // match Ann Smith, which the stub lookup by serial allows because it ignores case.
                // The current patient is Bob, so the card is local but not his.
                data.Card(0, "ab123");
                var view = new RecordingView();
                TestData.Open(view, DataCardUtilTabs.PreviewCard, TestData.Bob);

                Assert.Equal("AB123", view.Info.CardPatientDeviceSerial);
                Assert.Equal("DreamStation Auto", view.Info.CardPatientDeviceDescription);
                Assert.True(view.Info.CardBelongsToLocalPatient);
                Assert.Equal("Ann Smith", view.Info.CardPatientName);
                Assert.False(view.Info.CardBelongsToCurrentPatient);
            }
        }

        [Fact]
        public void PreviewOfAnUnknownDeviceOfTheCurrentPatient()
        {
            using (var data = new TestData())
            {
                // Both stored patients share one serial, so the card matches two local patients,
                // one of them the current patient. Model X9 has no devices row, so the stub
                // description lookup gives an empty string. The expected text is the
                // unsupported-device message with X9 appended directly, leading space included.
                data.Store.Patients[0].DeviceSN = "ZZ9";
                data.Store.Patients[1].DeviceSN = "ZZ9";
                data.Store.Save();
                data.Card(0, "ZZ9", "X9");
                var view = new RecordingView();
                TestData.Open(view, DataCardUtilTabs.PreviewCard, TestData.Ann);

                Assert.Equal(" Unsupported device. Unable to determine device type, download canceled.X9", view.Info.CardPatientDeviceDescription);
                Assert.True(view.Info.CardBelongsToMultipleLocalPatient);
                Assert.True(view.Info.CardBelongsToCurrentPatient);
            }
        }

        [Fact]
        public void PreviewOfTheNextCardDropsTheWarningsOfTheLast()
        {
            using (var data = new TestData())
            {
                // In phase one the first patient has no serial while two others share ZZ9, and the
                // card sits in a CompactFlash reader, which the reader stub names a SmartCard
                // reader. All three flags therefore hold at once.
                data.Store.Patients[0].DeviceSN = string.Empty;
                data.Store.Patients[1].DeviceSN = "ZZ9";
                data.Store.Patients.Add(new Patient { PatientGuid = Guid.NewGuid(), PatientID = "P-003", Name = "Cy Wu", DeviceSN = "ZZ9", DeviceModel = "DS500" });
                data.Store.Save();
                data.Card(0, "ZZ9", transport: MCTransportTypes.CompactFlash);
                var view = new RecordingView();
                var presenter = TestData.Open(view, DataCardUtilTabs.PreviewCard, TestData.Ann);
                Assert.True(view.Info.CardBelongsToMultipleLocalPatient && view.Info.isSmartCard && view.Info.NoDSNFoundForCurrentPatient);

                // In phase two the card's identity holds only a class, so it has no serial. The
                // next UpdateReadersList must clear the flags set for the earlier card rather than
                // keep them.
                File.WriteAllText(Path.Combine(data.Card(0, null), "OBTEDEX.ID"), "Class=OxyUnit\n");
                presenter.UpdateReadersList();
                Assert.True(view.Info.NoDSNFoundOnCard);
                Assert.False(view.Info.CardBelongsToMultipleLocalPatient || view.Info.isSmartCard);

                // In phase three the first patient gets serial AB123 and the card is reset, so
                // both no-serial flags clear and the card matches the current patient.
                data.Store.Patients[0].DeviceSN = "AB123";
                data.Store.Save();
                data.Card(0);
                presenter.UpdateReadersList();
                Assert.False(view.Info.NoDSNFoundOnCard || view.Info.NoDSNFoundForCurrentPatient);
                Assert.True(view.Info.CardBelongsToCurrentPatient);
            }
        }

        [Fact]
        public void EraseClearsTheCardButKeepsItsIdentity()
        {
            using (var data = new TestData())
            {
                // The expected files follow the card stub's Erase. It drops the PatientInformation
                // key from OBTEDEX.ID and then deletes every entry except OBTEDEX.ID and LOCKED,
                // so THERAPY.CSV goes.
                string card = data.Card(0);
                File.AppendAllText(Path.Combine(card, "OBTEDEX.ID"), "PatientInformation=" + TestData.Ann + "\n");
                File.WriteAllText(Path.Combine(card, "THERAPY.CSV"), "2026-11-01,6.5\n");
                var view = new RecordingView();
                var presenter = TestData.Open(view, DataCardUtilTabs.EraseCard, TestData.Ann);
                presenter.EraseMedia();

                Assert.Equal(new[] { Path.Combine(card, "OBTEDEX.ID") }, Directory.GetFiles(card));
                Assert.DoesNotContain("PatientInformation", File.ReadAllText(Path.Combine(card, "OBTEDEX.ID")));
                Assert.Equal("Erase successful", view.EraseMediaInfoText);
                Assert.Equal(EncoreBasicColor.SuccessForeColor, view.EraseMediaInfoForeColor);
            }
        }

        [Fact]
        public void EraseOfAWriteProtectedCardIsRefused()
        {
            using (var data = new TestData())
            {
                string card = data.Card(0);
                // With LOCKED present, the stub's write check returns MediaProtectedError before
                // any file is touched. THERAPY.CSV therefore survives and no success text is set.
                // The warning must match word for word, spacing included.
                File.WriteAllText(Path.Combine(card, "LOCKED"), "");
                File.WriteAllText(Path.Combine(card, "THERAPY.CSV"), "2026-11-01,6.5\n");
                var view = new RecordingView();
                TestData.Open(view, DataCardUtilTabs.EraseCard, TestData.Ann).EraseMedia();

                Assert.True(view.Called("ShowWarningMessage  Unable to clear informtion due to write protected media."));
                Assert.Null(view.EraseMediaInfoText);
                Assert.True(File.Exists(Path.Combine(card, "THERAPY.CSV")));
            }
        }

        [Fact]
        public void AssignWritesTheCurrentPatientToTheCard()
        {
            using (var data = new TestData())
            {
                data.Card(0);
                var view = new RecordingView();
                TestData.Open(view, DataCardUtilTabs.AssignCard, TestData.Ann).AssignCard();

                // The stub returns a PatientInformation setting only when OBTEDEX.ID holds that
                // key. Its value is the ASCII bytes of the GUID text. If nothing was written,
                // settings[0] fails with an exception.
                List<Setting> settings;
                MediaController.Factory().ReadSettings(0, out settings);
                Assert.Equal(TestData.Ann.ToString(), System.Text.Encoding.ASCII.GetString(settings[0].Value));
                Assert.Equal("Assign Patient successful", view.AssignPatientInfoText);
            }
        }

        [Fact]
        public void AssignOfAWriteProtectedSmartCardIsRefused()
        {
            using (var data = new TestData())
            {
                // A locked card in a CompactFlash reader sets the view's warning flag as soon as
                // the tab opens. In the stub, writing the patient GUID passes the same write
                // check, so the assignment is refused.
                string card = data.Card(0, transport: MCTransportTypes.CompactFlash);
                File.WriteAllText(Path.Combine(card, "LOCKED"), "");
                var view = new RecordingView();
                var presenter = TestData.Open(view, DataCardUtilTabs.AssignCard, TestData.Ann);
                Assert.True(view.Info.DisplayWarning);

                presenter.AssignCard();
                Assert.True(view.Called("ShowWarningMessage Unable to set Patient info"));
                Assert.Null(view.AssignPatientInfoText);
            }
        }

        [Fact]
        public void InitializeThenFinishWithTheCardRemoved()
        {
            using (var data = new TestData())
            {
                // Reader 3 gets a card without OBTEDEX.ID, which the reader list offers for
                // initializing. The photo makes the card non-empty for the stub's emptiness check,
                // which ignores only LOCKED, so initializing first asks. The yes answer clears the
                // card and writes an identity of Class=OxyUnit.
                string card = data.Card(3, null);
                File.WriteAllText(Path.Combine(card, "photo.jpg"), "x");
                var view = new RecordingView { SelectedMediaID = 3, WarningYesNoAnswer = true };
                var presenter = TestData.Open(view, DataCardUtilTabs.Initialize, TestData.Ann);
                Assert.True(view.Called("AddReader 3 SD Card Reader 3This card can be initialized"));

                presenter.InitializeMedia();
                Assert.True(view.Called("ShowWarningYesNo"));
                Assert.Equal(new[] { Path.Combine(card, "OBTEDEX.ID") }, Directory.GetFiles(card));
                Assert.Contains("Class=OxyUnit", File.ReadAllText(Path.Combine(card, "OBTEDEX.ID")));
                Assert.True(view.Called("SetFinishTab"));

                // Deleting the card folder stands for taking the card out before finishing, and
                // this is expected to count as success.
                Directory.Delete(card, true);
                presenter.FinishInitialization();
                Assert.True(view.Called("ShowInformationMessage Media Initialized successfully."));
            }
        }

        [Fact]
        public void FinishWithTheCardStillInUndoesTheInitialization()
        {
            using (var data = new TestData())
            {
                string card = data.Card(3, null);
                // The card holds no files, so initializing skips the yes/no prompt. Finishing with
                // the card still in shows the retry dialog. The NotSuccessful answer removes the
                // identity again, leaving the folder empty.
                var view = new RecordingView { SelectedMediaID = 3, RetryAnswer = InitializationRetryDialogResult.NotSuccessful };
                var presenter = TestData.Open(view, DataCardUtilTabs.Initialize, TestData.Ann);
                presenter.InitializeMedia();
                Assert.False(view.Called("ShowWarningYesNo"));

                presenter.FinishInitialization();
                Assert.True(view.Called("ShowRetryDialog"));
                Assert.True(view.Called("ShowInformationMessage The SD card was cleared successfully."));
                Assert.Empty(Directory.GetFiles(card));
            }
        }

        [Fact]
        public void InitializeRefusedByTheUserOrTheWriteProtectSwitch()
        {
            using (var data = new TestData())
            {
                string card = data.Card(3, null);
                File.WriteAllText(Path.Combine(card, "photo.jpg"), "x");
                // The prompt is not confirmed, so the first initialize writes no identity. The
                // second meets LOCKED after a yes and must end in the write-protect error without
                // reaching the finish tab.
                var view = new RecordingView { SelectedMediaID = 3 };
                var presenter = TestData.Open(view, DataCardUtilTabs.Initialize, TestData.Ann);
                presenter.InitializeMedia();
                Assert.False(File.Exists(Path.Combine(card, "OBTEDEX.ID")));

                File.WriteAllText(Path.Combine(card, "LOCKED"), "");
                view.WarningYesNoAnswer = true;
                presenter.InitializeMedia();
                Assert.True(view.Called("ShowErrorMessage Unable to initialize SD card because the media is write-protected."));
                Assert.False(File.Exists(Path.Combine(card, "OBTEDEX.ID")));
                Assert.False(view.Called("SetFinishTab"));
            }
        }

        [Fact]
        public void InitializeWithNoListedCardSelectedGivesTheDialogBack()
        {
            using (var data = new TestData())
            {
                data.Card(3, null);
                // Only reader 3 exists, so the selected ID 4 matches no listed card. The presenter
                // must hand control back: the last exit-button call enables the button and the
                // cursor is left null.
                var view = new RecordingView { SelectedMediaID = 4 };
                var presenter = TestData.Open(view, DataCardUtilTabs.Initialize, TestData.Ann);
                presenter.InitializeMedia();

                Assert.Equal("EnableExitButton True", view.Calls.Last(c => c.StartsWith("EnableExitButton")));
                Assert.Null(view.CurrentCursor);
            }
        }
    }
}
