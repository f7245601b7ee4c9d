/*
 * Logs a pilot in against an HTTP API, then rebuilds the same window as a dashboard that lists
 * flight assignments, connects to the simulator through MsfsConnection and checks every telemetry
 * sample against the selected assignment's origin and destination coordinates. BtnLogin_Click
 * stores the bearer token and calls BuildDashboard, which defers LoadFlightsAsync; selecting a
 * list entry makes ShowSelectedFlight set trackedAssignment. WndProc hands simulator window
 * messages to msfs, and Msfs_FlightDataReceived runs a small state machine (waiting, in progress,
 * landed) over counters and flags that ResetFlightTracking clears. A landing inside the
 * destination radius makes QueueCompletedFlightReport write a JSON report into a local pending
 * folder and try one send. SendFlightReportAsync deletes that file only when the server answers
 * SUBMITTED, and RetryPendingAsync resends whatever files remain.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmerel
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// One client is shared by every request in the form. The base address comes from the
        /// TALMEREL_API_URL environment variable when it is set, and the relative paths used below
        /// resolve against it. The 15 second timeout surfaces as TaskCanceledException, which the
        /// login handler catches separately.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("TALMEREL_API_URL") ?? "https://talmerel.example/"),
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Bearer token from the login response. An empty value means nobody is logged in, and both
        /// LoadFlightsAsync and SendFlightReportAsync stop early on it. Going back to the login
        /// view sets it to empty again.
        /// </summary>
        private string sessionToken = "";
        private string pilotName = "";

        private TextBox txtEmail;
        private TextBox txtPassword;
        private Button btnLogin;
        private Label lblStatus;

        private Label simulatorStatus;
        private Label flightDataLabel;
        private Label flightTrackingLabel;

        /// <summary>
        /// Lives as long as the form and survives both the login and dashboard rebuilds. Its events
        /// are subscribed once in the constructor, and it is disposed in OnFormClosed.
        /// </summary>
        private readonly MsfsConnection msfs = new MsfsConnection();
        /// <summary>
        /// These two run counts reset each other: a ground sample zeroes the air count, an airborne
        /// sample zeroes the ground count, and a sample that is neither zeroes both.
        /// </summary>
        private int consecutiveAirSamples;
        private int consecutiveGroundSamples;
        /// <summary>
        /// Set only on the third or later consecutive ground sample, and only when that sample lies
        /// within AirportTestRadiusKm of the origin. Takeoff cannot be detected without it.
        /// </summary>
        private bool observedGroundBeforeTakeoff;
        /// <summary>
        /// Together with flightLanded this encodes the phase. Both false means waiting, and landed
        /// stays true until ResetFlightTracking runs. Either flag blocks a new takeoff and blocks
        /// switching to another assignment.
        /// </summary>
        private bool flightInProgress;
        private bool flightLanded;
        /// <summary>
        /// Updated on every ground sample. At takeoff it becomes the recorded takeoff position,
        /// because the sample that confirms takeoff is already in the air.
        /// </summary>
        private double lastGroundLatitude;
        private double lastGroundLongitude;
        private double takeoffLatitude, takeoffLongitude;
        private double landingLatitude, landingLongitude;
        /// <summary>
        /// Taken from the first ground sample after takeoff, so the reported landing point is where
        /// the wheels first touched. It is not the point where the third ground sample confirmed
        /// the landing.
        /// </summary>
        private double firstTouchdownLatitude, firstTouchdownLongitude;
        /// <summary>
        /// Reference position for IsPlausibleMovement. When false, the next valid sample is
        /// accepted without a speed check.
        /// </summary>
        private bool hasLastValidPosition;
        private double previousLatitude;
        private double previousLongitude;
        private DateTime previousPositionTimeUtc;
        private Button btnConnectMsfs;
        private ListBox listFlights;
        private Label lblFlightDetails;
        private Label lblFlightLoadStatus;
        private Button btnRefreshFlights;
        /// <summary>
        /// Assignment object taken from activeFlights. Null means no recording happens, although
        /// telemetry is still displayed.
        /// </summary>
        private JToken trackedAssignment;
        private JArray activeFlights = new JArray();
        /// <summary>
        /// Cumulative airborne samples since takeoff, starting at the 3 that confirmed it. Unlike
        /// consecutiveAirSamples, ground samples and in-between samples never reset it.
        /// </summary>
        private int confirmedAirSamples;

        // Student Pilot - Testflugprüfung
        private const double AirportTestRadiusKm = 5.0;
        /// <summary>
        /// A landing counts only after at least this many airborne samples. Ground contact earlier
        /// than that discards the flight as too short.
        /// </summary>
        private const int MinimumAirSamples = 15;
        /// <summary>
        /// departureUtc, arrivalUtc and flightUuid are all set at takeoff (arrival at landing) and
        /// end up in the report payload.
        /// </summary>
        private DateTime? departureUtc;
        private DateTime? arrivalUtc;
        private string flightUuid;
        private Button btnSubmitFlight;
        /// <summary>
        /// This text also acts as state. Callers test for the prefix "Landung im" to decide whether
        /// the landing hit the destination radius.
        /// </summary>
        private string routeEvaluation = "Bitte einen Auftrag auswählen.";
        private string flightAircraft = "";
        private bool reportQueued;       // Bericht einmal automatisch zur Übertragung vorgemerkt
        private bool reportSending;      // gerade in Übertragung (Guard gegen Doppelversand)

        public Form1()
        {
            // The designer values are set first. BuildLogin then overwrites the title, size and
            // colour and replaces all controls.
            InitializeComponent();

            // The handlers are attached before any Connect call, so no status or data event can
            // arrive unhandled.
            msfs.StatusChanged += Msfs_StatusChanged;
            msfs.FlightDataReceived += Msfs_FlightDataReceived;

            BuildLogin();
        }

        private void Form1_Load(object sender, EventArgs e)
        { }

        // ============================================================================
        // LOGIN BUILD
        // ============================================================================
        private void BuildLogin()
        {
            // Clearing first lets this method serve both at startup and when returning from the
            // dashboard.
            this.Controls.Clear();
            this.Text = "TalmeRel Connector 1.0";
            this.Size = new Size(1050, 740);
            this.MinimumSize = new Size(1050, 740);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(25, 35, 55);

            Label title = new Label()
            {
                Text = "TALMEREL",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 32, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(355, 100)
            };
            this.Controls.Add(title);

            Label subtitle = new Label()
            {
                Text = "FLIGHT SIMULATOR CONNECTOR",
                ForeColor = Color.LightSkyBlue,
                Font = new Font("Segoe UI", 12),
                AutoSize = true,
                Location = new Point(350, 165)
            };
            this.Controls.Add(subtitle);

            Label lblEmail = new Label()
            {
                Text = "E-Mail-Adresse",
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(330, 250)
            };
            this.Controls.Add(lblEmail);

            txtEmail = new TextBox()
            {
                Size = new Size(330, 32),
                Location = new Point(330, 275),
                Font = new Font("Segoe UI", 12)
            };
            this.Controls.Add(txtEmail);

            Label lblPassword = new Label()
            {
                Text = "Passwort",
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(330, 325)
            };
            this.Controls.Add(lblPassword);

            txtPassword = new TextBox()
            {
                Size = new Size(330, 32),
                Location = new Point(330, 350),
                Font = new Font("Segoe UI", 12),
                UseSystemPasswordChar = true
            };
            this.Controls.Add(txtPassword);

            btnLogin = new Button()
            {
                Text = "Bei TalmeRel anmelden",
                Size = new Size(330, 45),
                Location = new Point(330, 410),
                BackColor = Color.FromArgb(30, 140, 230),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnLogin.FlatAppearance.BorderSize = 0;
            btnLogin.Click += BtnLogin_Click;
            this.Controls.Add(btnLogin);

            lblStatus = new Label()
            {
                Text = "Bitte mit deinem TalmeRel-Konto anmelden.",
                ForeColor = Color.LightGray,
                AutoSize = true,
                Location = new Point(330, 475),
                MaximumSize = new Size(450, 0)
            };
            this.Controls.Add(lblStatus);

            // Pressing Enter in either text box triggers the login click.
            this.AcceptButton = btnLogin;
        }

        /// <summary>
        /// Posts the credentials as JSON. On success it stores the token and username, clears the
        /// password and switches to the dashboard. Every exception is caught so that none escapes
        /// this async void handler.
        /// </summary>
        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            // The email is trimmed, but the password is sent exactly as typed.
            string email = txtEmail.Text.Trim();
            string password = txtPassword.Text;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                SetStatus("Bitte E-Mail und Passwort eingeben.", Color.Orange);
                return;
            }

            // Disabling the button during the awaits prevents a second, overlapping login request.
            btnLogin.Enabled = false;
            btnLogin.Text = "Verbindung wird hergestellt...";
            SetStatus("TalmeRel-Server wird kontaktiert...", Color.LightSkyBlue);

            try
            {
                var payload = new { email, password };
                string json = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await httpClient.PostAsync("api/login.php", content))
                {
                    string responseText = await response.Content.ReadAsStringAsync();
                    // The body is parsed before the status check so that an error response can
                    // still supply its "error" text. A non-JSON body throws a JsonException
                    // subclass, which is caught below.
                    JObject body = JObject.Parse(responseText);

                    if (!response.IsSuccessStatusCode)
                    {
                        string message = (string)body["error"] ?? "Anmeldung fehlgeschlagen.";
                        SetStatus(message, Color.Orange);
                        return;
                    }

                    string token = (string)body["token"];
                    JToken user = body["user"];
                    // A usable reply needs a non-blank token and a "user" value that is a JSON
                    // object. Anything else keeps the login view.
                    if (string.IsNullOrWhiteSpace(token) || user == null || user.Type != JTokenType.Object)
                    {
                        SetStatus("Ungültige Serverantwort.", Color.Orange);
                        return;
                    }

                    sessionToken = token;
                    // Falls back to "Pilot" when the user object has no username.
                    pilotName = (string)user["username"] ?? "Pilot";
                    txtPassword.Clear();
                    // BuildDashboard replaces the login controls. The finally block below still
                    // runs afterwards.
                    BuildDashboard();
                }
            }
            catch (HttpRequestException)
            {
                SetStatus("Keine Verbindung zum TalmeRel-Server.", Color.Orange);
            }
            catch (TaskCanceledException)
            {
                SetStatus("Zeitüberschreitung bei der Verbindung.", Color.Orange);
            }
            catch (JsonException)
            {
                SetStatus("Ungültige JSON-Antwort vom Server.", Color.Orange);
            }
            catch (Exception)
            {
                SetStatus("Ein unerwarteter Fehler ist aufgetreten.", Color.Orange);
            }
            finally
            {
                // Guards against touching the button once it has been disposed, because this block
                // also runs after a successful switch to the dashboard.
                if (!btnLogin.IsDisposed)
                {
                    btnLogin.Enabled = true;
                    btnLogin.Text = "Bei TalmeRel anmelden";
                }
            }
        }

        /// <summary>
        /// Writes only to the login view's status label.
        /// </summary>
        private void SetStatus(string message, Color color)
        {
            lblStatus.Text = message;
            lblStatus.ForeColor = color;
        }

        // ============================================================================
        // WINDOWS MESSAGE LOOP FÜR SIMCONNECT
        // ============================================================================
        protected override void WndProc(ref Message m)
        {
            // The form handle is given to msfs.Connect. Window messages carrying
            // MsfsConnection.SimConnectMessage are handed to msfs for processing, and every
            // message, including those, still reaches base.WndProc.
            if (m.Msg == MsfsConnection.SimConnectMessage)
            {
                msfs.ProcessMessage();
            }
            base.WndProc(ref m);
        }

        // ============================================================================
        // EVENT HANDLERS
        // ============================================================================
        private void Msfs_StatusChanged(string message)
        {
            // Status changes that arrive while the login view is shown are dropped.
            if (simulatorStatus == null || simulatorStatus.IsDisposed)
                return;

            simulatorStatus.Text = message;
            // Any state that is neither connected nor connecting clears flight tracking. A drop
            // mid-flight therefore discards the flight, while a report file already written stays
            // on disk.
            if (!msfs.IsConnected && !msfs.IsConnecting)
            {
                ResetFlightTracking(true);
            }

            simulatorStatus.ForeColor = msfs.IsConnected
                ? Color.LightGreen
                : Color.Orange;

            if (btnConnectMsfs != null && !btnConnectMsfs.IsDisposed)
            {
                btnConnectMsfs.Text = msfs.IsConnected
                    ? "Verbindung trennen"
                    : "Mit MSFS 2020 verbinden";
            }
        }

        /// <summary>
        /// Per-sample pipeline. It shows the telemetry, skips tracking without an assignment or
        /// with implausible GPS, classifies the sample as ground, airborne or neither, updates the
        /// counters, then advances the waiting, in progress and landed states.
        /// </summary>
        private void Msfs_FlightDataReceived(MsfsConnection.FlightSnapshot data)
        {
            if (flightDataLabel == null || flightDataLabel.IsDisposed)
                return;

            // The de-DE culture formats numbers with "." for thousands and "," for decimals, for
            // example 12.500 ft.
            flightDataLabel.Text = string.Format(
                CultureInfo.GetCultureInfo("de-DE"),
                "Flugzeug: {0}\n" +
                "Flughöhe: {1:N0} ft  |  Über Grund: {2:N0} ft\n" +
                "Airspeed: {3:N0} kt  |  Groundspeed: {4:N0} kt\n" +
                "Vertikalgeschwindigkeit: {5:N0} ft/min\n" +
                "Position: {6:F5} / {7:F5}\n" +
                "Status: {8}",
                string.IsNullOrWhiteSpace(data.AircraftTitle) ? "Unbekannt" : data.AircraftTitle,
                data.AltitudeFeet,
                data.HeightAboveGroundFeet,
                data.IndicatedAirspeedKnots,
                data.GroundSpeedKnots,
                data.VerticalSpeedFeetPerMinute,
                data.Latitude,
                data.Longitude,
                data.OnGround ? "Am Boden" : "In der Luft");

            // Without an assignment the counters are left untouched and only the message changes.
            if (trackedAssignment == null)
            {
                routeEvaluation = "Auftrag auswählen – keine Aufzeichnung aktiv.";
                UpdateFlightTrackingLabel(); return;
            }
            // Short-circuit order matters here. IsPlausibleMovement also stores the sample as the
            // new reference, so it runs only for coordinates that are in range.
            if (!IsValidCoordinate(data.Latitude, data.Longitude)
                || !IsPlausibleMovement(data.Latitude, data.Longitude))
            {
                routeEvaluation = "GPS-Daten unplausibel – Messung ignoriert.";
                UpdateFlightTrackingLabel(); return;
            }

            // Airborne means off the ground, above 25 ft AGL and faster than 35 kt over ground. A
            // sample such as 20 ft AGL at 80 kt is neither airborne nor a touchdown, so it falls
            // into the branch that resets both counters.
            bool airborne = !data.OnGround
                            && data.HeightAboveGroundFeet > 25.0
                            && data.GroundSpeedKnots > 35.0;
            // A touchdown needs the on-ground flag and less than 30 ft AGL.
            bool touchedDown = data.OnGround && data.HeightAboveGroundFeet < 30.0;

            if (touchedDown)
            {
                lastGroundLatitude = data.Latitude;
                lastGroundLongitude = data.Longitude;
                consecutiveGroundSamples++;
                // Only the first ground sample of a ground run after takeoff records the touchdown
                // point. Later samples in the same run leave it unchanged.
                if (flightInProgress && consecutiveGroundSamples == 1)
                {
                    firstTouchdownLatitude = data.Latitude;
                    firstTouchdownLongitude = data.Longitude;
                }
                consecutiveAirSamples = 0;

                // The origin check runs on every ground sample from the third one on, so taxiing
                // keeps re-evaluating it. For example, 4.2 km from the origin sets the flag true;
                // moving to 6.0 km clears it and shows "6,0 km".
                if (consecutiveGroundSamples >= 3 && !flightInProgress && !flightLanded)
                {
                    double startDistance;
                    // Reads origin_latitude and origin_longitude from the assignment. Missing or
                    // zero coordinates block takeoff entirely.
                    if (TryAirportDistance(trackedAssignment, "origin", data.Latitude,
                                           data.Longitude, out startDistance))
                    {
                        observedGroundBeforeTakeoff = startDistance <= AirportTestRadiusKm;
                        routeEvaluation = observedGroundBeforeTakeoff
                            ? "Startflughafen im Testradius bestätigt."
                            : string.Format(CultureInfo.GetCultureInfo("de-DE"),
                                "Startposition zu weit vom Startflughafen entfernt ({0:N1} km).",
                                startDistance);
                    }
                    else
                    {
                        observedGroundBeforeTakeoff = false;
                        routeEvaluation = "Startflughafen ohne gültige Koordinaten – Start gesperrt.";
                    }
                }
            }
            else if (airborne)
            {
                consecutiveAirSamples++;
                consecutiveGroundSamples = 0;
            }
            else
            {
                consecutiveAirSamples = 0;
                consecutiveGroundSamples = 0;
            }

            // Takeoff kommt NUR aus der Luft (GPS-Sprung darf es nicht auslösen)
            if (!flightInProgress && !flightLanded
                && observedGroundBeforeTakeoff && consecutiveAirSamples >= 3)
            {
                flightInProgress = true;
                // The cumulative count starts at 3, so 12 more airborne samples reach
                // MinimumAirSamples (15).
                confirmedAirSamples = consecutiveAirSamples;
                takeoffLatitude = lastGroundLatitude;
                takeoffLongitude = lastGroundLongitude;
                departureUtc = DateTime.UtcNow;
                arrivalUtc = null;
                // A fresh ID per takeoff. It becomes the report's client_flight_uuid and its
                // pending file name.
                flightUuid = Guid.NewGuid().ToString("D");
                flightAircraft = data.AircraftTitle ?? "";
                routeEvaluation = "Teststart am passenden Flughafen erkannt – Flug läuft.";
            }
            else if (flightInProgress)
            {
                // Counts only airborne samples. Neither ground samples nor in-between samples
                // reduce it.
                if (airborne) confirmedAirSamples++;

                // A landing needs three consecutive ground samples after at least 15 airborne
                // samples. The landing point is the first touchdown, not the current position.
                if (consecutiveGroundSamples >= 3 && confirmedAirSamples >= MinimumAirSamples)
                {
                    flightInProgress = false;
                    flightLanded = true;
                    landingLatitude = firstTouchdownLatitude;
                    landingLongitude = firstTouchdownLongitude;
                    arrivalUtc = DateTime.UtcNow;

                    double endDistance;
                    if (TryAirportDistance(trackedAssignment, "destination", landingLatitude,
                                           landingLongitude, out endDistance))
                    {
                        routeEvaluation = endDistance <= AirportTestRadiusKm
                            ? string.Format(CultureInfo.GetCultureInfo("de-DE"),
                                "Landung im Zielflughafen-Testradius ({0:N1} km). Nur lokal geprüft!", endDistance)
                            : string.Format(CultureInfo.GetCultureInfo("de-DE"),
                                "Außenlandung / falscher Zielflughafen ({0:N1} km entfernt).", endDistance);
                    }
                    else
                    {
                        routeEvaluation = "Zielflughafen-Koordinaten fehlen – Flug nicht prüfbar.";
                    }

                    // Only a landing inside the destination radius produces a report. A landing
                    // elsewhere, or missing destination coordinates, stays landed without one.
                    if (routeEvaluation.StartsWith("Landung im"))
                    {
                        QueueCompletedFlightReport();
                    }
                }
                else if (consecutiveGroundSamples >= 3 && confirmedAirSamples < MinimumAirSamples)
                {
                    // The caller's message is kept (false). The reset also clears
                    // observedGroundBeforeTakeoff and the ground count, so three new ground
                    // samples at the origin are needed before the next takeoff.
                    routeEvaluation = "Zu kurze Flugphase – keine gültige Landung.";
                    ResetFlightTracking(false);
                }
            }

            // The label and button are refreshed on every sample that got past the early returns.
            UpdateFlightTrackingLabel();
            UpdateSubmitButton();
        }

        // ---------------------------------------------------------------
        // GPS-Plausibilitätsprüfung
        // ---------------------------------------------------------------
        private bool IsPlausibleMovement(double latitude, double longitude)
        {
            // Rejects jumps faster than 0.4 km/s (1440 km/h) when the previous accepted sample is
            // less than 10 s old. For example, 1 km in 1 s is rejected. After a gap of 10 s or
            // more, any jump is accepted.
            DateTime now = DateTime.UtcNow;

            if (hasLastValidPosition)
            {
                // The 0.1 s floor avoids dividing by zero when two samples share a timestamp.
                double elapsed = Math.Max((now - previousPositionTimeUtc).TotalSeconds, 0.1);
                double speedKmPerSec = DistanceKm(previousLatitude, previousLongitude,
                                                  latitude, longitude) / elapsed;
                if (speedKmPerSec > 0.4 && elapsed < 10.0)
                    return false;
            }

            // Only accepted samples become the reference, so the sample after a rejected one is
            // still compared with the last good position.
            hasLastValidPosition = true;
            previousLatitude = latitude;
            previousLongitude = longitude;
            previousPositionTimeUtc = now;
            return true;
        }

        // ---------------------------------------------------------------
        // Koordinaten-Helfer
        // ---------------------------------------------------------------
        private static bool IsValidCoordinate(double lat, double lon)
        {
            // Rejects NaN, infinity, latitudes outside ±90 and longitudes outside ±180.
            return !double.IsNaN(lat) && !double.IsInfinity(lat)
                && !double.IsNaN(lon) && !double.IsInfinity(lon)
                && lat >= -90.0 && lat <= 90.0
                && lon >= -180.0 && lon <= 180.0;
        }

        /// <summary>
        /// Haversine great-circle distance on a 6371 km sphere. Clamping 1 - a at zero keeps
        /// rounding from feeding Sqrt a negative value. For example, 0.045° of latitude gives about
        /// 5.0 km, the test radius.
        /// </summary>
        private static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            const double toRad = Math.PI / 180.0;
            double dLat = (lat2 - lat1) * toRad;
            double dLon = (lon2 - lon1) * toRad;
            double a = Math.Pow(Math.Sin(dLat / 2.0), 2.0)
                       + Math.Cos(lat1 * toRad) * Math.Cos(lat2 * toRad)
                       * Math.Pow(Math.Sin(dLon / 2.0), 2.0);
            return 2.0 * 6371.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(Math.Max(0.0, 1.0 - a)));
        }

        /// <summary>
        /// Accepts JSON numbers, and strings parsed first with the invariant culture and then with
        /// de-DE. "52.5" parses invariantly; "52,5" fails there because NumberStyles.Float allows
        /// no thousands separator, then parses as 52.5 under de-DE. Every caller still runs
        /// IsValidCoordinate afterwards.
        /// </summary>
        private static bool TryReadCoordinate(JToken token, out double number)
        {
            number = 0;
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return false;

            try
            {
                switch (token.Type)
                {
                    case JTokenType.Float:
                    case JTokenType.Integer:
                        number = token.Value<double>();
                        return !double.IsNaN(number) && !double.IsInfinity(number);
                    case JTokenType.String:
                    {
                        string raw = token.Value<string>();
                        if (string.IsNullOrWhiteSpace(raw)) return false;
                        raw = raw.Trim();
                        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                            || double.TryParse(raw, NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out number);
                    }
                    // Booleans, objects, arrays and every other token type count as not a
                    // coordinate.
                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads prefix_latitude and prefix_longitude, such as origin_ or destination_. It rejects
        /// missing or out-of-range values, and treats exactly 0/0 as unset. Otherwise it returns
        /// the kilometres to the given position.
        /// </summary>
        private bool TryAirportDistance(JToken assignment, string prefix,
                                       double lat, double lon, out double kilometers)
        {
            kilometers = 0;
            if (assignment == null) return false;

            double aLat, aLon;
            if (!TryReadCoordinate(assignment[prefix + "_latitude"], out aLat)
                || !TryReadCoordinate(assignment[prefix + "_longitude"], out aLon)
                || !IsValidCoordinate(aLat, aLon)
                || (aLat == 0.0 && aLon == 0.0))
                return false;

            kilometers = DistanceKm(lat, lon, aLat, aLon);
            return true;
        }

        /// <summary>
        /// Applies the same acceptance rules as TryAirportDistance, but returns either display text
        /// with five decimals or a placeholder.
        /// </summary>
        private static string AirportCoordinateInfo(JToken flight, string prefix)
        {
            double lat, lon;
            if (flight == null
                || !TryReadCoordinate(flight[prefix + "_latitude"], out lat)
                || !TryReadCoordinate(flight[prefix + "_longitude"], out lon)
                || !IsValidCoordinate(lat, lon)
                || (lat == 0.0 && lon == 0.0))
            {
                return "FEHLEN / UNGUELTIG (API pruefen)";
            }

            return string.Format(CultureInfo.GetCultureInfo("de-DE"), "{0:F5} / {1:F5}", lat, lon);
        }

        private void UpdateFlightTrackingLabel()
        {
            if (flightTrackingLabel == null || flightTrackingLabel.IsDisposed)
                return;

            // Green only while landed with a "Landung im" message. Once QueueCompletedFlightReport
            // replaces that text, a landed flight shows orange. Light blue means in flight, and
            // gray means waiting.
            flightTrackingLabel.ForeColor = flightLanded
                ? (routeEvaluation.StartsWith("Landung im") ? Color.LightGreen : Color.Orange)
                : (flightInProgress ? Color.LightSkyBlue : Color.LightGray);

            flightTrackingLabel.Text = "Flugprüfung 0.8: " + routeEvaluation
                + "\n(Keine Serverfreigabe / keine Auszahlung)";
        }

        // ---------------------------------------------------------------
        // Lokales Puffer-Verzeichnis + Bericht
        // ---------------------------------------------------------------
        private string PendingDirectory
        {
            // Resolves to a TalmeRel\PendingFlights folder under the local application data
            // folder. CreateDirectory does nothing if the folder exists, so each access ensures it
            // is present.
            get
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalmeRel", "PendingFlights");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private void UpdateSubmitButton()
        {
            if (btnSubmitFlight == null || btnSubmitFlight.IsDisposed)
                return;

            // Enabled only for a landing inside the destination radius that has both timestamps
            // and an assignment, and only until a report has been queued.
            btnSubmitFlight.Enabled = flightLanded && !reportQueued
                && arrivalUtc.HasValue && departureUtc.HasValue
                && trackedAssignment != null
                && routeEvaluation.StartsWith("Landung im");
        }

        /// <summary>
        /// Builds the report once per flight, writes it to the pending folder first, then schedules
        /// exactly one automatic send. It returns silently when any guard fails.
        /// </summary>
        private void QueueCompletedFlightReport()
        {
            if (reportQueued || !departureUtc.HasValue || !arrivalUtc.HasValue
                || trackedAssignment == null
                || !routeEvaluation.StartsWith("Landung im"))
                return;

            // A missing or null assignment_id becomes 0, which suppresses the report.
            long assignmentId = ((long?)trackedAssignment["assignment_id"]) ?? 0L;
            if (assignmentId <= 0 || string.IsNullOrWhiteSpace(flightUuid))
                return;

            try
            {
                var payload = new
                {
                    assignment_id = assignmentId,
                    client_flight_uuid = flightUuid,
                    departure_utc = departureUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ",
                                       CultureInfo.InvariantCulture),
                    arrival_utc = arrivalUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ",
                                       CultureInfo.InvariantCulture),
                    takeoff_latitude = takeoffLatitude,
                    takeoff_longitude = takeoffLongitude,
                    landing_latitude = landingLatitude,
                    landing_longitude = landingLongitude,
                    aircraft_title = flightAircraft
                };

                string json = JsonConvert.SerializeObject(payload);
                // One file per flight, named after its UUID. Writing the same UUID again
                // overwrites it.
                string pendingPath = Path.Combine(PendingDirectory, flightUuid + ".json");
                File.WriteAllText(pendingPath, json, Encoding.UTF8);

                // Set only after the file write succeeds, so a failed write leaves the report
                // unqueued.
                reportQueued = true;
                routeEvaluation = "Landung erkannt – Bericht lokal gesichert; automatische Übertragung läuft.";
                UpdateFlightTrackingLabel();
                UpdateSubmitButton();

                // Sofortiger Versuch GENAU EINMAL (detached, blockiert die UI nicht)
                this.BeginInvoke(new Action(async () =>
                {
                    await SendFlightReportAsync(json, pendingPath, true);
                }));
            }
            catch (Exception ex)
            {
                // Covers serialization and file write failures. reportQueued stays false.
                routeEvaluation = "Landung erkannt, lokales Speichern fehlgeschlagen: " + ex.Message;
                UpdateFlightTrackingLabel();
                UpdateSubmitButton();
            }
        }

        private async Task SubmitFlightAsync()
        {
            // The first press queues the report, and queuing already sends once. Later presses
            // resend every pending file.
            if (!reportQueued)
            {
                QueueCompletedFlightReport();
                return;
            }
            await RetryPendingAsync();
        }

        /// <summary>
        /// Posts one stored report with the bearer token. On success it deletes the pending file;
        /// on any failure the file stays for RetryPendingAsync.
        /// </summary>
        private async Task SendFlightReportAsync(string json, string pendingPath, bool automatic = false)
        {
            // A call made while another send is running returns at once without sending.
            // RetryPendingAsync awaits each file in turn, so its own calls do not collide.
            if (reportSending) return;
            // Without a token nothing is sent and the file stays on disk.
            if (string.IsNullOrEmpty(sessionToken))
            {
                routeEvaluation = "Bericht lokal gesichert – bitte erneut anmelden und erneut senden.";
                UpdateFlightTrackingLabel();
                return;
            }

            reportSending = true;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, "api/submit-flight.php"))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    using (var res = await httpClient.SendAsync(req))
                    {
                        string body = await res.Content.ReadAsStringAsync();
                        // The body is parsed before the status check so that an "error" field can
                        // be shown. A non-JSON reply throws and lands in the catch below, keeping
                        // the file.
                        JObject data = JObject.Parse(body);

                        // Success needs both a 2xx status and "status": "SUBMITTED". Only then is
                        // the local copy removed.
                        if (res.IsSuccessStatusCode && (string)data["status"] == "SUBMITTED")
                        {
                            File.Delete(pendingPath);
                            routeEvaluation = "Bericht online eingereicht – wartet auf Admin-Prüfung.";
                            UpdateFlightTrackingLabel();
                            if (!automatic)
                                MessageBox.Show("Bericht online gespeichert. Noch keine Auszahlung.");
                        }
                        else
                        {
                            string error = (string)data["error"] ?? "Server hat Bericht abgelehnt.";
                            routeEvaluation = "Bericht lokal gesichert – Server: " + error;
                            UpdateFlightTrackingLabel();
                            if (!automatic)
                                MessageBox.Show(error + "\nLokale Kopie bleibt erhalten.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                routeEvaluation = "Bericht lokal gesichert – Übertragung fehlgeschlagen.";
                UpdateFlightTrackingLabel();
                if (!automatic)
                    MessageBox.Show("Übertragung fehlgeschlagen: " + ex.Message + "\nLokale Kopie bleibt erhalten.");
            }
            finally
            {
                // Always releases the send guard, even after an exception.
                reportSending = false;
            }
        }

        private async Task RetryPendingAsync()
        {
            // Includes files left over from earlier runs or other flights, not just the current
            // one.
            string[] files = Directory.GetFiles(PendingDirectory, "*.json");
            if (files.Length == 0)
            {
                MessageBox.Show("Keine wartenden Flugberichte vorhanden.");
                return;
            }

            foreach (string path in files)
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                // Each file is awaited before the next starts, so a failure on one file shows its
                // message and the loop then continues with the rest.
                await SendFlightReportAsync(json, path); // automatic=false: zeigt Meldung bei erneutem Fehler
            }
        }

        /// <summary>
        /// Clears all flight-phase state, but keeps trackedAssignment and the last stored
        /// coordinates. Pending files on disk are left alone. resetMessage=false keeps a message
        /// the caller has just set.
        /// </summary>
        private void ResetFlightTracking(bool resetMessage = true)
        {
            consecutiveAirSamples = 0;
            consecutiveGroundSamples = 0;
            confirmedAirSamples = 0;
            observedGroundBeforeTakeoff = false;
            flightInProgress = false;
            flightLanded = false;
            departureUtc = null;
            arrivalUtc = null;
            flightUuid = null;
            flightAircraft = "";
            reportQueued = false;
            // The next sample after a reset becomes the new plausibility reference with no speed
            // check.
            hasLastValidPosition = false;
            UpdateSubmitButton();
            if (resetMessage)
                routeEvaluation = "Wartet auf Auftrag und gültige Bodenposition.";
            UpdateFlightTrackingLabel();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the simulator connection before the base close handling.
            msfs.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Fetches the pilot's assignments with the bearer token. It refuses to replace the list
        /// while a flight is in progress or landed. Otherwise it clears tracking, refills the list
        /// and selects the first entry.
        /// </summary>
        private async Task LoadFlightsAsync()
        {
            if (string.IsNullOrEmpty(sessionToken) || btnRefreshFlights == null)
                return;

            btnRefreshFlights.Enabled = false;
            lblFlightLoadStatus.Text = "Lade Aufträge...";
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, "api/my-flights.php"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                    using (var response = await httpClient.SendAsync(request))
                    {
                        string responseText = await response.Content.ReadAsStringAsync();
                        JObject body = JObject.Parse(responseText);

                        if (!response.IsSuccessStatusCode)
                        {
                            lblFlightLoadStatus.Text = (string)body["error"] ?? "Abruf fehlgeschlagen.";
                            // A 401 overrides the server's error text with a request to log in
                            // again.
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                lblFlightLoadStatus.Text = "Sitzung abgelaufen. Bitte neu anmelden.";
                            return;
                        }

                        // A missing "flights" array, or one of another type, is treated like a
                        // malformed reply and ends in the generic failure message.
                        if (!(body["flights"] is JArray flights))
                            throw new JsonException("Flugliste fehlt.");

                        if (listFlights == null || listFlights.IsDisposed)
                            return;

                        // Nach Datenabfrage KEINEN neuen Auftrag tracken.
                        // Während eines Fluges wird nicht automatisch auf einen
                        // anderen Auftrag gewechselt.
                        if (flightInProgress || flightLanded)
                        {
                            lblFlightLoadStatus.Text = "Flugprüfung aktiv/abgeschlossen – für neue Aufträge bitte neu verbinden.";
                            return;
                        }

                        // kein Flug aktiv: alte Zuordnung löschen
                        trackedAssignment = null;
                        ResetFlightTracking(true);

                        // The ListBox entries are added in the same order as activeFlights, so
                        // ShowSelectedFlight can use the selected index directly.
                        activeFlights = flights;
                        listFlights.Items.Clear();
                        foreach (JToken flight in activeFlights)
                        {
                            // Produces entries such as "#12  AAAA → BBBB  [status]". Missing
                            // fields show as empty text.
                            listFlights.Items.Add(string.Format("#{0}  {1} → {2}  [{3}]",
                                (string)flight["assignment_id"],
                                (string)flight["origin_icao"],
                                (string)flight["destination_icao"],
                                (string)flight["status"]));
                        }

                        lblFlightLoadStatus.Text = activeFlights.Count == 0
                            ? "Keine angenommenen Aufträge vorhanden."
                            : activeFlights.Count + " Auftrag/Aufträge geladen.";
                        lblFlightDetails.Text = "Auftrag auswählen, um Details zu sehen.";
                        if (activeFlights.Count > 0)
                            listFlights.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including parse errors, lands here. The existing list stays as it
                // was.
                if (lblFlightLoadStatus != null && !lblFlightLoadStatus.IsDisposed)
                    lblFlightLoadStatus.Text = "Abruf fehlgeschlagen. Verbindung/API prüfen.";
            }
            finally
            {
                if (btnRefreshFlights != null && !btnRefreshFlights.IsDisposed)
                    btnRefreshFlights.Enabled = true;
            }
        }

        private void ShowSelectedFlight()
        {
            // Guards against an empty selection and an index outside activeFlights.
            if (listFlights == null || listFlights.SelectedIndex < 0
                || listFlights.SelectedIndex >= activeFlights.Count)
                return;

            JToken flight = activeFlights[listFlights.SelectedIndex];

            // Während eines Fluges nicht auf einen anderen Auftrag wechseln.
            if (!flightInProgress && !flightLanded)
            {
                // Tracking switches only when the assignment_id differs, so reselecting the same
                // entry keeps its state. Two entries that both lack an ID compare equal, and no
                // switch happens.
                if (trackedAssignment == null
                    || (long?)trackedAssignment["assignment_id"] != (long?)flight["assignment_id"])
                {
                    trackedAssignment = flight;
                    ResetFlightTracking(true);
                }
            }

            // The reward arrives in cents. For example, 12345 becomes 123.45 and is shown with two
            // decimals in the current culture.
            decimal cents = ((decimal?)flight["reward_pilot_cents"]) ?? 0m;
            decimal amount = cents / 100m;

            lblFlightDetails.Text = string.Format(
                "{0}\nRoute: {1} → {2}\nFlugzeug: {3}\nFracht: {4} kg\nBelohnung: {5:N2} €\nStatus: {6}\nGPS Start: {7}\nGPS Ziel: {8}",
                (string)flight["title"],
                (string)flight["origin_icao"],
                (string)flight["destination_icao"],
                (string)flight["aircraft_model"] ?? "Freie Wahl",
                (string)flight["cargo_kg"],
                amount,
                (string)flight["status"],
                AirportCoordinateInfo(flight, "origin"),
                AirportCoordinateInfo(flight, "destination"));
        }

        /// <summary>
        /// Replaces the login view with the dashboard. It assigns the fields that the handlers use
        /// and reads msfs state for the initial texts. It ends by deferring the first assignment
        /// load.
        /// </summary>
        private void BuildDashboard()
        {
            this.Controls.Clear();
            this.Text = "TalmeRel Connector - Dashboard";
            this.BackColor = Color.FromArgb(25, 35, 55);

            Label lblDashboardTitle = new Label()
            {
                Text = "TALMEREL",
                Font = new Font("Segoe UI", 28, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(40, 35)
            };
            this.Controls.Add(lblDashboardTitle);

            Label lblWelcome = new Label()
            {
                Text = "Willkommen, " + pilotName + "!",
                Font = new Font("Segoe UI", 17),
                ForeColor = Color.LightSkyBlue,
                AutoSize = true,
                Location = new Point(42, 115)
            };
            this.Controls.Add(lblWelcome);

            Label lblConnectionInfo = new Label()
            {
                Text = "TalmeRel: Angemeldet",
                Font = new Font("Segoe UI", 12),
                ForeColor = Color.LightGreen,
                AutoSize = true,
                Location = new Point(45, 185)
            };
            this.Controls.Add(lblConnectionInfo);

            simulatorStatus = new Label()
            {
                Text = msfs.IsConnected
                    ? "MSFS 2020: Verbunden"
                    : "MSFS 2020: Noch nicht verbunden",
                Font = new Font("Segoe UI", 12),
                ForeColor = msfs.IsConnected
                    ? Color.LightGreen
                    : Color.Orange,
                AutoSize = true,
                MaximumSize = new Size(880, 0),
                Location = new Point(45, 225)
            };
            this.Controls.Add(simulatorStatus);

            flightDataLabel = new Label()
            {
                Text = "Warte auf SimConnect-Telemetrie...",
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(45, 275),
                MaximumSize = new Size(505, 0)
            };
            this.Controls.Add(flightDataLabel);

            flightTrackingLabel = new Label()
            {
                Text = "Flugüberwachung: Wartet auf Bodenposition",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.LightGray,
                AutoSize = false,
                Size = new Size(510, 42),
                Location = new Point(45, 419)
            };
            this.Controls.Add(flightTrackingLabel);
            // Shows the current routeEvaluation at once instead of the placeholder text.
            UpdateFlightTrackingLabel();

            btnConnectMsfs = new Button()
            {
                Text = msfs.IsConnected
                    ? "Verbindung trennen"
                    : "Mit MSFS 2020 verbinden",
                Size = new Size(250, 45),
                Location = new Point(285, 490),
                BackColor = Color.FromArgb(30, 140, 230),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnConnectMsfs.Click += (sender, e) =>
            {
                // While connected or connecting, the button disconnects. The status handler is
                // then called by hand, and because msfs is no longer connected it also resets
                // tracking.
                if (msfs.IsConnected || msfs.IsConnecting)
                {
                    msfs.Disconnect();
                    Msfs_StatusChanged("MSFS 2020: Getrennt");
                    flightDataLabel.Text = "Warte auf SimConnect-Telemetrie...";
                    ResetFlightTracking(true);
                    return;
                }

                try
                {
                    // The form handle tells the connection where to post its window messages,
                    // which WndProc forwards to msfs.
                    msfs.Connect(this.Handle);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Verbindung fehlgeschlagen:\n" + ex.Message,
                        "TalmeRel",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            };
            this.Controls.Add(btnConnectMsfs);

            Button btnBackToLogin = new Button()
            {
                Text = "Zurück zum Login",
                Size = new Size(200, 45),
                Location = new Point(45, 490),
                BackColor = Color.FromArgb(45, 65, 90),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnBackToLogin.Click += (sender, e) =>
            {
                // Disconnects and clears the session. Nulling the telemetry fields makes later
                // simulator events return early while the login view is shown.
                msfs.Disconnect();
                ResetFlightTracking(true);
                sessionToken = "";
                pilotName = "";
                simulatorStatus = null;
                flightDataLabel = null;
                flightTrackingLabel = null;
                btnConnectMsfs = null;
                BuildLogin();
            };
            this.Controls.Add(btnBackToLogin);

            Label lblFlights = new Label()
            {
                Text = "MEINE FLUGAUFTRÄGE",
                ForeColor = Color.LightSkyBlue,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(570, 185)
            };
            this.Controls.Add(lblFlights);

            listFlights = new ListBox()
            {
                Location = new Point(570, 225),
                Size = new Size(375, 110),
                BackColor = Color.FromArgb(35, 50, 70),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                BorderStyle = BorderStyle.FixedSingle
            };
            // Every selection change, including the one made by code in LoadFlightsAsync, updates
            // the details and possibly the tracked assignment.
            listFlights.SelectedIndexChanged += (sender, e) => ShowSelectedFlight();
            this.Controls.Add(listFlights);

            lblFlightDetails = new Label()
            {
                Text = "Aufträge werden geladen...",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                AutoSize = false,
                Size = new Size(375, 190),
                Location = new Point(570, 343)
            };
            this.Controls.Add(lblFlightDetails);

            lblFlightLoadStatus = new Label()
            {
                Text = "",
                ForeColor = Color.LightGray,
                AutoSize = false,
                Size = new Size(375, 38),
                Location = new Point(570, 575)
            };
            this.Controls.Add(lblFlightLoadStatus);

            btnRefreshFlights = new Button()
            {
                Text = "Aufträge aktualisieren",
                Size = new Size(200, 40),
                Location = new Point(570, 532),
                BackColor = Color.FromArgb(30, 140, 230),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // A manual refresh. While a flight is active or landed, LoadFlightsAsync leaves the
            // list unchanged.
            btnRefreshFlights.Click += async (sender, e) => await LoadFlightsAsync();
            this.Controls.Add(btnRefreshFlights);

            btnSubmitFlight = new Button()
            {
                Text = "Flugbericht (automatisch)",
                Size = new Size(210, 38),
                Location = new Point(570, 617),
                BackColor = Color.FromArgb(40, 125, 95),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Manuelles Senden ist nur noch Reserve/Test.
            // Der normale Versand erfolgt automatisch nach der Landung.
            btnSubmitFlight.Click += async (sender, e) => await SubmitFlightAsync();
            this.Controls.Add(btnSubmitFlight);
            // Sets the initial enabled state from the current flight state instead of the button's
            // default.
            UpdateSubmitButton();

            Button btnRetryPending = new Button()
            {
                Text = "Gespeicherte erneut senden",
                Size = new Size(210, 38),
                Location = new Point(790, 617),
                BackColor = Color.FromArgb(45, 65, 90),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Works regardless of flight state and resends every file in the pending folder.
            btnRetryPending.Click += async (sender, e) => await RetryPendingAsync();
            this.Controls.Add(btnRetryPending);

            // Deferred through BeginInvoke so the assignment load starts after the dashboard is
            // built and the calling handler has returned.
            this.BeginInvoke(new Action(async () =>
            {
                await LoadFlightsAsync();
            }));
        }

    }
}
