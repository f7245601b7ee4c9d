/*
 * Wraps one SimConnect session with MSFS that is bound to a window handle. Connect creates the
 * session. SimConnect then signals the window with SimConnectMessage, and the ReceiveMessage call
 * inside ProcessMessage is what runs the callbacks. When the open callback arrives, OnOpen
 * declares the user aircraft's variables, maps them onto AircraftData and requests them once per
 * second. Each reply becomes a FlightSnapshot raised through FlightDataReceived, and status text
 * goes out through StatusChanged. A quit, a failed setup or a failed message pump all end in
 * Disconnect, which drops and disposes the session so Connect can start over.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace talmerel
{
    public sealed class MsfsConnection : IDisposable
    {
        /// <summary>
        /// Window message id handed to SimConnect; messages with this id on the owner window need
        /// to reach ProcessMessage, or no callback ever runs.
        /// </summary>
        public const int SimConnectMessage = 0x0402;

        private SimConnect connection;
        /// <summary>
        /// Set by OnQuit so the session is disposed after ReceiveMessage returns rather than from
        /// inside its own callback.
        /// </summary>
        private bool disconnectAfterMessage;

        public bool IsConnected { get; private set; }
        /// <summary>
        /// True from Connect until OnOpen finishes, and also after a quit until the next
        /// ProcessMessage call disconnects.
        /// </summary>
        public bool IsConnecting => connection != null && !IsConnected;

        public event Action<string> StatusChanged;
        public event Action<FlightSnapshot> FlightDataReceived;

        /// <summary>
        /// Returns at once if a session already exists, even one still connecting, so restarting
        /// needs Disconnect first.
        /// </summary>
        public void Connect(IntPtr windowHandle)
        {
            if (connection != null)
            {
                return;
            }

            if (windowHandle == IntPtr.Zero)
            {
                throw new ArgumentException("Ungültiges Fenster-Handle.");
            }

            try
            {
                connection = new SimConnect(
                    "TalmeRel Connector",
                    windowHandle,
                    SimConnectMessage,
                    null,
                    0);

                // Callbacks are only dispatched during ReceiveMessage, so subscribing after
                // construction misses nothing.
                connection.OnRecvOpen += OnOpen;
                connection.OnRecvQuit += OnQuit;
                connection.OnRecvException += OnException;
                connection.OnRecvSimobjectData += OnSimobjectData;

                Notify("Verbindungsanfrage an MSFS gesendet...");
            }
            catch
            {
                // Clearing the field here keeps a later Connect from hitting the early return on a
                // broken session.
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// The variables are added in the same order as the AircraftData fields, because the reply
        /// is marshalled by position; reordering either side shifts every later value.
        /// </summary>
        private void OnOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            try
            {
                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "PLANE ALTITUDE",
                    "feet",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "AIRSPEED INDICATED",
                    "knots",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "PLANE LATITUDE",
                    "degrees",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "PLANE LONGITUDE",
                    "degrees",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                // INT32 matches the 4-byte int OnGround field, and with Pack = 1 the doubles after
                // it start right behind it, as in the definition.
                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "SIM ON GROUND",
                    "bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "PLANE ALT ABOVE GROUND",
                    "feet",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "VERTICAL SPEED",
                    "feet per minute",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "GROUND VELOCITY",
                    "knots",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                // A null unit with STRING256 fills the 256-character AircraftTitle field.
                connection.AddToDataDefinition(
                    DataDefinition.Aircraft,
                    "TITLE",
                    null,
                    SIMCONNECT_DATATYPE.STRING256,
                    0f,
                    SimConnect.SIMCONNECT_UNUSED);

                connection.RegisterDataDefineStruct<AircraftData>(DataDefinition.Aircraft);
                // Asks for the user aircraft once per second; each reply arrives in
                // OnSimobjectData under DataRequest.Aircraft.
                connection.RequestDataOnSimObject(
                    DataRequest.Aircraft,
                    DataDefinition.Aircraft,
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.SECOND,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0,
                    0,
                    0);

                // Set only after every registration succeeded, so a failed setup never reports
                // connected.
                IsConnected = true;
                Notify("MSFS 2020: Verbunden");
            }
            catch (Exception ex)
            {
                Notify($"SimConnect-Datenfehler: {ex.Message}");
                // Any failed registration tears the whole session down instead of leaving it half
                // configured.
                Disconnect();
            }
        }

        private void OnSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // Drops replies for other requests and empty payloads, as well as payloads that are
            // not an AircraftData.
            if (data.dwRequestID != (uint)DataRequest.Aircraft ||
                data.dwData == null ||
                data.dwData.Length == 0 ||
                !(data.dwData[0] is AircraftData aircraftData))
            {
                return;
            }

            // A new snapshot is built per reply. OnGround becomes true for any nonzero value. The
            // title loses its trailing NUL padding, and a null title becomes an empty string.
            FlightDataReceived?.Invoke(new FlightSnapshot
            {
                AltitudeFeet = aircraftData.AltitudeFeet,
                IndicatedAirspeedKnots = aircraftData.IndicatedAirspeedKnots,
                Latitude = aircraftData.Latitude,
                Longitude = aircraftData.Longitude,
                OnGround = aircraftData.OnGround != 0,
                HeightAboveGroundFeet = aircraftData.HeightAboveGroundFeet,
                VerticalSpeedFeetPerMinute = aircraftData.VerticalSpeedFeetPerMinute,
                GroundSpeedKnots = aircraftData.GroundSpeedKnots,
                AircraftTitle = (aircraftData.AircraftTitle ?? "").TrimEnd('\0')
            });
        }

        /// <summary>
        /// Only marks the state here; the actual Disconnect happens in ProcessMessage once
        /// ReceiveMessage has returned.
        /// </summary>
        private void OnQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            IsConnected = false;
            Notify("MSFS wurde beendet – bitte erneut verbinden.");
            disconnectAfterMessage = true;
        }

        private void OnException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            Notify($"SimConnect-Fehler: {data.dwException}");
        }

        /// <summary>
        /// Does nothing without a session. A pump failure disconnects before notifying, so
        /// StatusChanged handlers already see IsConnected as false.
        /// </summary>
        public void ProcessMessage()
        {
            if (connection == null)
            {
                return;
            }

            try
            {
                connection.ReceiveMessage();

                // Checked after ReceiveMessage because OnQuit runs inside that call.
                if (disconnectAfterMessage)
                {
                    disconnectAfterMessage = false;
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                Disconnect();
                Notify($"SimConnect-Verbindung unterbrochen: {ex.Message}");
            }
        }

        /// <summary>
        /// Can be called repeatedly. The field is cleared before Dispose, so even a throwing
        /// Dispose leaves a state from which Connect can start again.
        /// </summary>
        public void Disconnect()
        {
            IsConnected = false;
            disconnectAfterMessage = false;

            var previousConnection = connection;
            connection = null;

            if (previousConnection != null)
            {
                try
                {
                    previousConnection.Dispose();
                }
                catch
                {
                    // SimConnect might already be closed by MSFS.
                }
            }
        }

        private void Notify(string status)
        {
            StatusChanged?.Invoke(status);
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Pack = 1 gives the struct the same byte layout as the data definition, with no padding
        /// after the int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AircraftData
        {
            public double AltitudeFeet;
            public double IndicatedAirspeedKnots;
            public double Latitude;
            public double Longitude;
            public int OnGround;
            public double HeightAboveGroundFeet;
            public double VerticalSpeedFeetPerMinute;
            public double GroundSpeedKnots;

            /// <summary>
            /// SizeConst 256 matches the STRING256 size declared for TITLE.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string AircraftTitle;
        }

        /// <summary>
        /// Managed copy of one reply, with OnGround turned into a bool and the title trimmed.
        /// </summary>
        public sealed class FlightSnapshot
        {
            public double AltitudeFeet { get; set; }
            public double IndicatedAirspeedKnots { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public bool OnGround { get; set; }
            public double HeightAboveGroundFeet { get; set; }
            public double VerticalSpeedFeetPerMinute { get; set; }
            public double GroundSpeedKnots { get; set; }
            public string AircraftTitle { get; set; }
        }

        /// <summary>
        /// Identifies the variable list built in OnOpen.
        /// </summary>
        private enum DataDefinition
        {
            Aircraft = 1
        }

        /// <summary>
        /// Request id that OnSimobjectData compares against to accept a reply.
        /// </summary>
        private enum DataRequest
        {
            Aircraft = 1
        }
    }
}
