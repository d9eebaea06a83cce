/*
 * Calls the form's steps one at a time, in process, on a temporary practice PC: finding the
 * practice code and the clinical system, spotting a session folder that cannot be moved,
 * correcting the A3 poll interval and next connection, and carrying a failed step into the log and
 * the final summary. Each test sets up files and folders, builds the form with NewForm, calls
 * steps by name and reads the fields they set. Sources are removed one at a time to walk each
 * fallback order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace DataClientUpdate.Tests
{
    /// <summary>The form's steps, each called as its Load calls it, on a temporary practice PC.</summary>
    public class StepTests
    {
        [Fact]
        public void PracticeCodeComesFromTheFirstFileThatHasIt()
        {
            using (var pc = new PracticePc())
            {
                // All three sources hold a different code, so each result shows which source is
                // read first.
                pc[@"C:\Windows\SQSHosts.ini"] = "[Hosts]\npractice_code=s9\n";
                pc[@"C:\Windows\APSClient.ini"] = "practice_code=a7\n";
                pc[@"C:\EvmeriaShared\SelvoTo\Evmeria.ini"] = "[Practice]\nPractice Code=abc12\n";
                pc.NewForm();
                pc.Call("getNatCode");
                // The code read from the file is upper-cased.
                Assert.Equal("ABC12", pc.Get<string>("NatCode"));

                File.Delete(@"C:\EvmeriaShared\SelvoTo\Evmeria.ini");
                pc.Call("getNatCode");
                Assert.Equal("A7", pc.Get<string>("NatCode"));

                File.Delete(@"C:\Windows\APSClient.ini");
                pc.Call("getNatCode");
                Assert.Equal("S9", pc.Get<string>("NatCode"));
                Assert.True(pc.Get<bool>("Result"));

                File.Delete(@"C:\Windows\SQSHosts.ini");
                pc.Call("getNatCode");
                // With no source left the code becomes unknown and Result turns false; Result
                // stayed true while any source remained.
                Assert.Equal("unknown", pc.Get<string>("NatCode"));
                Assert.False(pc.Get<bool>("Result"));
                Assert.Contains("NatCode: unknown | ", pc.Get<string>("returnMessage"));
            }
        }

        [Fact]
        public void ClinicalSystemComesFromConfigThenHostsThenFolders()
        {
            using (var pc = new PracticePc())
            {
                // The hosts file says 20, the config says 19, and two system folders exist, so
                // each removal exposes the next source.
                pc[@"C:\Windows\SQSHosts.ini"] = "ClinicalSystemsID=20\n";
                pc[@"C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini"] = "ClinicalSystemsID=19\n";
                Directory.CreateDirectory(@"C:\EvmeriaShared\SelvoTo\999EMISWEB");
                Directory.CreateDirectory(@"C:\EvmeriaShared\SelvoTo\999IM1IPSVISION");
                pc.NewForm();
                pc.Call("getClinSys");
                // The config file wins over the hosts file.
                Assert.Equal(19, pc.Get<int>("ClinSysID"));
                Assert.Equal("TPP SystmOne", pc.Get<string>("ClinSysName"));

                File.Delete(@"C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini");
                pc.Call("getClinSys");
                Assert.Equal("EMIS Web", pc.Get<string>("ClinSysName"));

                File.Delete(@"C:\Windows\SQSHosts.ini");
                pc.Call("getClinSys");
                // With both folders present, the one ending in IM1IPSVISION decides, giving ID 28.
                Assert.Equal(28, pc.Get<int>("ClinSysID"));
                Assert.Equal("INPS Vision (IM1)", pc.Get<string>("ClinSysName"));
                Assert.True(pc.Get<bool>("Result"));

                Directory.Delete(@"C:\EvmeriaShared\SelvoTo\999EMISWEB");
                Directory.Delete(@"C:\EvmeriaShared\SelvoTo\999IM1IPSVISION");
                pc.Call("getClinSys");
                // With no source left the name is UNKNOWN and Result is false.
                Assert.Equal("UNKNOWN", pc.Get<string>("ClinSysName"));
                Assert.False(pc.Get<bool>("Result"));
            }
        }

        [Fact]
        public void TechnicianOfALockedLogMeInSessionIsNamed()
        {
            using (var pc = new PracticePc())
            {
                string applet = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\LogMeIn Rescue Applet\\";
                // There are two session folders, and the step renames each one by appending its
                // own digits; the folder that stays in place holds the session log.
                Directory.CreateDirectory(applet + "LMIR0002.tmp");
                Directory.CreateDirectory(applet + "LMIR0003.tmp");
                // The target name already exists, so the folder cannot be moved, as when locked.
                Directory.CreateDirectory(applet + "LMIR0003.tmp0003");
                File.WriteAllText(applet + "LMIR0003.tmp\\session.log", "Start\nTechnicianID=17422471\n");
                try
                {
                    pc.NewForm();
                    pc.Call("GetLMISessionID");
                    Assert.Contains("LMI ID: QA | ", pc.Get<string>("returnMessage"));
                    // The folder that could be moved was renamed.
                    Assert.True(Directory.Exists(applet + "LMIR0002.tmp0002"));
                }
                finally
                {
                    foreach (string n in new[] { "LMIR0002.tmp0002", "LMIR0003.tmp", "LMIR0003.tmp0003" }) Directory.Delete(applet + n);
                    File.Delete(applet + "LMIR0003.tmp\\session.log");
                }
            }
        }

        [Fact]
        public void PollIntervalIsRaisedTo180AndNextConnectionMoved()
        {
            using (var pc = new PracticePc())
            {
                pc.NewForm();
                // 200 is already at least 180, so the INI is not flagged.
                pc.Set("A3DataClientTxt", "[A3]\r\nPollServerMinutes=200\r\n");
                pc.Call("checkA3PollInterval");
                Assert.False(pc.Get<bool>("A3DataClientRequiresUpdating"));

                // 60 is below 180, so the INI is flagged; the Port line after it shows whether
                // later lines survive the rewrite.
                pc.Set("A3DataClientTxt", "[A3]\r\nPollServerMinutes=60\r\nNextConnection=15/12/2026 10:00:00\r\nPort=80\r\n");
                pc.Call("checkA3PollInterval");
                Assert.True(pc.Get<bool>("A3DataClientRequiresUpdating"));
                pc.Call("checkA3NextConnection");
                string ini = pc.Get<string>("A3DataClientTxt");
                Assert.StartsWith("[A3]\r\nPollServerMinutes=180\r\nNextConnection=", ini);
                Assert.EndsWith("\r\nPort=80\r\n", ini);
                string next = Regex.Match(ini, "NextConnection=(.*)\r").Groups[1].Value;
                // The new NextConnection, parsed day first, must lie 30 to just under 240 minutes
                // after the old one.
                double minutes = (DateTime.ParseExact(next, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) - new DateTime(2026, 12, 15, 10, 0, 0)).TotalMinutes;
                Assert.InRange(minutes, 30, 239.99);
                Assert.True(pc.Get<bool>("Result"));
            }
        }

        [Fact]
        public void FailedStepIsMarkedListedAndFailsTheRun()
        {
            using (var pc = new PracticePc())
            {
                // The log sits beside the running test host, so it is deleted first and the
                // assertions see only this test's lines.
                string log = Application.StartupPath + "\\A3DataClientUpdate.log";
                File.Delete(log);
                pc.NewForm();
                pc.Set("showUI", true);
                // With retries at 0, WebServiceUpdate makes no retry, whereas retries=1 gave one
                // retry in the whole-run test.
                pc.Set("retries", 0);
                pc.Call("Logging", "first", "creates the log", true, false);
                // This call, with false then true, is the one whose line is marked ***FAILED***
                // and kept in errorMessages.
                pc.Call("Logging", "readA3DataClient", "ERROR: gone", false, true);
                Assert.Contains("readA3DataClient: ***FAILED*** ERROR: gone", File.ReadAllText(log));
                Assert.Contains("readA3DataClient: ***FAILED*** ERROR: gone", pc.Get<string>("errorMessages"));

                pc.Call("WebServiceUpdate");
                string[] shown = pc.Shown.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // The output ends with the overall result, then a heading, then each failed line
                // kept in errorMessages.
                Assert.EndsWith("COMPLETE!: Overall result = FAILED check log", shown[shown.Length - 3]);
                Assert.Contains("ERRORS listed above are as follows: ", shown[shown.Length - 2]);
                Assert.EndsWith("readA3DataClient: ***FAILED*** ERROR: gone", shown.Last());
            }
        }
    }
}
