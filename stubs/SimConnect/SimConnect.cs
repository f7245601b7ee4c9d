// STAND-IN for Microsoft Flight Simulator 2020 and its managed SimConnect client
// (Microsoft.FlightSimulator.SimConnect), which need the running simulator and can't be had here.
// The "simulator" is a recorded flight: the CSV file named by the environment variable
// SIMCONNECT_FEED (a header of simulation-variable names, then one row per sample).
// It is replayed one row a second to a data request, and delivered as the real client
// does: a user message posted to the window, then ReceiveMessage raises the event.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { INT32, FLOAT64, STRING256 }

    public enum SIMCONNECT_PERIOD { SECOND }

    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }

    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }

    public delegate void SimConnectRecvHandler<T>(SimConnect sender, T data) where T : SIMCONNECT_RECV;

    public sealed class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        // Exception number for a simulation variable that the recorded flight does not hold.
        private const uint NameUnrecognized = 1;

        public event SimConnectRecvHandler<SIMCONNECT_RECV_OPEN> OnRecvOpen;
        public event SimConnectRecvHandler<SIMCONNECT_RECV> OnRecvQuit;
        public event SimConnectRecvHandler<SIMCONNECT_RECV_EXCEPTION> OnRecvException;
        public event SimConnectRecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA> OnRecvSimobjectData;

        private readonly IntPtr window;
        private readonly int userMessage;
        private readonly Control target;
        private readonly string[] header;
        private readonly Queue<string[]> rows = new Queue<string[]>();
        private readonly Queue<Action> messages = new Queue<Action>();
        private readonly List<KeyValuePair<int, SIMCONNECT_DATATYPE>> definition = new List<KeyValuePair<int, SIMCONNECT_DATATYPE>>();
        private Type structType;
        private System.Windows.Forms.Timer requestTimer;

        public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle hEventHandle, uint configIndex)
        {
            string feed = Environment.GetEnvironmentVariable("SIMCONNECT_FEED");
            if (string.IsNullOrEmpty(feed) || !File.Exists(feed))
            {
                throw new COMException("MSFS 2020 läuft nicht (keine Aufzeichnung in SIMCONNECT_FEED).");
            }

            string[] lines = File.ReadAllLines(feed);
            header = lines[0].Split(',');
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length > 0)
                {
                    rows.Enqueue(lines[i].Split(','));
                }
            }

            window = hWnd;
            userMessage = (int)userEventWin32;
            target = Control.FromHandle(hWnd);
            Post(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN()));
        }

        public void AddToDataDefinition(Enum defineId, string datumName, string unitsName,
            SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
        {
            int column = Array.IndexOf(header, datumName);
            if (column < 0)
            {
                Post(() => OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = NameUnrecognized }));
                return;
            }

            definition.Add(new KeyValuePair<int, SIMCONNECT_DATATYPE>(column, datumType));
        }

        public void RegisterDataDefineStruct<T>(Enum defineId)
        {
            structType = typeof(T);
        }

        public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId,
            SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
        {
            uint request = Convert.ToUInt32(requestId);
            requestTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            requestTimer.Tick += (sender, e) =>
            {
                if (rows.Count == 0)
                {
                    requestTimer.Stop();
                    Post(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
                    return;
                }

                object data = Pack(rows.Dequeue());
                Post(() => OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
                {
                    dwRequestID = request,
                    dwData = new[] { data }
                }));
            };
            requestTimer.Start();
        }

        // Lays the row's values out in definition order as SimConnect does
        // (INT32 4 bytes, FLOAT64 8 bytes, STRING256 256 bytes) and reads them as the registered struct.
        private object Pack(string[] row)
        {
            var bytes = new List<byte>();
            foreach (var datum in definition)
            {
                string value = row[datum.Key].Trim();
                switch (datum.Value)
                {
                    case SIMCONNECT_DATATYPE.INT32:
                        bytes.AddRange(BitConverter.GetBytes((int)double.Parse(value, CultureInfo.InvariantCulture)));
                        break;
                    case SIMCONNECT_DATATYPE.FLOAT64:
                        bytes.AddRange(BitConverter.GetBytes(double.Parse(value, CultureInfo.InvariantCulture)));
                        break;
                    case SIMCONNECT_DATATYPE.STRING256:
                        var text = new byte[256];
                        Encoding.ASCII.GetBytes(value, 0, Math.Min(value.Length, 255), text, 0);
                        bytes.AddRange(text);
                        break;
                }
            }

            // A datum left out of the definition leaves its place in the struct zero.
            var block = new byte[Math.Max(bytes.Count, Marshal.SizeOf(structType))];
            bytes.CopyTo(block);
            IntPtr buffer = Marshal.AllocHGlobal(block.Length);
            try
            {
                Marshal.Copy(block, 0, buffer, block.Length);
                return Marshal.PtrToStructure(buffer, structType);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // Queues a message and posts the user message to the window, whose WndProc then calls ReceiveMessage.
        private void Post(Action message)
        {
            messages.Enqueue(message);
            target.BeginInvoke(new Action(() =>
            {
                Message m = Message.Create(window, userMessage, IntPtr.Zero, IntPtr.Zero);
                target.WindowTarget.OnMessage(ref m);
            }));
        }

        public void ReceiveMessage()
        {
            if (messages.Count > 0)
            {
                messages.Dequeue()();
            }
        }

        public void Dispose()
        {
            requestTimer?.Dispose();
            messages.Clear();
            rows.Clear();
        }
    }
}
