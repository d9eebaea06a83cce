/*
 * Runs as a mostly hidden WinForms tool whose whole job happens inside the Load handler. It first
 * gathers identity data (practice code, clinical system ID, user, machine, admin rights) and
 * checks a downloaded version list to decide whether this build may act. If it may, it loads the
 * A3DataClient INI text into a shared field, raises PollServerMinutes to at least 180 and moves
 * NextConnection forward. When anything changed and the process is an administrator, it stops the
 * A3Client service and its processes, writes the text back and restarts the service. Every step
 * reports through Logging, whose summary string and Result flag are sent to a web service at the
 * end.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net;
using System.Diagnostics;
using System.Security;
using System.Data.OleDb;

namespace A3DataClientUpdate
{
    public partial class A3DataClientUpdate : Form
    {
        /// <summary>
        /// Summary sent to the web service, built by Logging from entries logged with returnToDash.
        /// It starts null, but ranAsAdmin always adds an entry before WebServiceUpdate calls
        /// Replace on it.
        /// </summary>
        private string returnMessage;
        /// <summary>
        /// Failed entries gathered by Logging, each after a dashed separator. They are written to
        /// the log once more at the end, but only when Result is false.
        /// </summary>
        private string errorMessages;
        /// <summary>
        /// Set by any argument containing "showui". When false the form stays hidden and the app
        /// exits after the web service call.
        /// </summary>
        private bool showUI = false;
        private bool pilot = false;
        /// <summary>
        /// Milliseconds that StartServiceCustom and StopService wait for each status change; 30000
        /// is 30 seconds per attempt.
        /// </summary>
        private int serviceTimeout = 30000;
        /// <summary>
        /// Overall outcome reported to the web service. Logging sets it to false on any entry with
        /// success false, and nothing sets it back to true.
        /// </summary>
        private bool Result = true;
        /// <summary>
        /// Practice code from the INI files. The literal "unknown" marks it as not found.
        /// </summary>
        private string NatCode = "unknown";
        private string userName = "unknown";
        private string machineName = "unknown";
        /// <summary>
        /// Replaced in checkVersion by the product version plus a suffix, then sent to the web
        /// service.
        /// </summary>
        private string InstallerVersion = "version unknown";
        /// <summary>
        /// Zero means no clinical system ID was found; getClinSys maps nonzero values to
        /// ClinSysName.
        /// </summary>
        private int ClinSysID = 0;
        private string ClinSysName = "unknown";
        private string SourceConfigDirValue = "NotSet";
        /// <summary>
        /// Set by any argument containing "qateam". It lets checkVersion pass whatever the version
        /// list says, and even when the download fails.
        /// </summary>
        private bool QA = false;
        /// <summary>
        /// Extra web service attempts after the first, 30 seconds apart; it can be overridden by a
        /// "retries=N" argument.
        /// </summary>
        private int retries = 10;
        /// <summary>
        /// getNatCode reads this path and the next one, plus SQSHosts_ini_location; getClinSys
        /// reads ApUtilityConfig and SQSHosts.
        /// </summary>
        private string Evmeria_ini_location = @"C:\EvmeriaShared\SelvoTo\Evmeria.ini";
        private string APSClient_ini_location = @"C:\Windows\APSClient.ini";
        private string ApUtilityConfig_ini_location = @"C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini";
        private string SQSHosts_ini_location = @"C:\Windows\SQSHosts.ini";

        /// <summary>
        /// Whole text of the A3DataClient INI. "unknown" means it was never loaded. The two check
        /// methods edit it in memory and writeA3DataClient writes it out.
        /// </summary>
        private string A3DataClientTxt = "unknown";
        /// <summary>
        /// Set by either check method when it changed A3DataClientTxt; Load only writes the file
        /// and restarts the service when this is true.
        /// </summary>
        private bool A3DataClientRequiresUpdating = false;

        /// <summary>
        /// Set by ranAsAdmin. It stays false if the role check throws.
        /// </summary>
        private bool admin = false;

        public A3DataClientUpdate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the whole workflow synchronously on the UI thread, including a three-minute sleep,
        /// so the form does not respond until it finishes. The version check gates all INI work.
        /// The final checkA3Status and WebServiceUpdate calls run either way, so a failed version
        /// check is still reported.
        /// </summary>
        private void A3DataClientUpdate_Load(object sender, EventArgs e)
        {
            //get any args AFTER the exe: name when double clicking, showUI will be passed if testing from cmd
            string ArgsUsed = "";
            // The first element is the executable path. Matching uses Contains on the lower-cased
            // text, so "/ShowUI" and "showui" both count, and each argument takes only the first
            // branch it matches.
            foreach (string arg in System.Environment.GetCommandLineArgs())
            {
                ArgsUsed = ArgsUsed + arg;
                if (arg.ToLower().Contains("showui"))
                {
                    showUI = true;
                }
                else if (arg.ToLower().Contains("qateam"))
                {
                    QA = true;
                }
                else if (arg.ToLower().Contains("retries"))
                {
                    try
                    {
                        // "retries=5" parses straight to 5. "/retries=5" leaves "/5", which fails,
                        // so the catch strips the slashed prefix instead and gets 5.
                        retries = int.Parse(arg.ToLower().Replace("retries=", ""));
                    }
                    catch
                    {
                        retries = int.Parse(arg.ToLower().Replace("/retries=", ""));
                    }
                }
            }
            // With no UI the form is hidden, minimised and iconless. Logging still fills the text
            // box and the log file.
            if (!showUI)
            {
                this.Visible = false;
                this.ShowIcon = false;
                this.WindowState = FormWindowState.Minimized;
            }
            else
            {
                this.ShowInTaskbar = true;
                this.ShowIcon = true;
                this.WindowState = FormWindowState.Normal;
            }
            // Repaints before the long blocking work starts, since the UI thread will not get
            // another chance to paint for a while.
            this.Refresh();

            //Get account details
            getNatCode();
            // Identity lookups run before the version check so they are logged and included in the
            // web service summary even when no update is allowed.
            getClinSys();
            // Logged locally only, without returnToDash, so it stays out of the web service
            // summary.
            Logging("Service timeout (ms)", serviceTimeout.ToString(), true);
            getUserName();
            getMachineName();
            // Only adds an entry when a technician ID is found; errors here are logged as success
            // and never change Result.
            GetLMISessionID();
            // Must run before the admin check below, which reads the admin field this sets.
            ranAsAdmin();

            //Optionally do version checking
            if (checkVersion())
            {
                //Get A3
                checkA3Status();

                //This is needed to allow latest version check to complete
                System.Threading.Thread.Sleep(180000);

                //Read A3 settings
                readA3DataClient();

                //Update A3 settings if needed
                if (A3DataClientTxt != "unknown")
                {
                    // Each check may rewrite part of A3DataClientTxt and set
                    // A3DataClientRequiresUpdating. Poll interval runs first, but the two edit
                    // different lines.
                    checkA3PollInterval();
                    checkA3NextConnection();
                }
                else
                {
                    // readA3DataClient has already logged the cause as a failure, so this entry
                    // only adds context to the summary.
                    Logging("A3DataClientUpdate", "No file found", false, true);
                }

                //IF there's any required updates AND we're running as admin - update
                if (A3DataClientRequiresUpdating)
                {
                    // Stopping and starting the service needs administrator rights, so without
                    // them the edited text is dropped and the run is marked failed.
                    if (admin)
                    {
                        Logging("A3DataClientUpdate", "Update required, restarting A3", true, true);
                        // The order matters: the file is written while the service and its
                        // processes are stopped, and only then restarted. stopA3 returns nothing,
                        // so writing and restarting go ahead even when stopA3 logged that it did
                        // not stop anything.
                        stopA3();
                        writeA3DataClient();
                        startA3();
                    }
                    else
                    {
                        // Logged as failure, which turns Result false.
                        Logging("A3DataClientUpdate", "ERROR: Update required but cannot stop and then start A3 (ranAsAdmin: False)", false, true);
                    }
                }
                else
                {
                    // Logged as success with returnToDash, so the summary shows that nothing
                    // changed.
                    Logging("A3DataClientUpdate", "No update required", true, true);
                }
            }

            //get new status
            checkA3Status();

            //call final web service method to return messages
            WebServiceUpdate();
        }

        /// <summary>
        /// Reports the run to the web service, retrying by recursion. Each failure logs, waits 30
        /// seconds and calls itself with one fewer retry, so retries=10 allows up to 11 attempts
        /// and about five minutes of waiting. Errors are logged as success, so a failed report
        /// never changes Result.
        /// </summary>
        private void WebServiceResultN3(string NatCode, int ClinSysID, string InstallerVersion, string InstallMessage, int numberOfRetries, bool result = true)
        {
            try
            {
                // A fresh service proxy is created on each attempt.
                DataClientUpdate.IMKeyDeliveryN3.IMKeyDeliveryService IMKeyDeliveryN3WebService = new DataClientUpdate.IMKeyDeliveryN3.IMKeyDeliveryService();
                // The summary is trimmed before sending. The reply text is logged as is.
                string answer = IMKeyDeliveryN3WebService.ReportInstallResult(NatCode, ClinSysID, InstallerVersion, result, InstallMessage.Trim());
                Logging("WebServiceN3 result", answer, true);

                // Application.Exit does not stop this thread, so the rest of WebServiceUpdate
                // still runs before the form closes.
                if (!showUI) { System.Windows.Forms.Application.Exit(); }
            }
            catch (Exception ex)
            {
                // Retries are used up: the app logs and exits when hidden, and does not call
                // itself again.
                if (numberOfRetries == 0)
                {
                    Logging("WebServiceN3 result", "ERROR: " + ex.Message, true); //keep going
                    if (!showUI) { System.Windows.Forms.Application.Exit(); }
                }
                else
                {
                    Logging("WebServiceN3 result", "ERROR: " + ex.Message, true);
                    Logging("WebServiceN3 result", "WAIT: Will try to connect again in 30 seconds", true);
                    System.Threading.Thread.Sleep(30000);
                    Logging("WebServiceN3 result", (numberOfRetries - 1) + " attempt(s) remaining", true);
                    // The assignment inside the argument passes numberOfRetries minus one to the
                    // next attempt.
                    WebServiceResultN3(NatCode, ClinSysID, InstallerVersion, InstallMessage, numberOfRetries = numberOfRetries - 1, result);
                }
            }
        }

        /// <summary>
        /// Sends the summary, then logs the overall result. Apostrophes are removed and newlines
        /// become " | ", then " END." is added: a summary of "NatCode: X | " is sent as "NatCode: X
        /// |  END.". Entries logged after the send are not part of what the web service received.
        /// </summary>
        private void WebServiceUpdate()
        {
            //call webservice to return details of this process
            WebServiceResultN3(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", retries, Result);

            // Maps the boolean's text "True" to SUCCESS and "False" to "FAILED check log".
            Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False","FAILED check log"), true);
            if (!Result)
            {
                // Repeats every failed entry from the run in one block at the end of the log.
                Logging("ERRORS listed above are as follows", errorMessages, true);
            }
            // Marks completion in the title bar; this is only visible when the UI is shown.
            this.Text = "Updating Evmeria software. Complete!";
            this.Refresh();

        }

        /// <summary>
        /// Fires on every Logging call, because each call reassigns the Text. It moves the caret to
        /// the end so the newest line stays in view. It also forces a repaint, since the busy UI
        /// thread would not repaint on its own.
        /// </summary>
        private void textBoxDetails_TextChanged(object sender, EventArgs e)
        {
            textBoxDetails.SelectionStart = textBoxDetails.Text.Length;
            textBoxDetails.ScrollToCaret();
            textBoxDetails.Refresh();
            this.Refresh();
        }

        /// <summary>
        /// Central log for every step. It appends to the text box and to a log file beside the
        /// executable. With returnToDash it also adds the entry to the web service summary, and
        /// with success false it turns Result false. When the log file does not exist yet, the
        /// entry that creates it is written with no failure marker and is not added to
        /// errorMessages, but Result still changes.
        /// </summary>
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash = false)
        {
            // Reassigning the whole Text each time raises textBoxDetails_TextChanged, which
            // scrolls to the end.
            textBoxDetails.Text = textBoxDetails.Text + DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;

            //WRITE LOG FILE
            try
            {
                // StartupPath is the executable's folder, so the log file lives next to the
                // program.
                string outputLogfile = System.Windows.Forms.Application.StartupPath + "\\A3DataClientUpdate.log";
                if (!System.IO.File.Exists(outputLogfile)) //create a new logfile
                {
                    using (StreamWriter sw = File.CreateText(outputLogfile))
                    {
                        sw.WriteLine(DateTime.Now + " - Log started");
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                    }
                }
                else //add to logfile
                {
                    using (StreamWriter sw = File.AppendText(outputLogfile))
                    {
                        // Only the append branch tells success from failure in the file.
                        if (success)
                        {
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                        }
                        else
                        {
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                            // Failed entries are also kept in memory so WebServiceUpdate can list
                            // them again at the end.
                            errorMessages = errorMessages + Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                        }
                    }
                }
            }
            catch
            {
                //fail silently
            }

            // Summary entries longer than 201 characters are cut to 200 plus "...": a
            // 250-character message adds 203 characters, while a 201-character message is kept
            // whole.
            if (returnToDash) { 
                //Add to the end of the web service string, but cut down if needed
                if (messageStr.Length > 201) {
                    messageStr = messageStr.Substring(0, 200) + "...";
                }
              returnMessage = returnMessage + eventStr + ": " + messageStr + " | ";
              if (messageStr.Length > 3980) messageStr = messageStr.Substring(0, 3980);
            }
            // A single failed entry anywhere makes the whole run report FAILED; no path sets
            // Result back to true.
            if (!success) {
                Result = false;
            }               
        }
                

        /// <summary>
        /// Decides whether this build may change anything. It downloads a text list and passes if
        /// the list contains "PILOT-A3DataClientUpdate:" or "LIVE-A3DataClientUpdate:" followed by
        /// this product version. Matching is by substring anywhere in the list. With the QA flag it
        /// passes anyway. Otherwise it logs every line that mentions A3DataClientUpdate as the
        /// latest and returns false. A download error returns false unless QA is set.
        /// </summary>
        private bool checkVersion()
        {
            try
            {
                // Set before the download so the web service report carries the version even if
                // the check fails.
                InstallerVersion = Application.ProductVersion + " - A3DataClientUpdate";
                Logging("Version running",Application.ProductVersion, true);
                // Any network or HTTP error here throws and lands in the catch below.
                WebClient client = new WebClient();
                Byte[] pageData = client.DownloadData("http://updates.example/EvmeriaIMWebsite/Installers/EvmeriaIMUpdateVersions.txt");
                // The bytes are decoded as UTF-8 before the substring checks.
                string pageHtml = Encoding.UTF8.GetString(pageData);

                // PILOT is tested before LIVE, so a version listed under both is logged as pilot.
                if (pageHtml.Contains("PILOT-A3DataClientUpdate:" + Application.ProductVersion))
                {
                    pilot = true;
                    Logging("checkVersion", "SUCCESS (PILOT)", true, true);
                    return true;
                }
                else if (pageHtml.Contains("LIVE-A3DataClientUpdate:" + Application.ProductVersion))
                {
                    pilot = false;
                    Logging("checkVersion", "SUCCESS", true, true);
                    return true;
                }
                else if (QA) //patch to ignore everything if QA team
                {
                    // QA passes without a matching version line; this is logged as success, so
                    // Result is unchanged.
                    Logging("checkVersion", "SUCCESS (QA)", true, true);
                    return true; //allow testing of versions other than live one
                }

                //or rubbish so latest cannot be found
                string latest = "";
                // Gathers every line naming A3DataClientUpdate, joined with spaces, so the failure
                // message shows all listed versions.
                using (System.IO.StringReader reader = new System.IO.StringReader(pageHtml))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("A3DataClientUpdate:")) { latest = latest + line + " "; }
                    }
                }

                // Both messages are logged as failures with returnToDash, so Result turns false
                // and the summary explains why.
                if (String.IsNullOrEmpty(latest)) { Logging("checkVersion", "FAILED: this is " + Application.ProductVersion + ". Latest was not found", false, true); }
                else { Logging("checkVersion", "FAILED: this is " + Application.ProductVersion + ". Latest is " + latest, false, true); }
                return false;
            }
            catch (Exception ex)
            {
                // Passing here still logs a failure, so Result ends false even though the update
                // goes ahead.
                if (QA)
                {
                    Logging("checkVersion", "FAILED: " + ex.Message + ". Update will continue anyway as QA parameter detected", false, true);
                    return true; //allow if can't get external version file
                }
                else
                {
                    Logging("checkVersion", "FAILED: " + ex.Message, false, true);
                    return false; //disable if can't get external version file - no updates at all if website is down
                }
            }
        }

        /// <summary>
        /// Looks for a technician ID among up to 2000 numbered folders under the user's local
        /// application data. Each existing folder LMIRnnnn.tmp is renamed. Only when the rename
        /// throws is that folder's session.log read for a "TechnicianID=" line. The scan stops at
        /// the first ID found. If reading session.log throws, the outer catch ends the whole scan
        /// and logs the error as success.
        /// </summary>
        private void GetLMISessionID()
        {
            try
            {
                string lmiSessionID = "Unknown";
                string n = "0000";
                // Base folder; the numbered folder names are appended to it on each pass.
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\LogMeIn Rescue Applet\\";
                for (int i = 0; i < 2000; i++)
                {
                    try
                    {

                        // Pads the counter to four digits: 7 gives "0007", 42 gives "0042", 123
                        // gives "0123" and 1500 stays "1500".
                        if (i < 10)
                        {
                            n = "000" + Convert.ToString(i);
                        }
                        else if (i < 100)
                        {
                            n = "00" + Convert.ToString(i);
                        }
                        else if (i < 1000)
                        {
                            n = "0" + Convert.ToString(i);
                        }
                        else
                        {
                            n = Convert.ToString(i);
                        }

                        // Folders that do not exist are skipped without error.
                        if (Directory.Exists(folder + "LMIR" + n + ".tmp"))
                        {
                            // A folder that can be moved is renamed, e.g. LMIR0003.tmp becomes
                            // LMIR0003.tmp0003, and is not read. Only a folder whose move throws
                            // reaches the catch that reads it.
                            Directory.Move(folder + "LMIR" + n + ".tmp", folder + "LMIR" + n + ".tmp" + n);
                        }
                    }
                    catch
                    {
                        //get LMIR session ID
                        string[] LMIRLines = System.IO.File.ReadAllLines(folder + "LMIR" + n + ".tmp" + "\\session.log");
                        // Only the first line containing the key is used.
                        foreach (string line in LMIRLines)
                        {
                            if (line.Contains("TechnicianID="))
                            {
                                // 13 is the length of "TechnicianID=", so a line ending
                                // "TechnicianID=123" yields "123".
                                lmiSessionID = line.Substring(line.IndexOf("TechnicianID=") + 13);
                                break;
                            }
                        }
                    }

                    // Stops the scan as soon as one ID is found.
                    if (lmiSessionID != "Unknown")
                        break;
                }
                if (lmiSessionID != "Unknown")
                {
                    // Replaces known numeric IDs with labels through chained substring
                    // replacements applied in order. An ID not in the chain stays numeric.
                    lmiSessionID = lmiSessionID.Replace("10952435", "Admin").Replace("10842799", "ROBIN HALE").Replace("10142802", "DEVELOPMENT").Replace("10842855", "CASEY NORTH").Replace("10842831", "PAT WELLS").Replace("10842857", "JORDAN REEVE").Replace("15569267", "UNKNOWN").Replace("17422470", "TERRY OAKS").Replace("17422469", "SIMON FROST").Replace("17422458", "NICK BRAY").Replace("15301079", "MARK STONE").Replace("15569355", "TOM ASHER").Replace("10842870", "GREG HOLT").Replace("10842881", "IAN VALE").Replace("17422471", "QA").Replace("10842860", "CARL DUNN").Replace("10842889", "NEIL BROOK").Replace("10842839", "PAUL REED").Replace("15569267", "ADAM CROSS").Replace("17422458", "LUKE SHARPE").Replace("10842870", "GREG HOLT");
                    // Sent to the summary so the report shows which technician was connected.
                    Logging("LMI ID", lmiSessionID, true, true);
                }
            }
            catch (Exception ex)
            {
                // Logged as success, so a missing or unreadable folder never fails the run.
                Logging("LMI ID", ex.Message, true);
            }
        }

        /// <summary>
        /// Finds the clinical system ID in three stages, each tried only while the ID is still 0:
        /// ApUtilityConfig.ini, then SQSHosts.ini, then marker directories. The ID is then mapped
        /// to a name. A zero ID is the only case logged as failure and sent to the summary.
        /// </summary>
        private void getClinSys()
        {
            ClinSysID = 0;
            string LookInFile = "unknown";

            LookInFile = ApUtilityConfig_ini_location;
            // Within one file the last matching line wins. Keys are matched case-insensitively, so
            // "ClinicalSystemsID=21" gives 21. A value that cannot be parsed throws into the
            // catch, which logs it as success.
            try { if (System.IO.File.Exists(LookInFile)) { using (System.IO.StreamReader fileInfo = new System.IO.StreamReader(LookInFile)) { string temp; while ((temp = fileInfo.ReadLine()) != null) { if (temp.ToLower().Contains("clinicalsystemsid=")) { ClinSysID = int.Parse(temp.ToLower().Replace("clinicalsystemsid=", "")); } } } if (ClinSysID == 0) { Logging("ClinSysID", "Not found in " + LookInFile, true); } else { Logging("ClinSysID", "Obtained from " + LookInFile, true); } } else { Logging("ClinSysID", "Could not obtain from " + LookInFile + " - file not found", true); } }catch (Exception ex){ Logging("ClinSysID", "Could not obtain from " + LookInFile + " - " + ex.Message, true); }

            LookInFile = SQSHosts_ini_location;
            // Skipped entirely when the first file already gave a nonzero ID.
            try { if (ClinSysID == 0) { if (System.IO.File.Exists(LookInFile)) { using (System.IO.StreamReader fileInfo = new System.IO.StreamReader(LookInFile)) { string temp; while ((temp = fileInfo.ReadLine()) != null) { if (temp.ToLower().Contains("clinicalsystemsid=")) { ClinSysID = int.Parse(temp.ToLower().Replace("clinicalsystemsid=", "")); } } } if (ClinSysID == 0) { Logging("ClinSysID", "Not found in " + LookInFile, true); } else { Logging("ClinSysID", "Obtained from " + LookInFile, true); } } else { Logging("ClinSysID", "Could not obtain from " + LookInFile + " - file not found", true); } } } catch (Exception ex) { Logging("ClinSysID", "Could not obtain from " + LookInFile + " - " + ex.Message, true); }

            // Every marker directory is checked and each match overwrites the last, so when
            // several exist the last one listed wins. For example, 999EMISWEB and 999IM1WEB
            // together give 27.
            if (ClinSysID == 0)
            {
                if (System.IO.Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999EMISWEB")) { ClinSysID = 21; }
                if (System.IO.Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999TPPSYSTMONE")) { ClinSysID = 19; }
                if (System.IO.Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999IM1WEB")) { ClinSysID = 27; }
                if (System.IO.Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999IPSVISION")) { ClinSysID = 9; }
                if (System.IO.Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999IM1IPSVISION")) { ClinSysID = 28; }
                if (ClinSysID == 0) { Logging("ClinSysID", "Not found using directory", true); } else { Logging("ClinSysID", "Obtained from directory", true); }
            }

            //convert to name
            if (ClinSysID == 0) { ClinSysName = "UNKNOWN"; }
            // IDs outside 0 to 28 match no line, so ClinSysName keeps its initial lower-case
            // "unknown".
            if (ClinSysID == 1) { ClinSysName = "EMIS LV"; }
            if (ClinSysID == 2) { ClinSysName = "EMIS GV"; }
            if (ClinSysID == 3) { ClinSysName = "EMIS PCS"; }
            if (ClinSysID == 4) { ClinSysName = "iSoft Premiere"; }
            if (ClinSysID == 5) { ClinSysName = "iSoft System 6000 (5-byte)"; }
            if (ClinSysID == 6) { ClinSysName = "iSoft Synergy"; }
            if (ClinSysID == 7) { ClinSysName = "EMIS PCS Enterprise"; }
            if (ClinSysID == 8) { ClinSysName = "Evmeria Clinical Objects"; }
            if (ClinSysID == 9) { ClinSysName = "INPS Vision LAN"; }
            if (ClinSysID == 10) { ClinSysName = "Microtest Evolution"; }
            if (ClinSysID == 11) { ClinSysName = "GPASS"; }
            if (ClinSysID == 12) { ClinSysName = "iSoft System 6000 (4-byte)"; }
            if (ClinSysID == 13) { ClinSysName = "N/A"; }
            if (ClinSysID == 14) { ClinSysName = "INPS Vision Enterprise (Hosted)"; }
            if (ClinSysID == 15) { ClinSysName = "EMIS LV Standalone"; }
            if (ClinSysID == 16) { ClinSysName = "Exeter Ascribe"; }
            if (ClinSysID == 17) { ClinSysName = "Seetec GP Enterprise"; }
            if (ClinSysID == 18) { ClinSysName = "Healthysoft Crosscare"; }
            if (ClinSysID == 19) { ClinSysName = "TPP SystmOne"; }
            if (ClinSysID == 20) { ClinSysName = "EMIS Web"; }
            if (ClinSysID == 21) { ClinSysName = "EMIS Web (Leto Enabled)"; }
            if (ClinSysID == 22) { ClinSysName = "TPP SystmOne (Server Solution)"; }
            if (ClinSysID == 23) { ClinSysName = "TPP SystmOne (Practice Solution)"; }
            if (ClinSysID == 24) { ClinSysName = "EMIS Web (ACS Enabled)"; }
            if (ClinSysID == 25) { ClinSysName = "EMIS Web (Leto PENDING)"; }
            if (ClinSysID == 26) { ClinSysName = "INPS Vision PostgreSQL"; }
            if (ClinSysID == 27) { ClinSysName = "EMIS Web (IM1)"; }
            if (ClinSysID == 28) { ClinSysName = "INPS Vision (IM1)"; }

            // A zero ID is logged as failure with returnToDash, which fails the run. A found ID is
            // only logged locally.
            if (ClinSysID == 0)
            {
                Logging("ClinSysID", ClinSysID.ToString(), false, true);
            }
            else
            {
                Logging("ClinSysID", ClinSysID.ToString(), true);
            }
        }

        /// <summary>
        /// Finds the practice code in up to three INI files, stopping at the first that yields one.
        /// Lines are lower-cased before the key is removed, so "Practice Code=A12345" becomes
        /// "a12345". The code is upper-cased to "A12345" at the end. A code that is still "unknown"
        /// fails the run.
        /// </summary>
        private void getNatCode()
        {
            NatCode = "unknown";
            string LookInFile = "unknown";

            LookInFile = Evmeria_ini_location;
            // The key here is "practice code=" with a space; the other two files use
            // "practice_code=". Within a file the last matching line wins.
            try { if (System.IO.File.Exists(LookInFile)) { System.IO.StreamReader fileInfo = new System.IO.StreamReader(LookInFile); string temp; while ((temp = fileInfo.ReadLine()) != null) { if (temp.ToLower().Contains("practice code=")) { NatCode = temp.ToLower().Replace("practice code=", ""); } } fileInfo.Close(); if (NatCode == "unknown") { Logging("getNatCode", "Not found in " + LookInFile, true); } else { Logging("getNatCode", "Obtained from " + LookInFile, true); } } else { Logging("getNatCode", "Could not obtain from " + LookInFile + " - file not found", true); } }catch (Exception ex){ Logging("NatCode", "Could not read " + LookInFile + " - " + ex.Message, true); }

            // The files are tried in order: Evmeria.ini, APSClient.ini, then SQSHosts.ini. The
            // literal value "unknown" counts as not found.
            if (NatCode == "unknown") {  //only check next one if not found
                // Reached only when the first file gave nothing.
                LookInFile = APSClient_ini_location;
                try { if (System.IO.File.Exists(LookInFile)) { System.IO.StreamReader fileInfo = new System.IO.StreamReader(LookInFile); string temp; while ((temp = fileInfo.ReadLine()) != null) { if (temp.ToLower().Contains("practice_code=")) { NatCode = temp.ToLower().Replace("practice_code=", ""); } } fileInfo.Close(); if (NatCode == "unknown") { Logging("getNatCode", "Not found in " + LookInFile, true); } else { Logging("getNatCode", "Obtained from " + LookInFile, true); } } else { Logging("getNatCode", "Could not obtain from " + LookInFile + " - file not found", true); } } catch (Exception ex) { Logging("NatCode", "Could not read " + LookInFile + " - " + ex.Message, true); }
            }

            if (NatCode == "unknown")
            {  //only check next one if not found
                LookInFile = SQSHosts_ini_location;
                try { if (System.IO.File.Exists(LookInFile)) { System.IO.StreamReader fileInfo = new System.IO.StreamReader(LookInFile); string temp; while ((temp = fileInfo.ReadLine()) != null) { if (temp.ToLower().Contains("practice_code=")) { NatCode = temp.ToLower().Replace("practice_code=", ""); } } fileInfo.Close(); if (NatCode == "unknown") { Logging("getNatCode", "Not found in " + LookInFile, true); } else { Logging("getNatCode", "Obtained from " + LookInFile, true); } } else { Logging("getNatCode", "Could not obtain from " + LookInFile + " - file not found", true); } } catch (Exception ex) { Logging("NatCode", "Could not read " + LookInFile + " - " + ex.Message, true); }
            }

            // Only a missing code goes to the summary, as a failure; a found code is logged
            // locally.
            if (NatCode == "unknown")
            {
                Logging("NatCode", NatCode, false, true);
            }
            else
            {
                // Upper-casing undoes the lower-casing done while matching the key.
                NatCode = NatCode.ToUpper();
                Logging("NatCode", NatCode, true);
            }
            
        }

        /// <summary>
        /// Records the current user name in the summary. On error the value becomes "ERROR" and the
        /// entry is logged as success without returnToDash.
        /// </summary>
        private void getUserName()
        {
            userName = "Unknown";
            try
            {
                userName = System.Environment.UserName;
                Logging("UserName", userName, true, true);
            }
            catch (Exception ex)
            {
                Logging("UserName", ex.Message, true);
                userName = "ERROR";
            }
        }

        /// <summary>
        /// Same pattern as getUserName, but for the machine name.
        /// </summary>
        private void getMachineName()
        {
            machineName = "Unknown";
            try
            {
                machineName = System.Environment.MachineName;
                Logging("machineName", machineName , true, true);
            }
            catch (Exception ex)
            {
                Logging("machineName", ex.Message, true);
                machineName = "ERROR";
            }
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role.
        /// Under UAC this reflects the current token, so an unelevated session reports False.
        /// Exceptions leave admin false and are logged as a warning, not a failure.
        /// </summary>
        private void ranAsAdmin()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                Logging("ranAsAdmin", admin.ToString(), true, true);
            }
            catch (Exception ex)
            {
                Logging("ranAsAdmin", "Warning " + ex.Message, true, true);
            }
        }

        /// <summary>
        /// Tries three ways in turn to get a file out of outputDir, ignoring each error: move it to
        /// outputDirTMP, delete it, then rename it with a .DELETE-ME suffix. Once an earlier step
        /// succeeds, the later ones find no file and their errors are swallowed.
        /// </summary>
        private void removeFile(string currentFile, string outputDir, string outputDirTMP)
        {
            try
            {
                System.IO.File.Move(outputDir + @"\" + currentFile, outputDirTMP + @"\" + currentFile);//removes the file to the temp directory
            }
            catch
            {
                //do nothing
            }
            try
            {
                System.IO.File.Delete(outputDir + @"\" + currentFile);//force removes the file
            }
            catch
            {
                //do nothing
            }
            try
            {
                System.IO.File.Move(outputDir + @"\" + currentFile, outputDir + @"\" + currentFile + ".DELETE-ME");//forced renames the file extension
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        /// Adds an allow rule giving the Everyone SID full control over the folder.
        /// ContainerInherit and ObjectInherit with NoPropagateInherit apply it to direct children
        /// only. Waits two seconds after success. Errors are logged as success.
        /// </summary>
        private void folderPermissions(string folderPath, string folderDesc)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(folderPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);

                Logging(folderDesc, "Success", true, true);
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Logging(folderDesc, "Warning " + ex.Message, true, true);
                //do not return failure as everything is running as admin anyway
            }
        }

        /// <summary>
        /// Deletes the files directly inside outputDirTMP; subfolders and their contents are not
        /// touched. Errors at any level are swallowed and the caller carries on.
        /// </summary>
        private void deleteEvmeriaTMPfiles(string outputDirTMP)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(outputDirTMP);
                FileInfo[] FileInfos = directory.GetFiles("*.*");
                foreach (FileInfo file in FileInfos)
                {
                    try
                    {
                        System.IO.File.Delete(file.FullName);
                    }
                    catch (Exception)
                    {
                    }//try to delete, but failure is entirely expected so don't report it
                }
            }
            catch (Exception)
            {
            }//just return to parent function and continue - no file available for copy
        }

        /// <summary>
        /// Loads the whole INI into A3DataClientTxt. A missing file or read error is logged as
        /// failure and leaves the field "unknown", which makes Load skip both checks.
        /// </summary>
        private void readA3DataClient()
        {
            string INIFileLocation = @"C:\Program Files\Selvoto\A3\Practice1\A3DataClient.INI";
            try
            {
                if (System.IO.File.Exists(INIFileLocation)) { 
                    //if exists then read into memory
                    System.IO.StreamReader fileInfo = new System.IO.StreamReader(INIFileLocation);
                    A3DataClientTxt = fileInfo.ReadToEnd();
                    fileInfo.Close();
                    Logging("readA3DataClient", INIFileLocation + " - file loaded", true);
                } else {
                    //if doesn't exist then fail
                    Logging("readA3DataClient", "ERROR: " + INIFileLocation + " - file not found", false, true);
                }
            }catch (Exception ex){ 
                    Logging("readA3DataClient", "ERROR: " + ex.Message, false, true);
            }
        }

        /// <summary>
        /// Raises PollServerMinutes to 180 when it is below 180. The value is read line by line
        /// from the in-memory text, and a parse error ends the method without changes.
        /// </summary>
        private void checkA3PollInterval()
        {
            // -1 marks "not found", since no parsed value can be negative here unless the file
            // stores one.
            int CurrentValue = -1;

            //Get current interval value from the raw file
            string temp;
            System.IO.StringReader file = new System.IO.StringReader(A3DataClientTxt);
            using (file)
            {
                while ((temp = file.ReadLine()) != null)
                {
                    if (temp.ToLower().Contains("pollserverminutes="))
                    {
                        // If several lines match, the last one wins. int.Parse needs only digits
                        // after the key, e.g. "pollserverminutes=60" gives 60. Any other value,
                        // e.g. "60 ; minutes", is logged as a failure and the interval left as it is.
                        try
                        {
                            CurrentValue = int.Parse(temp.ToLower().Replace("pollserverminutes=", ""));
                        }
                        catch (Exception ex)
                        {
                            Logging("checkA3PollInterval", "There was an error: " + ex.Message, false, true);
                            return;
                        }
                    }
                }
            }

            //Update the raw file
            if (CurrentValue == -1)
            {
                // A missing key is logged as success, and the log entry holds the whole file text.
                Logging("checkA3PollInterval", "PollServerMinutes was not found in " + A3DataClientTxt, true);
            }
            else if (CurrentValue < 180)
            {
                // For example, a value of 60 is below 180, so the text is edited and the file will
                // be rewritten.
                Logging("checkA3PollInterval", "Interval is " + CurrentValue + " and requires changing", true, true);
                // Replace is case-sensitive and covers every occurrence of the exact
                // "PollServerMinutes=60" text, turning it into "PollServerMinutes=180". The update
                // flag is set either way.
                A3DataClientTxt = A3DataClientTxt.Replace("PollServerMinutes=" + CurrentValue.ToString(), "PollServerMinutes=180");
                A3DataClientRequiresUpdating = true;
            }
            else
            {
                // Values of 180 or more are left alone.
                Logging("checkA3PollInterval", "OK: " + CurrentValue, true, true);
            }
        }
        
        /// <summary>
        /// Pushes NextConnection forward by a random 30 minutes to 4 hours, counted from the stored
        /// time and not from now. It rewrites that one line in A3DataClientTxt and always sets the
        /// update flag when the line exists, so every run moves the time again.
        /// </summary>
        private void checkA3NextConnection()
        {
            // The initial Now value is only a placeholder. The flag below depends on the line text
            // being found, not on this value.
            DateTime CurrentValue = DateTime.Now;
            string CurrentValueOriginalText = "unknown";

            try
            {
                //Get current next connection value from the raw file
                string temp;
                System.IO.StringReader file = new System.IO.StringReader(A3DataClientTxt);
                using (file)
                {
                    while ((temp = file.ReadLine()) != null)
                    {
                        if (temp.ToLower().Contains("nextconnection="))
                        {
                            CurrentValueOriginalText = temp;
                            // The date is read day first, as this step writes it, whatever the
                            // machine's culture. DateTime.Parse throws on text it cannot read. The
                            // catch below then logs a failure and leaves
                            // A3DataClientRequiresUpdating as it was.
                            CurrentValue = DateTime.Parse(temp.ToLower().Replace("nextconnection=", ""), new System.Globalization.CultureInfo("en-GB"));
                        }
                    }
                }
                // No NextConnection line means nothing is changed and the flag is left alone.
                if (CurrentValueOriginalText == "unknown")
                {
                    Logging("checkA3NextConnection", "NextConnection was not found", true);
                    return;
                }
                
                //Update the raw file
                //RANDOMISE between 30 minutes and 4 hours for new poll
                Random rand = new Random();
                // Next's upper bound is exclusive, so the offset is 1800 to 14399 seconds.
                int interval = rand.Next(1800, 14400); //in seconds from 30 minutes to 4 hours
                // A stored time of 10:00:00 plus 3600 seconds becomes 11:00:00 on the same day. It
                // is written day first with the invariant culture, so the en-GB parse above can
                // read it back.
                string TextToApply = "NextConnection=" + CurrentValue.AddSeconds(interval).ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); //call this much after the current value to allow the machine to have its service started
                // Replaces the whole original line, whatever case its key used, leaving the other
                // lines untouched.
                A3DataClientTxt = A3DataClientTxt.Replace(CurrentValueOriginalText, TextToApply);
                Logging("checkA3NextConnection", "New value set from " + CurrentValueOriginalText + " to " + TextToApply, true, true);
                A3DataClientRequiresUpdating = true;
            }
            catch (Exception ex)
            {
                Logging("checkA3NextConnection", "There was an error: " + ex.Message, false, true);
            }

        }

        /// <summary>
        /// Stops A3 before the INI is rewritten, but refuses while any SQSRunner process is found
        /// under three name spellings. Otherwise it stops the A3Client service, allowing one retry,
        /// and kills processes whose names start with a3data, a2client or aputil.
        /// </summary>
        private void stopA3()
        {
            //are SQSRunners active?
            bool SQSRunnerActive = false;
            try
            {
                foreach (Process proc in Process.GetProcessesByName("SQSRunner")) { SQSRunnerActive = true; }
                foreach (Process proc in Process.GetProcessesByName("SQSRunner.exe")) { SQSRunnerActive = true; }
                foreach (Process proc in Process.GetProcessesByName("SQSRun~1.exe")) { SQSRunnerActive = true; }

                // A running SQSRunner blocks the stop, and the run is marked failed below.
                if (!SQSRunnerActive)
                {
                    try
                    {
                        Logging("stopA3", "Stopping A3", true);
                        // One retry means up to two attempts, 5 seconds apart, each waiting up to
                        // serviceTimeout.
                        StopService("A3Client", 1);
                        // Processes are killed by name prefix. A Kill that throws skips the
                        // remaining kills and is logged as success. This program's own
                        // process (A3DataClientUpdate) shares the prefix and is left out.
                        Process.GetProcesses().Where(x => x.ProcessName.ToLower().StartsWith("a3data") && x.Id != Process.GetCurrentProcess().Id).ToList().ForEach(x => x.Kill());
                        // These kills run only if the a3data kills before them did not throw.
                        Process.GetProcesses().Where(x => x.ProcessName.ToLower().StartsWith("a2client")).ToList().ForEach(x => x.Kill());
                        Process.GetProcesses().Where(x => x.ProcessName.ToLower().StartsWith("aputil")).ToList().ForEach(x => x.Kill());
                    }
                    catch (Exception ex)
                    {
                        // Logged as success, so failing to stop does not fail the run.
                        Logging("stopA3", "Unable to stop A3 service or processes: " + ex.Message, true); //server does'nt use it and warning will look bad 
                    }
                }
                else
                {
                    // Logged as failure. Load still goes on to write the file and start A3
                    // afterwards.
                    Logging("stopA3", "Error: SQSRunner is active", false, true);
                }
            }
            catch (Exception ex)
            {
                Logging("stopA3", "There was an error: " + ex.Message, false, true);
            }
        }


        /// <summary>
        /// Overwrites the INI with the in-memory text in one write. Errors are logged as failure.
        /// </summary>
        private void writeA3DataClient()
        {
            string INIFileLocation = @"C:\Program Files\Selvoto\A3\Practice1\A3DataClient.INI";

            try
            {
                System.IO.StreamWriter file = new System.IO.StreamWriter(INIFileLocation);
                file.Write(A3DataClientTxt);
                file.Close();
                Logging("writeA3DataClient", "Saved changes", true, true);
            }
            catch (Exception ex)
            {
                Logging("writeA3DataClient", "There was an error: " + ex.Message, false, true);
            }
        }


        /// <summary>
        /// Starts A3Client with three retries, then waits three seconds. If no a3data process other
        /// than this one exists by then, it launches the A3DataClient and A2Client executables
        /// directly and checks again straight away, with no wait. Every outcome is logged as
        /// success, so starting never fails the run.
        /// </summary>
        private void startA3()
        {
            try
            {
                // Three retries allow up to four attempts, 10 seconds apart.
                StartServiceCustom("A3Client", 3);

                //give it some time
                System.Threading.Thread.Sleep(3000);

                //attempt to initiate - as it sometimes fails we start manually
                if (Process.GetProcesses().Where(x => x.ProcessName.ToLower().StartsWith("a3data") && x.Id != Process.GetCurrentProcess().Id).ToList().Count() == 0)
                {
                    Logging("startA3", "Error starting A3 service. Starting processes...", true);
                    ProcessStartInfo A3DataClient = new ProcessStartInfo(@"C:\Program Files\Selvoto\SQLSuite\A3DataClient.exe");
                    Process.Start(A3DataClient);
                    ProcessStartInfo A2Client = new ProcessStartInfo(@"C:\Program Files\Selvoto\A2\Client\A2Client.exe");
                    Process.Start(A2Client);

                    if (Process.GetProcesses().Where(x => x.ProcessName.ToLower().StartsWith("a3data") && x.Id != Process.GetCurrentProcess().Id).ToList().Count() == 0)
                    {
                        Logging("startA3", "ERROR: Failed to start A3 service or processes", true, true); //server does'nt use it and warning will look bad 
                    }
                    else
                    {
                        Logging("startA3", "SUCCESS: started A3 Processes", true, true);
                    }
                }
                else
                {
                    Logging("startA3", "SUCCESS: Started A3 service", true, true);
                }
            }
            catch (Exception ex)
            {
                Logging("startA3", "ERROR: Could not check processes - " + ex.Message, true, true);
            }
        }

        /// <summary>
        /// Reports A3Client's service status. If reading the service throws, it checks for an
        /// A3DataClient process under three names instead; with no process found the answer stays
        /// "NOT RUNNING". The result is always logged as success with returnToDash.
        /// </summary>
        private void checkA3Status()
        {
            string serviceName = "A3Client";
            string answerRequired = "NOT RUNNING";

            try
            {
                ServiceController service = new ServiceController(serviceName);
                // Reading Status throws when the service is not installed, which sends control to
                // the process check.
                answerRequired = "service " + service.Status;
            }
            catch
            {
                try
                {
                    //do not return failure as can install from remote drive which will not function as a service
                    bool A3DataClientActive = false;
                    foreach (Process proc in Process.GetProcessesByName("A3DataClient")) { A3DataClientActive = true; }
                    foreach (Process proc in Process.GetProcessesByName("A3Data~1")) { A3DataClientActive = true; }
                    foreach (Process proc in Process.GetProcessesByName("A3Data~2")) { A3DataClientActive = true; }
                    if (A3DataClientActive) { answerRequired = "exe Running"; }
                }
                catch
                {
                }
            }
            Logging("CheckA3Status", answerRequired, true, true);
        }

        /// <summary>
        /// Starts the service unless it is already running and waits up to serviceTimeout for
        /// Running. On any error it sleeps 10 seconds and calls itself with one fewer retry. When
        /// retries reach 0 it logs a warning as success.
        /// </summary>
        private void StartServiceCustom(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);

                //Start the service if it is not already running.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    Logging("StartService", serviceName + " is already running", true, true);
                }
                else
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    Logging("StartedService", serviceName, true, true);
                }

            }
            catch (Exception ex)
            {
                if (numberOfRetries == 0)
                {
                    Logging("StartService", "WARNING " + serviceName + " " + ex.Message, true, true); //warn as server does not require a3, but a2?
                }
                else
                {
                    System.Threading.Thread.Sleep(10000);
                    StartServiceCustom(serviceName, numberOfRetries = numberOfRetries - 1);
                }
                
            }
        }


        /// <summary>
        /// Stops the service unless it is already stopped and waits up to serviceTimeout for
        /// Stopped. On error it sleeps 5 seconds and calls itself with one fewer retry.
        /// </summary>
        private void StopService(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);

                //Stop the service if it is not already stopped.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    Logging("StopService", serviceName + " is already stopped", true, true);
                }
                else
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    Logging("StoppedService", serviceName, true, true);
                }

            }
            catch (Exception ex)
            {
                if (numberOfRetries == 0)
                {
                    // Only EvmeriaRegulator falls back to killing its process once retries run
                    // out. Other services just log.
                    if (serviceName == "EvmeriaRegulator")
                    {
                        Logging("StoppedService " + serviceName, "Warning " + ex.Message + " Trying proc.kill", true, true); //wont cause failure msg
                        // Falls back to killing the process by name, with three retries.
                        KillProcess("Evmeria.Orpheus.Service.Regulator.exe", 3); //in case not kill it using the service
                    }
                    else
                    {
                        Logging("Stop" + serviceName, ex.Message, true, true); //other services: don't care that it failed
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(5000);
                    StopService(serviceName, numberOfRetries = numberOfRetries - 1);
                }
            }
        }


        /// <summary>
        /// Polls while the service is StartPending, sleeping 60 seconds between checks and
        /// recursing with one fewer retry. Only running out of retries while still pending is
        /// logged as failure. The message always says three minutes, whatever the retry count.
        /// </summary>
        private void checkServiceStatus(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                
                // Compares the lower-cased enum name, so only StartPending matches here.
                if (service.Status.ToString().ToLower() == "startpending")
                {
                    if (numberOfRetries == 0)
                    {
                        Logging("ServiceState", "ERROR " + serviceName + " " + service.Status + " after 3 minutes", false, true);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(60000);
                        checkServiceStatus(serviceName, numberOfRetries = numberOfRetries - 1);
                    }
                }
                else
                {
                    Logging("ServiceState", serviceName + " " + service.Status, true, true);
                }
            }
            catch (Exception ex)
            {
                Logging("ServiceState", "ERROR " + serviceName + " " + ex.Message, true, true); //don't fail if the service status can't be read
            }
        }

        /// <summary>
        /// Returns the lower-cased status name, such as "running" or "stopped", or "error" when the
        /// service cannot be read, which also fails the run.
        /// </summary>
        private string checkServiceStatusresult(string serviceName)
        {
            //this function checks the service status and returns it. USED FOR SPECIFIC PURPOSE
            try
            {
                ServiceController service = new ServiceController(serviceName);

                Logging("ReturnServiceState", serviceName + " " + service.Status.ToString().ToLower(), true, true);
                return service.Status.ToString().ToLower();
            }
            catch (Exception ex)
            {
                Logging("ReturnServiceState", serviceName + " " + ex.Message, false, true); //ok to fail, return failure
                return "error";
            }
        }

        /// <summary>
        /// Kills every process matching procName as given, then with ".exe" removed. Any exception
        /// retries the whole method after half a second until numberOfRetries reaches 0, then falls
        /// back to taskkill. Each recursion level then runs the two checks below as it returns. So
        /// taskkill can be called several times for one request.
        /// </summary>
        private void KillProcess(string procName, int numberOfRetries)
        {
            //kills processes in 3 ways, all as lot of them seem to come back alive
            try {

                //proc.kill type 1
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    proc.Kill();
                }

                //proc.kill type 2
                foreach (Process proc in Process.GetProcessesByName(procName.Replace(".exe","")))
                {
                    proc.Kill();
                }

            }
            catch (Exception)
            {
                if (numberOfRetries == 0)
                {
                    //no procs
                    Logging("proc.kill fail. Trying TaskKill", procName, true, true);
                    KillProcessTaskKill(procName);
                }
                else
                {
                    System.Threading.Thread.Sleep(500);
                    KillProcess(procName, numberOfRetries = numberOfRetries - 1);
                }

            }

            // Checks the name as given and then without ".exe", and calls taskkill if either still
            // matches a process.
            if (checkProcess(procName))
            {
                //still running, try kill from command line
                Logging("proc.kill fail. Trying TaskKill", procName, true);
                KillProcessTaskKill(procName);
            }

            if (checkProcess(procName.Replace(".exe", "")))
            {
                //still running, try kill from command line
                Logging("proc.kill fail. Trying TaskKill", procName, true);
                KillProcessTaskKill(procName);
            }
        }

        private void KillProcessTaskKill(string procName)
        {
            //silently kill process if service won't do it
            try
            {
                // Strips ".exe" and quotes and then adds ".exe" back, so "Foo.exe" and "Foo" both
                // become /F /IM "Foo.exe", which force-ends every process with that image name.
                Process.Start("taskkill", "/F /IM \"" + procName.Replace(".exe", "").Replace("\"", "") + ".exe\"");
            }
            catch (Exception ex)
            {
                Logging("taskkill error for " + procName, ex.Message, true); //if can't force kill it won't cause a problem unless later check finds its still running
            }
            // Waits three seconds, then logs once if a process with the name as given is still
            // found.
            System.Threading.Thread.Sleep(3000);
            foreach (Process proc in Process.GetProcessesByName(procName))
            {
                Logging("Service/Process still running", procName, true, true);
                break;
            }
        }

        /// <summary>
        /// Returns true when the process is still running, which is the bad case after a stop, and
        /// logs it as failure. An exception also counts as failure but returns false.
        /// </summary>
        private bool checkProcessSTOPPED(string procName)
        {
            //this function returns whether the process is not running on not. RUNNING IS FAILURE USED AFTER STOPPING STUFF
            try {
                bool alreadyrunning = false;
                foreach (Process proc in Process.GetProcessesByName(procName)) { alreadyrunning = true; }
                if (alreadyrunning)
                {
                    Logging("ProcRunningCheck", procName + " is running", false, true);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", true, true);
                    return false;
                }
            }catch (Exception ex){
                Logging("ProcRunningCheck", procName + " " + ex.Message, false, true); //caught the exception return failure
                return false;
            }
        }

        /// <summary>
        /// Counts the instances, e.g. "is running 2 times". Not running, or an exception, is logged
        /// as failure and returns false.
        /// </summary>
        private bool checkProcessRUNNING(string procName)
        {
            //this function returns whether the process is not running on not. NOT RUNNING IS FAILURE AFTER OTHER STUFF STARTED
            try
            {
                bool alreadyrunning = false;
                int num = 0;
                foreach (Process proc in Process.GetProcessesByName(procName)) { alreadyrunning = true; num++;}
                if (alreadyrunning)
                {
                    Logging("ProcRunningCheck", procName + " is running " + num + " times", true, true);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", false, true);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging("ProcRunningCheck", procName + " " + ex.Message, false, true); //caught the exception return failure
                return false;
            }
        }

        /// <summary>
        /// Same test as the other two, but every outcome is logged as success and kept out of the
        /// summary, so it never affects Result.
        /// </summary>
        private bool checkProcess(string procName)
        {
            //this function returns whether the process is not running on not. Used for logging only
            try
            {
                bool alreadyrunning = false;
                foreach (Process proc in Process.GetProcessesByName(procName)) { alreadyrunning = true; }
                if (alreadyrunning)
                {
                    Logging("ProcRunningCheck", procName + " is running", true);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", true);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging("ProcRunningCheck", procName + " " + ex.Message, true);
                return false;
            }
        }

    }
}
