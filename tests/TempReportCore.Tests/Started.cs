using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace TempReportCore.Tests
{
    /// <summary>
    /// A program the test starts and kills: the gateway stand-in, socat or mosquitto.
    /// </summary>
    sealed class Started : IDisposable
    {
        readonly Process process;
        readonly List<string> output = new List<string>();
        readonly List<string> files = new List<string>();

        public Started(string program, string arguments)
        {
            process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Output events arrive on threads other than the test's, so both streams share one
            // lock. Null data marks the end of a stream and is not kept.
            DataReceivedEventHandler keep = (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>The stand-in in a mode, reading the given input; it is ready once it says so.</summary>
        public static Started StandIn(string mode, string input, string argument = "")
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, input);
            string exe = Path.Combine(Path.GetDirectoryName(typeof(Started).Assembly.Location), "GatewayStandIn.exe");
            var standIn = new Started("mono", string.Format("\"{0}\" {1} \"{2}\" {3}", exe, mode, file, argument));
            standIn.files.Add(file);
            if (!Until(() => standIn.Lines.Any(l => l.Contains("ready")), 20000))
                throw new Exception("The stand-in did not start: " + string.Join("\n", standIn.Lines));
            return standIn;
        }

        /// <summary>A socat pseudo-terminal pair: the device link, and the other end for the stand-in.</summary>
        public static Started PseudoTerminal(string device, string otherEnd)
        {
            var socat = new Started("socat", string.Format("PTY,link={0},raw,echo=0 PTY,link={1},raw,echo=0", device, otherEnd));
            // Both link paths are recorded, so Dispose removes them after socat is killed.
            socat.files.AddRange(new[] { device, otherEnd });
            if (!Until(() => File.Exists(device) && File.Exists(otherEnd), 10000)) throw new Exception("socat made no pseudo-terminal");
            return socat;
        }

        /// <summary>Debian's mosquitto on 127.0.0.1:1883, when nothing listens there yet.</summary>
        public static Started Broker()
        {
            // When something already listens on port 1883, null is returned and that broker is
            // used as is; a using block accepts the null.
            if (Listens(1883)) return null;
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "listener 1883 127.0.0.1\nallow_anonymous true\n");
            var broker = new Started("mosquitto", "-c " + config);
            broker.files.Add(config);
            if (!Until(() => Listens(1883), 10000)) throw new Exception("mosquitto did not start");
            return broker;
        }

        static bool Listens(int port)
        {
            try
            {
                // A successful connect means something listens there. A refused connect raises
                // SocketException, which is caught below.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public string[] Lines
        {
            // Returns a copy, so callers can search it while the output handlers keep adding
            // lines.
            get { lock (output) return output.ToArray(); }
        }

        public void Prompt(IEnumerable<byte> prompt)
        {
            // The bytes are sent as hex pairs separated by spaces; for example, 1B 01 gives the
            // line "prompt 1B 01".
            process.StandardInput.WriteLine("prompt " + BitConverter.ToString(prompt.ToArray()).Replace('-', ' '));
            process.StandardInput.Flush();
        }

        public static bool Until(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            // The condition is tested before any wait, so a condition already true returns at
            // once. Otherwise it is tested again every 100 ms until the limit passes.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            try
            {
                // InvalidOperationException is caught because the process can end between the
                // check and Kill.
                if (!process.HasExited) process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            // Files are deleted even when the process could not be killed or waited for.
            foreach (string file in files) File.Delete(file);
        }
    }
}
