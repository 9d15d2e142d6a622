/*
 * Drives one Service1 from start to finish. A static constructor points the registry, event log
 * and licence file at a fresh temporary folder, starts a Python SMTP server on two free loopback
 * ports, and builds the service once. Most tests call Start, which writes settings and a new
 * WorkDir and then invokes the protected OnStart. Results are read back from Globals, the registry
 * key, the WorkDir's LogFile.txt and the .eml files in the mails folder. TakeMails deletes what it
 * reads, so a test calls it first to drop mail left from earlier work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Timers;
using Microsoft.Win32;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseManagerService.Tests
{
    /// <summary>
    /// Runs against one Service1 for the whole run, since its timer never stops, with the registry,
    /// event log and SAL file in a temporary folder and the SMTP server of smtpd.py on loopback.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The GUID keeps each run's registry, event log, licence file and mail apart from every
        /// other run.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "lm-tests-" + Guid.NewGuid().ToString("N"));
        static readonly string Mails = Path.Combine(Root, "mails");
        /// <summary>
        /// Log rows written by the service are expected to begin with this date in yyyy-MM-dd form.
        /// </summary>
        static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
        static readonly int PlainPort = FreePort();
        static readonly int SslPort = FreePort();
        static readonly Service1 Service;
        static readonly Process Smtpd;

        static ServiceTests()
        {
            Directory.CreateDirectory(Mails);
            // These variables are set before Service is built, so everything it opens lands under
            // Root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            Environment.SetEnvironmentVariable("SAL_LICENSE_FILE", Path.Combine(Root, "licenses.sal"));
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smtpd.py");
            // The script gets the mail folder, the plain port and the SSL port, in that order.
            Smtpd = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{script} {Mails} {PlainPort} {SslPort}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Blocks until the script's first output line, which must be "ready", so no test
            // connects before the server listens.
            Assert.Equal("ready", Smtpd.StandardOutput.ReadLine());
            Service = new Service1();
        }

        static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused port; the listener is then released so
            // the SMTP script can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static RegistryKey Key()
        {
            // CreateSubKey opens the key or creates it, so this works on the first call of a run
            // too.
            return Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\LicenseManager\\");
        }

        /// <summary>
        /// Writes the settings into a new WorkDir and starts the service on them, as mono-service does.
        /// </summary>
        static string Start(string licenses, string authentication = "Unchecked", string encryption = "None", int port = 0, int timerInt = 60000)
        {
            // A new WorkDir per Start gives each scenario an empty log, so the header and row
            // counts asserted later are exact.
            string workDir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            File.WriteAllText(Environment.GetEnvironmentVariable("SAL_LICENSE_FILE"), licenses);
            RegistryKey rk = Key();
            rk.SetValue("Percent", 80);
            rk.SetValue("SMTPserver", "127.0.0.1");
            // A port of 0 means the plain port; the SSL branch passes SslPort explicitly.
            rk.SetValue("SMTPport", port == 0 ? PlainPort : port);
            rk.SetValue("SMTPencryption", encryption);
            rk.SetValue("FromAddress", "service@example.com");
            rk.SetValue("ToAddress", "admin@example.com");
            rk.SetValue("WorkDir", workDir);
            rk.SetValue("CompanyName", "ACME");
            rk.SetValue("Authentication", authentication);
            rk.SetValue("SMTPusername", "user");
            rk.SetValue("SMTPpassword", "secret");
            rk.SetValue("TimerInt", timerInt);
            OnStart();
            return workDir;
        }

        /// <summary>
        /// Calls the protected OnStart as mono-service does.
        /// </summary>
        static void OnStart()
        {
            // OnStart gets an empty argument array, as when a service starts with no parameters.
            typeof(Service1).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, new object[] { new string[0] });
        }

        /// <summary>
        /// The messages the SMTP server has received since the last call.
        /// </summary>
        static MimeMessage[] TakeMails()
        {
            string[] files = Directory.GetFiles(Mails, "*.eml");
            MimeMessage[] mails = files.Select(file => MimeMessage.Load(file)).ToArray();
            // Deleting what was read makes the next call return only later deliveries.
            Array.ForEach(files, File.Delete);
            return mails;
        }

        /// <summary>
        /// Reads the log while letting the service append to it; a plain read would make its
        /// append fail with a sharing violation.
        /// </summary>
        static string[] Log(string workDir)
        {
            // FileShare.ReadWrite lets the service keep appending while this reader is open.
            using (var reader = new StreamReader(new FileStream(Path.Combine(workDir, "LogFile.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The log ends with a newline, so splitting leaves one empty last piece that
                // Reverse, Skip(1), Reverse drops. "A\nB\n" gives ["A","B"]. A blank line written
                // by the service survives as one "".
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None).Reverse().Skip(1).Reverse().ToArray();
            }
        }

        [Fact]
        public void StartLoadsSettingsSchedulesNextRunAndWritesHeaderOnce()
        {
            string workDir = Start("SN-1\n", authentication: "Checked", timerInt: 5000);

            Assert.Equal(80, Globals.Percent);
            Assert.Equal(PlainPort, Globals.SMTPport);
            Assert.Equal("Checked", Globals.Authentication);
            Assert.Equal(workDir, Globals.WorkDir);
            Assert.Equal(5000, Globals.TimerInt);
            var timer = (Timer)typeof(Service1).GetField("timer2", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Service);
            Assert.Equal(5000, timer.Interval);
            // OnStart schedules the next check seven days after today's date.
            Assert.Equal(DateTime.Now.Date.AddDays(7), Convert.ToDateTime(Key().GetValue("NextRun")));
            Assert.Equal(new[] { "Date|License Type|Current Count|Full Count" }, Log(workDir));

            // "yes" is neither value the service knows, so it must fall back to "Unchecked". The
            // same WorkDir must still hold only the header.
            Key().SetValue("Authentication", "yes");
            OnStart();
            Assert.Equal("Unchecked", Globals.Authentication);
            Assert.Single(Log(workDir));
        }

        [Fact]
        public void TimerRunsTheCheckFromNextRunDayOn()
        {
            // Scan has used 90 of 100, so the row shows 10 remaining, and 90% is past the 80%
            // Percent, which causes one mail.
            string workDir = Start("SN-2\nScan|90|100|0|0\n", timerInt: 3000);
            TakeMails();
            // A NextRun of today makes the next 3-second tick run the check.
            Key().SetValue("NextRun", DateTime.Now.Date);

            var watch = Stopwatch.StartNew();
            // The wait ends on the blank line that closes a run, or after 20 seconds.
            while (Log(workDir).Last() != "" && watch.ElapsedMilliseconds < 20000)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal(new[] { "Date|License Type|Current Count|Full Count", Today + "|Scan|10|100", "Scan has reached 80% of 100", "" }, Log(workDir));
            Assert.Single(TakeMails());
            Assert.Equal(DateTime.Now.Date.AddDays(7), Convert.ToDateTime(Key().GetValue("NextRun")));

            // 6.5 seconds covers two ticks. NextRun is now a week ahead, so neither tick may log
            // or mail.
            System.Threading.Thread.Sleep(6500);
            Assert.Equal(4, Log(workDir).Length);
            Assert.Empty(TakeMails());

            // A NextRun in the past triggers a run as well, adding the same three lines: 4 + 3 =
            // 7.
            Key().SetValue("NextRun", DateTime.Now.Date.AddDays(-1));
            watch.Restart();
            while (Log(workDir).Length < 7 && watch.ElapsedMilliseconds < 20000)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal(7, Log(workDir).Length);
            Assert.Single(TakeMails());
        }

        [Fact]
        public void RunTaskLogsEveryCountedVolumeAndMailsOnlyWhenOneReachedPercent()
        {
            // Scan 80/100 logs 20 remaining and reaches 80%. Export logs 100 − 10 = 90 and stays
            // below 80%. Free has maxima of 0 and is not logged.
            string workDir = Start("SN-3\nScan|80|100|0|0\nExport|0|0|10|100\nFree|5|0|5|0\n");
            TakeMails();

            Service.RunTask();

            Assert.Equal(new[] { "Date|License Type|Current Count|Full Count", Today + "|Scan|20|100", "Scan has reached 80% of 100", Today + "|Export|90|100" }, Log(workDir));
            Assert.Equal("SN-3", Globals.SerialNo);
            Assert.Single(TakeMails());

            // Export used 79 of 100 logs 21 and is just under 80%, so no mail is sent.
            workDir = Start("SN-3\nExport|0|0|79|100\n");
            Service.RunTask();
            Assert.Equal(new[] { "Date|License Type|Current Count|Full Count", Today + "|Export|21|100" }, Log(workDir));
            Assert.Empty(TakeMails());
        }

        [Fact]
        public void SendSMTPmailDeliversTheLogOnEveryBranch()
        {
            // X-Login and X-Encrypted are headers the SMTP script adds, recording how each session
            // authenticated and whether it ran encrypted.
            var branches = new[]
            {
                new { Authentication = "Unchecked", Encryption = "TLS", Port = PlainPort, Login = "none", Encrypted = "False" },
                new { Authentication = "Checked", Encryption = "TLS", Port = PlainPort, Login = "user/secret", Encrypted = "True" },
                new { Authentication = "Checked", Encryption = "SSL", Port = SslPort, Login = "user/secret", Encrypted = "True" },
                new { Authentication = "Checked", Encryption = "None", Port = PlainPort, Login = "user/secret", Encrypted = "False" }
            };
            TakeMails();
            foreach (var branch in branches)
            {
                string workDir = Start("SN-4\n", branch.Authentication, branch.Encryption, branch.Port);
                // RunTask is not called here, so the serial number the body text expects is set
                // directly.
                Globals.SerialNo = "SN-4";

                Service.SendSMTPmail();

                MimeMessage mail = Assert.Single(TakeMails());
                Assert.Equal(branch.Login, mail.Headers["X-Login"]);
                Assert.Equal(branch.Encrypted, mail.Headers["X-Encrypted"]);
                Assert.Equal("service@example.com", mail.From.Mailboxes.Single().Address);
                Assert.Equal("admin@example.com", mail.To.Mailboxes.Single().Address);
                Assert.EndsWith(" license report from ACME", mail.Subject);
                Assert.Equal("License report from ACME with serialno: SN-4 See attached logfile", mail.TextBody.Trim());
                var attachment = (TextPart)mail.Attachments.Single();
                Assert.Equal("LogFile.txt", attachment.FileName);
                // SMTP carries lines ending in CRLF, so those line ends are turned back into the
                // local newline before comparing.
                Assert.Equal(File.ReadAllText(Path.Combine(workDir, "LogFile.txt")), attachment.Text.Replace("\r\n", Environment.NewLine));
            }
        }

        [Fact]
        public void GetPercentageRoundsHalfToEvenAndGivesZeroForZero()
        {
            // 1/8 is 12.5, which rounds to the even 12, while 3/8 is 37.5, which rounds to 38. A
            // zero on either side yields 0.
            Assert.Equal(12, Service1.GetPercentage(1, 8));
            Assert.Equal(38, Service1.GetPercentage(3, 8));
            Assert.Equal(75, Service1.GetPercentage(45, 60));
            Assert.Equal(0, Service1.GetPercentage(0, 60));
            Assert.Equal(0, Service1.GetPercentage(45, 0));
        }

        [Fact]
        public void WriteToFileLogsAnErrorEventWhenTheLogCannotBeWritten()
        {
            // This folder is never created, so writing LogFile.txt there must fail.
            Globals.WorkDir = Path.Combine(Root, "missing");

            Service.WriteToFile("Scan", "1", "2");

            // The event log folder is new for this run and no other test is expected to log, so
            // exactly one entry is expected.
            EventLogEntry entry = new EventLog("Application").Entries.Cast<EventLogEntry>().Single();
            Assert.Equal("License Manager", entry.Source);
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
            Assert.Contains("LogFile.txt", entry.Message);
        }
    }
}
