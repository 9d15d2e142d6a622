using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Timers;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseManagerService.Tests
{
    /// <summary>
    /// Runs against one Service1 for the whole run, since its timer never stops, with the registry,
    /// event log and SAL file in a temporary folder.
    /// </summary>
    public class ServiceTests
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "lm-tests-" + Guid.NewGuid().ToString("N"));
        static readonly int PlainPort = FreePort();
        static readonly Service1 Service;

        static ServiceTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            Environment.SetEnvironmentVariable("SAL_LICENSE_FILE", Path.Combine(Root, "licenses.sal"));
            Service = new Service1();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static RegistryKey Key()
        {
            return Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\LicenseManager\\");
        }

        /// <summary>
        /// Writes the settings into a new WorkDir and starts the service on them, as mono-service does.
        /// </summary>
        static string Start(string licenses, string authentication = "Unchecked", string encryption = "None", int port = 0, int timerInt = 60000)
        {
            string workDir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            File.WriteAllText(Environment.GetEnvironmentVariable("SAL_LICENSE_FILE"), licenses);
            RegistryKey rk = Key();
            rk.SetValue("Percent", 80);
            rk.SetValue("SMTPserver", "127.0.0.1");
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
            typeof(Service1).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, new object[] { new string[0] });
        }

        static string[] Log(string workDir)
        {
            return File.ReadAllLines(Path.Combine(workDir, "LogFile.txt"));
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
            Assert.Equal(DateTime.Now.Date.AddDays(7), Convert.ToDateTime(Key().GetValue("NextRun")));
            Assert.Equal(new[] { "Date|License Type|Current Count|Full Count" }, Log(workDir));

            Key().SetValue("Authentication", "yes");
            OnStart();
            Assert.Equal("Unchecked", Globals.Authentication);
            Assert.Single(Log(workDir));
        }
    }
}
