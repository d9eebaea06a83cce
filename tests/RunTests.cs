/*
 * Runs the update program against a local Python HTTP server that serves a version list and
 * records the reports it receives. UpdateServer starts the script on a free loopback port and
 * writes the list into a temporary folder that the script reads. It reads the reports back as
 * tab-separated lines, and the tests route web traffic to its port as a proxy. GateTests call
 * single form steps in process, while RunTests launch the copied build under Mono and check its
 * log, the INI it rewrites and the report it sends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DataClientUpdate.Tests
{
    /// <summary>The stand-in update server of stubs/, on a free port of 127.0.0.1.</summary>
    class UpdateServer : IDisposable
    {
        /// <summary>
        /// Chosen before the script starts and passed to it on its command line, so tests can point
        /// a proxy at it.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// Each server gets its own temporary folder holding the version list and the report file,
        /// and Dispose deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "a3srv-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public UpdateServer(string versions)
        {
            // The folder must exist before the Versions setter writes into it and before the
            // script is given paths inside it.
            Directory.CreateDirectory(dir);
            Versions = versions;
            string script = Path.Combine(Repo, "stubs", "update_server.py");
            // The arguments are the quoted script path, the port, the version file and the report
            // file, joined with spaces; standard error is redirected and read asynchronously so
            // the script's output does not fill an unread pipe.
            server = Process.Start(new ProcessStartInfo("python3", string.Join(" ", "\"" + script + "\"", Port, Path.Combine(dir, "versions.txt"), Path.Combine(dir, "reports.txt"))) { UseShellExecute = false, RedirectStandardError = true });
            server.BeginErrorReadLine();
            // Retries a TCP connect up to 100 times with 100 ms between tries, about 10 seconds in
            // all; the constructor returns even if the port never opens.
            for (int i = 0; i < 100 && !Listening(Port); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// This property is write-only and can be changed while the server runs, as the gate test
        /// does between two checkVersion calls.
        /// </summary>
        public string Versions
        {
            set { File.WriteAllText(Path.Combine(dir, "versions.txt"), value); }
        }

        static string Repo
        {
            get
            {
                // Climbs from the test output folder through its parents until one contains stubs,
                // and takes that folder as the repository root.
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick any free loopback port, and the listener is stopped at once
            // so the port is free again for the caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static bool Listening(int port)
        {
            // A completed connect means the script is listening, and the client is disposed
            // straight away.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>The reports received, each NatCode, ClinSysID, InstallerVersion, Result, InstallMessage.</summary>
        public string[][] Reports
        {
            get
            {
                string file = Path.Combine(dir, "reports.txt");
                // Without a report file the result is an empty array, so a test's Single() fails
                // when nothing was reported; otherwise each line splits on tabs into the five
                // fields above.
                return File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split('\t')).ToArray() : new string[0][];
            }
        }

        public void Dispose()
        {
            // Waits for the killed script to exit before the folder holding its files is deleted.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>The checkVersion gates and the A3 stop, called on the form against the stand-in server.</summary>
    public class GateTests
    {
        [Fact]
        public void PilotAndQaGatesLetTheUpdateGoOn()
        {
            using (var pc = new PracticePc())
            using (var srv = new UpdateServer("LIVE-A3DataClientUpdate:0.9.0.0\nPILOT-A3DataClientUpdate:1.0.0.0\n"))
            {
                // The form's web requests go through this proxy, so they reach the server's port.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + srv.Port);
                pc.NewForm();
                Assert.True((bool)pc.Call("checkVersion"));
                Assert.True(pc.Get<bool>("pilot"));
                Assert.Contains("checkVersion: SUCCESS (PILOT)", pc.Shown);

                srv.Versions = "LIVE-A3DataClientUpdate:2.0.0.0\n";
                pc.Set("QA", true);
                Assert.True((bool)pc.Call("checkVersion"));
                Assert.Contains("checkVersion: SUCCESS (QA) | ", pc.Get<string>("returnMessage"));
                Assert.True(pc.Get<bool>("Result"));
            }
        }

        [Fact]
        public void UnreachableVersionListFailsAndQaGoesOn()
        {
            using (var pc = new PracticePc())
            {
                // Nothing listens on a port that was just freed, so fetching the version list
                // fails.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + UpdateServer.FreePort());
                pc.NewForm();
                Assert.False((bool)pc.Call("checkVersion"));
                Assert.False(pc.Get<bool>("Result"));
                Assert.Contains("checkVersion: FAILED: ", pc.Get<string>("returnMessage"));

                pc.Set("QA", true);
                Assert.True((bool)pc.Call("checkVersion"));
                Assert.Contains(". Update will continue anyway as QA parameter detected", pc.Shown);
            }
        }

        [Fact]
        public void ActiveSqsRunnerKeepsA3RunningAndFailsTheRun()
        {
            using (var pc = new PracticePc())
            {
                // These processes carry the names the form looks for; with the runner active,
                // stopA3 must refuse and leave a3 running.
                Process runner = pc.StandIn("SQSRunner"), a3 = pc.StandIn("A3DataClient");
                try
                {
                    pc.NewForm();
                    pc.Call("stopA3");
                    Assert.Contains("stopA3: Error: SQSRunner is active", pc.Shown);
                    Assert.False(pc.Get<bool>("Result"));
                    Assert.False(a3.HasExited);
                }
                finally
                {
                    // Killed in finally so that neither process outlives a failed assertion.
                    runner.Kill();
                    a3.Kill();
                }
            }
        }
    }

    /// <summary>Whole runs of the built program under Mono, hidden, against the stand-ins.</summary>
    public class RunTests
    {
        /// <summary>
        /// The sample A3 INI polls every 60 minutes, below 180, so a run that updates must rewrite
        /// it.
        /// </summary>
        const string Ini = "[Settings]\r\nServer=a3.example\r\nPollServerMinutes=60\r\nNextConnection=14/12/2026 22:30:00\r\n";

        static PracticePc SamplePc()
        {
            var pc = new PracticePc();
            // The practice code is lower case here, and the report expects it upper-cased.
            pc[@"C:\EvmeriaShared\SelvoTo\Evmeria.ini"] = "[Practice]\r\nPractice Code=b82001\r\n";
            pc[@"C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini"] = "ClinicalSystemsID=20\r\n";
            pc[PracticePc.A3Ini] = Ini;
            return pc;
        }

        /// <summary>Runs a copy of the built program in the PC's folder; returns its log.</summary>
        static string Run(PracticePc pc, int proxyPort, string args = "")
        {
            string app = Path.Combine(pc.Dir, "app");
            Directory.CreateDirectory(app);
            // Copies every file of the test output except the xUnit runner's, so the program runs
            // with its own assemblies from a folder inside the PC.
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*").Where(f => !Path.GetFileName(f).StartsWith("xunit")))
                File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
            var psi = new ProcessStartInfo("mono", Path.Combine(app, "A3DataClientUpdate.exe") + " " + args) { UseShellExecute = false, WorkingDirectory = pc.Dir, RedirectStandardError = true };
            // Under Mono, LANG sets a culture that writes dates day first, as the NextConnection
            // pattern expects; XDG_DATA_HOME moves local application data into the PC folder, and
            // http_proxy sends the program's web requests to the given port.
            psi.EnvironmentVariables["LANG"] = "en_GB.UTF-8";
            psi.EnvironmentVariables["XDG_DATA_HOME"] = pc.Dir;
            psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + proxyPort;
            using (Process p = Process.Start(psi))
            {
                p.BeginErrorReadLine();
                // Waits at most 600000 ms, ten minutes, so a hung run fails the test instead of
                // blocking it.
                Assert.True(p.WaitForExit(600000), "the run did not end");
            }
            // The program writes its log next to the exe in the copied folder.
            return pc[app + "\\A3DataClientUpdate.log"];
        }

        [Fact]
        public void ListedVersionFixesTheIniRestartsA3AndReportsSuccess()
        {
            using (var pc = SamplePc())
            using (var srv = new UpdateServer("PILOT-A3DataClientUpdate:0.9.0.0\nLIVE-A3DataClientUpdate:1.0.0.0\n"))
            {
                Process a3 = pc.StandIn("A3DataClient");
                string log = Run(pc, srv.Port);
                // HasExited is read before the kill, because Kill would make it true; the kill
                // only cleans up a process the program left running.
                bool stopped = a3.HasExited;
                if (!stopped) a3.Kill();
                Assert.True(stopped, "the A3DataClient process was not stopped");

                Assert.Contains("CheckA3Status: exe Running", log);
                Assert.Contains("startA3: Error starting A3 service. Starting processes...", log);
                string ini = pc[PracticePc.A3Ini];
                // The interval goes from 60 to 180 and NextConnection moves 30 to just under 240
                // minutes later, which can pass midnight, so the pattern allows either day.
                Assert.StartsWith("[Settings]\r\nServer=a3.example\r\nPollServerMinutes=180\r\nNextConnection=", ini);
                Assert.Matches(@"NextConnection=1[45]/12/2026 \d\d:\d\d:\d\d\r\n$", ini);
                Assert.NotEqual(Ini, ini);

                string[] report = srv.Reports.Single();
                // b82001 from the practice file comes back upper-cased, 20 comes from
                // ApUtilityConfig.ini, and the result field is true.
                Assert.Equal(new[] { "B82001", "20", "1.0.0.0 - A3DataClientUpdate", "true" }, report.Take(4));
                Assert.Contains("writeA3DataClient: Saved changes | ", report[4]);
                Assert.Contains("WebServiceN3 result: Report received: B82001 (ClinSysID 20)", log);
                Assert.EndsWith("COMPLETE!: Overall result = SUCCESS", log.TrimEnd());
            }
        }

        [Fact]
        public void UnlistedVersionChangesNothingAndReportsFailure()
        {
            using (var pc = SamplePc())
            using (var srv = new UpdateServer("LIVE-A3DataClientUpdate:2.0.0.0\nPILOT-A3DataClientUpdate:2.1.0.0\nLIVE-Other:1.0.0.0\n"))
            {
                string log = Run(pc, srv.Port);
                // A failed version check leaves the INI untouched, but a report is still sent with
                // result false.
                Assert.Equal(Ini, pc[PracticePc.A3Ini]);
                Assert.Contains("checkVersion: ***FAILED*** FAILED: this is 1.0.0.0. Latest is LIVE-A3DataClientUpdate:2.0.0.0 PILOT-A3DataClientUpdate:2.1.0.0 \n", log);
                Assert.Equal(new[] { "B82001", "20", "1.0.0.0 - A3DataClientUpdate", "false" }, srv.Reports.Single().Take(4));
                Assert.Contains("COMPLETE!: Overall result = FAILED check log", log);
            }
        }

        [Fact]
        public void UnsentReportIsRetriedAndTheRunCompletes()
        {
            using (var pc = SamplePc())
            {
                // With no server at all, retries=1 gives one retry after the first attempt: two
                // ERROR lines, a 30-second wait between them, and none left afterwards.
                string log = Run(pc, UpdateServer.FreePort(), "retries=1");
                Assert.Equal(2, log.Split('\n').Count(l => l.Contains("WebServiceN3 result: ERROR: ")));
                Assert.Contains("WebServiceN3 result: WAIT: Will try to connect again in 30 seconds", log);
                Assert.Contains("WebServiceN3 result: 0 attempt(s) remaining", log);
                Assert.Contains("COMPLETE!: Overall result = FAILED check log", log);
            }
        }
    }
}
