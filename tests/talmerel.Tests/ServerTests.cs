using System;
using System.IO;
using System.Linq;
using Xunit;

namespace talmerel.Tests
{
    public class ServerTests : IDisposable
    {
        public ServerTests()
        {
            Ui.StartServer();
        }

        public void Dispose()
        {
            Ui.StopServer();
        }

        [Fact]
        public void LogInShowsServerErrorThenDashboardWithAssignments()
        {
            var form = Ui.Start();
            // A wrong password gets a 401 from the server, and the form shows the server's error
            // text.
            Ui.EnterLogin(form, "pilot@talmerel.example", "falsch");
            Assert.True(Ui.Until(() => Ui.Find(form, "E-Mail oder Passwort ist falsch.") != null));

            Ui.EnterLogin(form, "pilot@talmerel.example", "flug2020");
            // The sample pilot has four assignments, each listed as id, route and status.
            Assert.True(Ui.Until(() => Ui.Flights(form)?.Items.Count == 4));
            Assert.NotNull(Ui.Find(form, "Willkommen, Testpilot!"));
            Assert.Equal("#101  EDFE → EDDF  [ACCEPTED]", Ui.Flights(form).Items[0]);
        }

        [Fact]
        public void PilotWithoutAssignmentsIsTold()
        {
            var form = Ui.Start();
            // This pilot has no accepted assignment, which the form reports instead of a list.
            Ui.EnterLogin(form, "neu@talmerel.example", "flug2020");
            Assert.True(Ui.Until(() => Ui.Find(form, "Keine angenommenen Aufträge vorhanden.") != null));
        }

        [Fact]
        public void ServerNotReachableIsTold()
        {
            // Stopped before the form opens, so the login finds the port closed.
            Ui.StopServer();
            var form = Ui.Start();
            Ui.EnterLogin(form, "pilot@talmerel.example", "flug2020");
            Assert.True(Ui.Until(() => Ui.Find(form, "Keine Verbindung zum TalmeRel-Server.") != null));
        }

        [Fact]
        public void DetailsShowRewardAircraftAndCoordinatesOrTheirAbsence()
        {
            var form = Ui.LogIn();
            // The details panel is found by its text, which starts with the assignment's title.
            string details = Ui.Find(form, "Ersatzteile nach Frankfurt").Text;
            Assert.Contains("Route: EDFE → EDDF\nFlugzeug: Freie Wahl\nFracht: 250 kg\n", details);
            // N2 formats the reward with two decimals in the current culture, so this line follows
            // whatever culture the tests run under.
            Assert.Contains(string.Format("Belohnung: {0:N2} €\nStatus: ACCEPTED", 45.50m), details);
            Assert.Contains("GPS Start: 49,96080 / 8,64360\nGPS Ziel: 50,03330 / 8,57060", details);

            Ui.Flights(form).SelectedIndex = 1;
            Assert.Contains("Flugzeug: Cessna 172\n", Ui.Find(form, "Post nach Mannheim").Text);
            // Missing destination coordinates are spelled out; the flight check rejects this
            // assignment for the same reason.
            Assert.EndsWith("GPS Ziel: FEHLEN / UNGUELTIG (API pruefen)", Ui.Find(form, "Post nach Mannheim").Text);

            Ui.Flights(form).SelectedIndex = 2;
            Assert.EndsWith("GPS Start: 48,68990 / 9,22200\nGPS Ziel: 49,49870 / 11,07810",
                Ui.Find(form, "Medikamente nach Nürnberg").Text);
        }

        [Fact]
        public void StoredReportIsResentAndDeleted()
        {
            var form = Ui.LogIn();
            Directory.CreateDirectory(Ui.PendingDirectory);
            string path = Path.Combine(Ui.PendingDirectory, "gespeichert.json");
            File.WriteAllText(path, "{\"assignment_id\":101,\"client_flight_uuid\":\"gespeichert\"}");

            // On success the stored file is deleted and the server marks #101 SUBMITTED, which the
            // refresh then shows.
            Ui.Click(form, "Gespeicherte erneut senden");
            Assert.True(Ui.Until(() => Ui.MessageBoxes.Contains("Bericht online gespeichert. Noch keine Auszahlung.")));
            Assert.False(File.Exists(path));

            Ui.Click(form, "Aufträge aktualisieren");
            Assert.True(Ui.Until(() => (string)Ui.Flights(form).Items[0] == "#101  EDFE → EDDF  [SUBMITTED]"));

            Ui.Click(form, "Gespeicherte erneut senden");
            // With the folder empty, resending only reports that nothing waits.
            Assert.True(Ui.Until(() => Ui.MessageBoxes.Contains("Keine wartenden Flugberichte vorhanden.")));
        }

        [Fact]
        public void ExpiredSessionAsksToLogInAgainAndBackToLoginShowsLogin()
        {
            var form = Ui.LogIn();
            // Restarting the server drops its in-memory sessions, so the form's token is refused
            // with 401 on the next call.
            Ui.StartServer();
            Ui.Click(form, "Aufträge aktualisieren");
            Assert.True(Ui.Until(() => Ui.Find(form, "Sitzung abgelaufen. Bitte neu anmelden.") != null));

            // Back at the login, none of the dashboard texts remain.
            Ui.Click(form, "Zurück zum Login");
            Assert.NotNull(Ui.Find(form, "FLIGHT SIMULATOR CONNECTOR"));
            Assert.Null(Ui.Find(form, "Willkommen"));
        }
    }
}
