/*
 * Tests what opening the dialog shows. With one card for Ann, the header shows her name and ID,
 * the info line shows the reader, and the single-card tabs are enabled. With an unknown patient
 * and no card, it shows a placeholder name and reports no card. After two cards are added,
 * rescanning reports several cards and disables those tabs.
 */
using System;
using Obtedex.EncoreBasic.DataCardUtilitiesViewInterface;
using Xunit;

namespace Obtedex.EncoreBasic.DataCardUtilities.Tests
{
    public class ReadersTests
    {
        [Fact]
        public void OpeningShowsThePatientAndItsCard()
        {
            using (var data = new TestData())
            {
                data.Card(0);
                var view = new RecordingView();
                TestData.Open(view, DataCardUtilTabs.Download, TestData.Ann);

                Assert.Equal("Ann Smith", view.PatientName);
                Assert.Equal("P-001", view.PatientID);
                Assert.Equal("SD Card Reader", view.InfoText);
                Assert.True(view.Called("EnableSingleRICardTabs True"));
            }
        }

        [Fact]
        public void NoCardSeveralCardsAndAnUnknownPatient()
        {
            using (var data = new TestData())
            {
                var view = new RecordingView();
                // A random Guid matches no stored patient.
                var presenter = TestData.Open(view, DataCardUtilTabs.Download, Guid.NewGuid());
                Assert.Equal("Unknown info", view.PatientName);
                Assert.StartsWith("No card has been detected.", view.InfoText);

                // These cards are added after opening, so they only appear once UpdateReadersList
                // is called again.
                data.Card(0);
                data.Card(1, "CD456");
                presenter.UpdateReadersList();
                Assert.StartsWith("Multiple Obtedex cards detected.", view.InfoText);
                Assert.True(view.Called("EnableSingleRICardTabs False"));
            }
        }
    }
}
