/*
 * Shared fixtures for the tests. Stub uses environment variables to redirect the application's
 * Wi-Fi source and settings folder into a per-process temporary folder, and rewrites the Wi-Fi
 * file from a sample. Ui reaches private fields and methods by reflection, pumps the message loop
 * until a condition holds, and watches modal windows with a timer. SpeedServer runs a Python
 * speed-test script on a free loopback port for the life of a test. Tests call Stub.Write before
 * creating any form, so the static constructor has set the variables first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The windows share one X display and one message loop per thread: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MesureWifi.Tests
{
    /// <summary>The Wi-Fi stand-in's file (the shipped sample, edited per test) and a private settings folder.</summary>
    static class Stub
    {
        /// <summary>
        /// The folder name includes the process id, so separate test processes do not share files.
        /// It holds the Wi-Fi file and, under XDG_CONFIG_HOME, the settings folder.
        /// </summary>
        static readonly string dir = Path.Combine(Path.GetTempPath(), "mesurewifi-tests-" + Process.GetCurrentProcess().Id);
        static readonly string[] sample = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.txt"));

        /// <summary>
        /// Runs on the first use of Stub, so the variables are set before application code reads
        /// them, as long as each test touches Stub before creating a form.
        /// </summary>
        static Stub()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("WLANAPI_STUB", Path.Combine(dir, "wifi.txt"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        /// <summary>
        /// Where the application is expected to write its settings under the redirected
        /// XDG_CONFIG_HOME; the settings test compares this file before and after a save.
        /// </summary>
        public static string SettingsFile { get { return Path.Combine(dir, "MesureWifi", "reglages.txt"); } }

        /// <summary>Writes the sample without the lines that drop matches, then the extra lines.</summary>
        public static void Write(Func<string, bool> drop = null, params string[] extra)
        {
            // Example: Write(l => l.StartsWith("connection")) writes the sample minus its
            // connection lines, and Write(null, "denied") keeps the whole sample and appends
            // denied.
            File.WriteAllLines(Path.Combine(dir, "wifi.txt"), sample.Where(l => drop == null || !drop(l)).Concat(extra));
        }
    }

    static class Ui
    {
        /// <summary>
        /// Spins the message loop with DoEvents every 20 ms until the condition holds or the time
        /// runs out. The final assertion turns a timeout into a test failure instead of a silent
        /// return.
        /// </summary>
        public static void Pump(Func<bool> until, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (!until() && sw.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(until(), "still waiting after " + seconds + " s");
        }

        public static T Get<T>(object o, string field)
        {
            // Finds only non-public instance fields. A wrong name yields a null FieldInfo and then
            // a NullReferenceException; a wrong T gives an InvalidCastException.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            // Matches public or non-public instance methods, including inherited protected
            // handlers such as OnColumnClick. Returns whatever the method returns, e.g. the Task
            // from Scan.
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(o, args);
        }

        /// <summary>The main window on the stand-in, shown, after its first scan.</summary>
        public static MainForm Open()
        {
            // Installs the Windows Forms context so that awaits inside the form resume on this
            // thread, where Pump runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var f = new MainForm();
            f.Show();
            // The scan label starting with Actualisé marks the end of the first scan.
            Pump(() => Get<Label>(f, "lblScan").Text.StartsWith("Actualisé"));
            return f;
        }

        public static void Scan(MainForm f)
        {
            var t = (Task)Call(f, "Scan");
            Pump(() => t.IsCompleted);
        }

        /// <summary>Runs open, which shows a modal window, and hands every open window to look every 100 ms.</summary>
        public static void Modal(Action open, Action<Form> look)
        {
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // The timer ticks inside the modal window's own message loop while open blocks.
                // The form list is copied first because look may close forms, which changes
                // OpenForms. look must eventually close the modal window, or open never returns.
                t.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) look(f); };
                t.Start();
                open();
            }
        }

        /// <summary>
        /// Depth-first, each parent before its children, covering every nested control.
        /// </summary>
        public static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        /// <summary>
        /// Recognises the runtime's message box window by its type name.
        /// </summary>
        public static bool IsMessageBox(Form f) { return f.GetType().Name == "MessageBoxForm"; }
    }

    /// <summary>The speed-test stand-in on a free local port.</summary>
    sealed class SpeedServer : IDisposable
    {
        readonly Process p;
        public readonly string Url;

        public SpeedServer()
        {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // Runs the script from the test output folder with the port as its only argument.
            p = Process.Start(new ProcessStartInfo("python3", "speedserver.py " + port)
                { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            // Waits up to 10 s for the port to accept a TCP connection, so no test starts before
            // the server listens.
            Ui.Pump(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10);
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port. The port is released before
            // returning, so it is free only at that moment.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Kills the server process and waits for it to exit.
        /// </summary>
        public void Dispose() { p.Kill(); p.WaitForExit(); }
    }
}
