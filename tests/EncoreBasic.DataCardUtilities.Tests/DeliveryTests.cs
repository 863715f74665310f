/*
 * Tests the presenter's write-prescription and write-messages paths against a temporary store and
 * a card held in a folder. Each test seeds the store and saves it before opening the presenter
 * with TestData.Open. It then calls WritePrescription or WriteMessages and checks three things:
 * the files on the card, the view's info text and colour, and the store as reloaded with
 * EncoreStore.Load(). Several steps reuse one presenter and change the saved store between calls,
 * so the expected results depend on each call seeing the latest saved state.
 */
using System;
using System.IO;
using System.Linq;
using Encore.DataContainers.Prescription;
using Encore.MediaController.Common;
using Encore.PatientDeviceMessage.Contract;
using EncoreLite.DAL.CORE;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;
using Obtedex.EncoreBasic.Infrastructure.Utilities;
using Xunit;

namespace Obtedex.EncoreBasic.DataCardUtilities.Tests
{
    public class DeliveryTests
    {
        [Fact]
        public void WritePrescriptionToTheCard()
        {
            using (var data = new TestData())
            {
                // Ann gets one prescription. It is saved before the card and presenter exist, so
                // the saved store already holds it when the first write runs.
                data.Store.Prescriptions.Add(new DeviceRxData { PatientGuid = TestData.Ann, InteractionGUID = Guid.NewGuid(), Text = "CPAP 9 cmH2O" });
                data.Store.Save();
                string card = data.Card(0);
                int displayRequests = 0;
                // Counts how often the static DisplayPatientRequested event is raised. The handler
                // is removed again after both writes, so it cannot count events from later tests.
                EventHandler<DisplayPatientEventArgs> onDisplay = (s, e) => displayRequests++;
                EventManager.DisplayPatientRequested += onDisplay;

                var view = new RecordingView();
                var presenter = TestData.Open(view, DataCardUtilTabs.WritePrescription, TestData.Ann);
                // The first write runs with DeletePrescriptionAfterDelivery left false, so the
                // prescription must still be in the store afterwards.
                presenter.WritePrescription();
                Assert.Single(EncoreStore.Load().Prescriptions);

                // The second write on the same presenter has deletion turned on. The reload below
                // expects the stored prescription list to be empty.
                view.DeletePrescriptionAfterDelivery = true;
                presenter.WritePrescription();
                EventManager.DisplayPatientRequested -= onDisplay;

                // The card file must hold exactly the prescription's Text.
                Assert.Equal("CPAP 9 cmH2O", File.ReadAllText(Path.Combine(card, "PRESCRIPTION.RX")));
                Assert.StartsWith(" Success!  Updated prescriptions successfully delivered.", view.WritePrescriptionInfo);
                Assert.Equal(EncoreBasicColor.SuccessForeColor, view.WritePrescriptionInfoForeColor);
                Assert.Empty(EncoreStore.Load().Prescriptions);
                // Two WritePrescription calls give two display requests, one for each call.
                Assert.Equal(2, displayRequests);
            }
        }

        [Fact]
        public void PrescriptionRefusedByTheCardTypeTheDeviceOrTheWriteProtectSwitch()
        {
            using (var data = new TestData())
            {
                data.Store.Prescriptions.Add(new DeviceRxData { PatientGuid = TestData.Ann, InteractionGUID = Guid.NewGuid(), Text = "CPAP 9 cmH2O" });
                data.Store.Save();
                // The card reports CompactFlash, but Ann's DS500 lists only SecureDigital, so the
                // card type is refused.
                string card = data.Card(0, transport: MCTransportTypes.CompactFlash);
                var view = new RecordingView();
                var presenter = TestData.Open(view, DataCardUtilTabs.WritePrescription, TestData.Ann);
                presenter.WritePrescription();
                Assert.StartsWith(" No supported SD cards were found", view.WritePrescriptionInfo);

                // Patients[0] is Ann and Devices[1] is the RP100, which lists no transport media.
                // After this change is saved, the same presenter is expected to report that no
                // media are available.
                data.Store.Patients[0].DeviceModel = "RP100";
                data.Store.Save();
                presenter.WritePrescription();
                Assert.StartsWith(" No media are currently available", view.WritePrescriptionInfo);

                // RP100 now accepts CompactFlash, so the card type passes. The empty LOCKED file
                // in the card folder should then give the write-protected message, and no
                // prescription file may appear.
                data.Store.Devices[1].TransportMedia.Add(MCTransportTypes.CompactFlash);
                data.Store.Save();
                File.WriteAllText(Path.Combine(card, "LOCKED"), "");
                presenter.WritePrescription();
                Assert.StartsWith("Unable to program media because the media is write-protected.", view.WritePrescriptionInfo);
                Assert.False(File.Exists(Path.Combine(card, "PRESCRIPTION.RX")));
            }
        }

        [Fact]
        public void NothingToWriteFailsAndGivesThePageBack()
        {
            using (var data = new TestData())
            {
                // The card carries Bob's serial, and the store holds no prescription or messages
                // for Bob, so both writes have nothing to deliver.
                data.Card(0, "CD456");
                var view = new RecordingView();
                var presenter = TestData.Open(view, DataCardUtilTabs.WritePrescription, TestData.Bob);
                presenter.WritePrescription();
                Assert.StartsWith("Failure updating prescription.", view.WritePrescriptionInfo);
                // After the failure the most recent EnableView call must be True, which means the
                // page is usable again.
                Assert.Equal("EnableView True", view.Calls.Last(c => c.StartsWith("EnableView")));

                // The call log is cleared so the next check sees only what WriteMessages recorded.
                view.Calls.Clear();
                presenter.WriteMessages();
                Assert.StartsWith("Failure updating prescription.", view.WriteMessagesInfo);
                Assert.Equal("EnableView True", view.Calls.Last(c => c.StartsWith("EnableView")));
            }
        }

        [Fact]
        public void WriteMessagesToTheSDCard()
        {
            using (var data = new TestData())
            {
                // One Blank message set for Ann with two messages.
                data.Store.MessageSets.Add(new PatientMessageSet
                {
                    PatientGuid = TestData.Ann,
                    MessageInteraction = new MessageInteraction { DeliveryStatus = MessageStatus.Blank },
                    Messages = new[] { "Wear the mask nightly.", "Call us on Monday." },
                });
                data.Store.Save();
                string card = data.Card(0);
                // With DeleteMessagesAfterDelivery set, the stored set should keep its interaction
                // but lose its Messages (null below).
                var view = new RecordingView { DeleteMessagesAfterDelivery = true };
                TestData.Open(view, DataCardUtilTabs.WriteMessages, TestData.Ann).WriteMessages();

                // MESSAGES.BIN is read back as lines, one per message, in their original order.
                Assert.Equal(new[] { "Wear the mask nightly.", "Call us on Monday." }, File.ReadAllLines(Path.Combine(card, "MESSAGES.BIN")));
                Assert.Equal("Successfully delivered the messages.", view.WriteMessagesInfo);
                PatientMessageSet stored = EncoreStore.Load().MessageSets.Single();
                Assert.Equal(MessageStatus.Delivered, stored.MessageInteraction.DeliveryStatus);
                // The delivery time is compared with UtcNow and must be less than a minute old.
                Assert.True(DateTime.UtcNow - stored.MessageInteraction.DeliveryStateTime < TimeSpan.FromMinutes(1));
                Assert.Null(stored.Messages);
            }
        }

        [Fact]
        public void MessagesRefusedOnASmartCard()
        {
            using (var data = new TestData())
            {
                // A CompactFlash card and an empty store.
                string card = data.Card(0, transport: MCTransportTypes.CompactFlash);
                var view = new RecordingView();
                TestData.Open(view, DataCardUtilTabs.WriteMessages, TestData.Ann).WriteMessages();

                Assert.Equal(" No supported SD cards were found for %s.", view.WriteMessagesInfo);
                Assert.Equal(EncoreBasicColor.ErrorForeColor, view.WriteMessagesInfoForeColor);
                // Only the OBTEDEX.ID file that TestData.Card wrote may remain, so nothing was
                // written to the refused card.
                Assert.Equal(new[] { Path.Combine(card, "OBTEDEX.ID") }, Directory.GetFiles(card));
            }
        }
    }
}
