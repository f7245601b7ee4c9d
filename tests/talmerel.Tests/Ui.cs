using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talmerel.Tests
{
    // Drives Form1 as a pilot does: shown in the X display, found by its texts, messages pumped on this thread,
    // against the TalmeRel server stand-in on a free loopback port and a temporary LocalApplicationData.
    static class Ui
    {
        public static readonly List<string> MessageBoxes = new List<string>();
        static readonly List<string> serverOutput = new List<string>();
        public static readonly string PendingDirectory;
        static readonly string dataHome = Path.Combine(Path.GetTempPath(), "talmerel-tests");
        static readonly int port;
        static Process server;

        /// <summary>
        /// Every test calls Ui first, so these variables are set before any Form1 exists. Because
        /// tests share the port, the variables and the feed file, parallel runs are disabled.
        /// </summary>
        static Ui()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the server can
            // bind it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("TALMEREL_API_URL", "http://127.0.0.1:" + port + "/");
            // On Unix, .NET places LocalApplicationData under XDG_DATA_HOME, which keeps stored
            // reports in this temporary folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            PendingDirectory = Path.Combine(dataHome, "TalmeRel", "PendingFlights");
        }

        // A fresh stand-in server with the data of its data.json, and no stored reports.
        public static void StartServer()
        {
            StopServer();
            if (Directory.Exists(dataHome))
                Directory.Delete(dataHome, true);
            serverOutput.Clear();
            // This walks up from the test's bin folder to the repository root. The stub must first
            // be built in Debug for net10.0.
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../../stubs/TalmeRelServer/bin/Debug/net10.0/TalmeRelServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls http://127.0.0.1:" + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The event is raised on another thread, hence the lock. Data is null at the end of
            // the stream.
            server.OutputDataReceived += (sender, e) => { lock (serverOutput) serverOutput.Add(e.Data ?? ""); };
            server.BeginOutputReadLine();
            // This waits up to 30 seconds until the port accepts connections.
            Assert.True(Until(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }, 30));
        }

        // What the server has printed so far (it prints each report that it takes).
        public static string[] ServerOutput()
        {
            lock (serverOutput)
                return serverOutput.ToArray();
        }

        public static void StopServer()
        {
            if (server == null)
                return;
            server.Kill();
            // This waits for the port to be released before the next start binds it.
            server.WaitForExit();
            server = null;
        }

        // Closes the previous test's window as a pilot does (which disconnects its simulator), then opens Form1.
        public static Form1 Start()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                open.Close();
            // This lets work posted back to the UI run on this thread whenever Until pumps
            // messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            MessageBoxes.Clear();
            var form = new Form1();
            form.Show();
            // Closes each message box that Form1 shows and keeps its text.
            var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (sender, e) =>
            {
                // This relies on private names of the Windows Forms message box implementation.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    MessageBoxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            // Disposing the timer with the form keeps it from closing boxes of a later test.
            form.Disposed += (sender, e) => closer.Dispose();
            closer.Start();
            Application.DoEvents();
            return form;
        }

        public static void EnterLogin(Form1 form, string email, string password)
        {
            // The e-mail box is the first text box without a password character.
            form.Controls.OfType<TextBox>().First(t => !t.UseSystemPasswordChar).Text = email;
            form.Controls.OfType<TextBox>().First(t => t.UseSystemPasswordChar).Text = password;
            Click(form, "Bei TalmeRel anmelden");
        }

        // Logs the sample pilot in and waits for the assignment list.
        public static Form1 LogIn()
        {
            var form = Start();
            EnterLogin(form, "pilot@talmerel.example", "flug2020");
            Assert.True(Until(() => Flights(form)?.Items.Count > 0));
            return form;
        }

        public static ListBox Flights(Form1 form)
        {
            return form.Controls.OfType<ListBox>().FirstOrDefault();
        }

        public static Control Find(Control root, Func<Control, bool> match)
        {
            if (match(root))
                return root;
            // The search is depth-first, the root before its children, and returns the first match
            // in control order.
            return root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);
        }

        public static Control Find(Control root, string textStart)
        {
            return Find(root, c => c.Text.StartsWith(textStart));
        }

        public static void Click(Control root, string buttonText)
        {
            ((Button)Find(root, c => c is Button && c.Text == buttonText)).PerformClick();
        }

        // Pumps messages until the condition holds; false after the given seconds.
        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // A condition that already holds returns true without pumping.
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
