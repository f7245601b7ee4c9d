using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace talmerel.Tests
{
    // Flies assignments on CSV flights replayed by the SimConnect stand-in, one row a second.
    public class FlightTests : IDisposable
    {
        /// <summary>
        /// Column order must match the values in Row: altitude, indicated airspeed, latitude,
        /// longitude, on-ground flag, height above ground, vertical speed, ground speed, aircraft
        /// title.
        /// </summary>
        const string Header = "PLANE ALTITUDE,AIRSPEED INDICATED,PLANE LATITUDE,PLANE LONGITUDE,SIM ON GROUND,PLANE ALT ABOVE GROUND,VERTICAL SPEED,GROUND VELOCITY,TITLE";
        /// <summary>
        /// Equal to the start and destination coordinates that ServerTests expects for assignment
        /// #101, the first list item and the one flown unless a test selects another.
        /// </summary>
        const double OriginLatitude = 49.9608, OriginLongitude = 8.6436;
        const double DestinationLatitude = 50.0333, DestinationLongitude = 8.5706;

        public FlightTests()
        {
            Ui.StartServer();
        }

        public void Dispose()
        {
            Ui.StopServer();
        }

        /// <summary>
        /// Linear position along the route: way 0 is the origin, 1 the destination, and values
        /// outside that range extrapolate; for way 0.3 the latitude is 49.9608 + 0.0725 × 0.3 =
        /// 49.98255.
        /// </summary>
        static double Latitude(double way) => OriginLatitude + (DestinationLatitude - OriginLatitude) * way;
        static double Longitude(double way) => OriginLongitude + (DestinationLongitude - OriginLongitude) * way;

        static string Row(double way, bool onGround)
        {
            return string.Format(CultureInfo.InvariantCulture, onGround
                ? "384,0,{0},{1},1,0,0,0,Testflugzeug"
                : "1384,150,{0},{1},0,1000,0,150,Testflugzeug", Latitude(way), Longitude(way));
        }

        // 3 rows on the ground at 'from' (0 = origin, 1 = destination), 'air' rows in the air between, 3 on the ground at 'to'.
        static IEnumerable<string> Flight(double from, double to, int air)
        {
            // Airborne row i sits at from + (to − from) × i / (air + 1), so the end points stay on
            // the ground; Flight(0.3, 0.6, 16) gives 22 rows, with airborne ways stepping by
            // 0.3/17 from about 0.318 to 0.582, and replays for 22 seconds at one row a second.
            return Enumerable.Repeat(Row(from, true), 3)
                .Concat(Enumerable.Range(1, air).Select(i => Row(from + (to - from) * i / (air + 1), false)))
                .Concat(Enumerable.Repeat(Row(to, true), 3));
        }

        static void Feed(IEnumerable<string> rows, string header = Header)
        {
            // Each call overwrites the same file.
            string path = Path.Combine(Path.GetTempPath(), "talmerel-feed.csv");
            File.WriteAllLines(path, new[] { header }.Concat(rows));
            Environment.SetEnvironmentVariable("SIMCONNECT_FEED", path);
        }

        static bool Shows(Form1 form, string text, int seconds = 10)
        {
            // Unlike Ui.Find with a string, which matches the start of a text, this finds the text
            // anywhere in a control's text.
            return Ui.Until(() => Ui.Find(form, c => c.Text.Contains(text)) != null, seconds);
        }

        [Fact]
        public void ConnectShowsTelemetryUntilSimulatorEndsAndFailsWithoutSimulator()
        {
            var form = Ui.LogIn();
            Feed(new[] { "1234,111,49.9608,8.6436,0,567,-890,222,Testflugzeug" });
            Ui.Click(form, "Mit MSFS 2020 verbinden");
            Assert.True(Shows(form, "MSFS 2020: Verbunden"));
            Assert.True(Shows(form, "Flugzeug: Testflugzeug\nFlughöhe: 1.234 ft  |  Über Grund: 567 ft\n"
                + "Airspeed: 111 kt  |  Groundspeed: 222 kt\nVertikalgeschwindigkeit: -890 ft/min\n"
                + "Position: 49,96080 / 8,64360\nStatus: In der Luft"));
            Assert.True(Shows(form, "MSFS wurde beendet – bitte erneut verbinden."));

            Feed(Flight(0, 0, 0), Header.Replace(",TITLE", ""));
            Ui.Click(form, "Mit MSFS 2020 verbinden");
            Assert.True(Shows(form, "SimConnect-Fehler: "));
            Ui.Click(form, "Verbindung trennen");
            // Checked at once, without pumping messages, so disconnecting must update the status
            // within the click.
            Assert.NotNull(Ui.Find(form, "MSFS 2020: Getrennt"));

            Environment.SetEnvironmentVariable("SIMCONNECT_FEED", null);
            Ui.Click(form, "Mit MSFS 2020 verbinden");
            Assert.True(Ui.Until(() => Ui.MessageBoxes.Any(m => m.StartsWith("Verbindung fehlgeschlagen:"))));
        }

        [Fact]
        public void GoodFlightIsReportedForTheTrackedAssignment()
        {
            var form = Ui.LogIn();
            // Takes off 0.3 and lands 0.6 of the way along the route; with the route 9.6 km long,
            // as the first theory case shows, that is about 2.9 km from the origin and 3.8 km from
            // the destination, both accepted here.
            Feed(Flight(0.3, 0.6, 16));
            Ui.Click(form, "Mit MSFS 2020 verbinden");
            Assert.True(Shows(form, "Teststart am passenden Flughafen erkannt – Flug läuft."));

            // No switch of assignment during the flight.
            Ui.Flights(form).SelectedIndex = 1;
            Ui.Click(form, "Aufträge aktualisieren");
            Assert.True(Shows(form, "Flugprüfung aktiv/abgeschlossen – für neue Aufträge bitte neu verbinden."));

            // Forty seconds cover the 22 one-second rows plus the upload.
            Assert.True(Shows(form, "Bericht online eingereicht – wartet auf Admin-Prüfung.", 40));
            JObject report = JObject.Parse(Ui.ServerOutput().Single(l => l.StartsWith("Flugbericht eingereicht: "))
                .Substring("Flugbericht eingereicht: ".Length));
            Assert.Equal(101, (int)report["assignment_id"]);
            Assert.Equal(Latitude(0.3), (double)report["takeoff_latitude"], 5);
            Assert.Equal(Longitude(0.3), (double)report["takeoff_longitude"], 5);
            Assert.Equal(Latitude(0.6), (double)report["landing_latitude"], 5);
            Assert.Equal(Longitude(0.6), (double)report["landing_longitude"], 5);
            Assert.Equal("Testflugzeug", (string)report["aircraft_title"]);
            // A report the server accepts leaves no file in the pending folder.
            Assert.Empty(Directory.GetFiles(Ui.PendingDirectory));
        }

        [Fact]
        public void ReportRefusedByServerStaysStored()
        {
            var form = Ui.LogIn();
            Directory.CreateDirectory(Ui.PendingDirectory);
            // Resending this stored report for #101 makes the server mark #101 SUBMITTED, so the
            // flight flown next is refused with status 409.
            File.WriteAllText(Path.Combine(Ui.PendingDirectory, "frueher.json"), "{\"assignment_id\":101}");
            Ui.Click(form, "Gespeicherte erneut senden");
            Assert.True(Ui.Until(() => Ui.MessageBoxes.Count == 1));

            Feed(Flight(0.3, 0.6, 16));
            Ui.Click(form, "Mit MSFS 2020 verbinden");
            Assert.True(Shows(form, "Bericht lokal gesichert – Server: Auftrag ist nicht mehr angenommen", 40));
            // The resent file is deleted once accepted, so the single file left is the refused
            // report of this flight.
            Assert.Single(Directory.GetFiles(Ui.PendingDirectory));
        }

        /// <summary>
        /// Each case gives the assignment index, the take-off and landing ways, the number of
        /// airborne rows and the expected verdict; distances scale with the way, so landing at −0.3
        /// is 1.3 × 9.6 ≈ 12.5 km from the destination, and with no airborne rows from 0 to 0.2 the
        /// position jumps about 1.9 km between two samples a second apart.
        /// </summary>
        [Theory]
        [InlineData(0, 1.0, 1.0, 0, "Startposition zu weit vom Startflughafen entfernt (9,6 km).")]
        [InlineData(3, 0.0, 0.0, 0, "Startflughafen ohne gültige Koordinaten – Start gesperrt.")]
        [InlineData(0, 0.0, 0.2, 0, "GPS-Daten unplausibel – Messung ignoriert.")]
        [InlineData(0, 0.0, 0.02, 3, "Zu kurze Flugphase – keine gültige Landung.")]
        [InlineData(0, 0.0, -0.3, 16, "Außenlandung / falscher Zielflughafen (12,5 km entfernt).")]
        [InlineData(1, 0.3, 0.6, 16, "Zielflughafen-Koordinaten fehlen – Flug nicht prüfbar.")]
        public void FlightCheckRejectsAndSendsNoReport(int assignment, double from, double to, int air, string verdict)
        {
            var form = Ui.LogIn();
            // Index 3 is an assignment without valid start coordinates and index 1 one without
            // destination coordinates, as the verdicts and the details test show.
            Ui.Flights(form).SelectedIndex = assignment;
            Feed(Flight(from, to, air));
            Ui.Click(form, "Mit MSFS 2020 verbinden");
            Assert.True(Shows(form, verdict, 40));
            // The pending folder may not exist, since StartServer deleted the data folder, so its
            // absence counts as empty.
            Assert.False(Directory.Exists(Ui.PendingDirectory) && Directory.GetFiles(Ui.PendingDirectory).Any());
            Assert.DoesNotContain(Ui.ServerOutput(), l => l.StartsWith("Flugbericht eingereicht"));
        }
    }
}
