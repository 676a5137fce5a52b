using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the sensor stand-in on a socat pty pair whose program end is /dev/ttyUSB9.
    /// </summary>
    public sealed class Sensor : IDisposable
    {
        /// <summary>
        /// Every test uses this fixed path and port 80, which is why test parallelization is turned
        /// off for the assembly.
        /// </summary>
        public const string Port = "/dev/ttyUSB9";
        private readonly Process m_line;
        private Process m_sensor;
        private readonly List<string> m_output = new List<string>();

        public Sensor(string image, int unit = 1)
        {
            // A fresh directory per sensor keeps one run's sensor link from clashing with
            // another's.
            string dir = Path.Combine(Path.GetTempPath(), "line" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Raw mode with echo off lets bytes pass between the two ptys unchanged.
            m_line = Start("socat", "pty,raw,echo=0,link=" + dir + "/sensor pty,raw,echo=0,link=" + Port);
            // Both links must exist before the sensor script opens its end.
            Ui.WaitFor(() => File.Exists(dir + "/sensor") && File.Exists(Port), 5);
            m_sensor = Start("python3", Repo.Path("stubs/sensor/sensor.py") + " " + dir + "/sensor " +
                Repo.Path("stubs/sensor/" + image) + " " + unit);
            // The sensor's first stdout line is taken as the sign that it is ready.
            Ui.WaitFor(() => Output.Count > 0, 5);
        }

        public List<string> Output
        {
            // Output arrives on another thread, so callers get a copy taken under the lock.
            get { lock (m_output) { return new List<string>(m_output); } }
        }

        public bool Wrote(string line)
        {
            return Output.Contains(line);
        }

        /// <summary>The sensor goes away; the line stays.</summary>
        public void Stop()
        {
            // socat keeps running, so the program's port stays open while the sensor is gone, as
            // when a detector drops off the line.
            if (!m_sensor.HasExited) m_sensor.Kill();
            m_sensor.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            if (!m_line.HasExited) m_line.Kill();
            m_line.WaitForExit();
            // Kill gives socat no chance to remove its links. Deleting the port link keeps the
            // next Sensor's File.Exists wait from passing early.
            File.Delete(Port);
        }

        private Process Start(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process p = Process.Start(info);
            // Data is null when the stream ends. The handler runs off the test thread, hence the
            // lock.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_output) { m_output.Add(e.Data); } };
            // Stdout is redirected, so it has to be drained, or the child blocks once the pipe
            // fills.
            p.BeginOutputReadLine();
            return p;
        }

        public static Process Camera()
        {
            ProcessStartInfo info = new ProcessStartInfo("python3",
                "-m http.server 80 --bind 127.0.0.1 --directory " + Repo.Path("stubs/camera"));
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            Process camera = Process.Start(info);
            // Polls until the server accepts a connection on port 80.
            Ui.WaitFor(() => { try { new System.Net.Sockets.TcpClient("127.0.0.1", 80).Close(); return true; } catch { return false; } }, 10);
            return camera;
        }
    }

    public static class Repo
    {
        public static string Path(string relative)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(System.IO.Path.Combine(dir, "UserHost.sln")))
            {
                // BaseDirectory ends in '/'. Trimming it first makes GetDirectoryName go up one
                // level instead of only dropping the slash.
                dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return System.IO.Path.Combine(dir, relative);
        }
    }

    public static class Ui
    {
        /// <summary>Pumps the UI until the condition holds; false after the timeout.</summary>
        public static bool WaitFor(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                // DoEvents lets WinForms timers and events run on this thread while the test
                // waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Pump(double seconds)
        {
            // The condition never holds, so Pump always waits the full time.
            WaitFor(() => false, seconds);
        }

        public static T Get<T>(object o, string name)
        {
            // Walks up the base types, because GetField does not return private fields declared in
            // a base class.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>Answers the next message box with the given button; returns its text when shown.</summary>
        public static Func<string> AnswerMessageBox(DialogResult answer)
        {
            string shown = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            // A WinForms timer ticks on the UI thread, which MessageBox.Show's modal loop keeps
            // pumping.
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    // The box is matched by its form's type name. The timer stops at the first
                    // match, so only one box is answered.
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        shown = f.Text;
                        timer.Stop();
                        // Setting DialogResult on a modal form closes it with that result.
                        f.DialogResult = answer;
                        return;
                    }
                }
            };
            timer.Start();
            // The returned function gives null until a box has been answered.
            return () => shown;
        }
    }
}
