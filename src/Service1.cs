/*
 * Windows service that periodically checks license volume usage and emails a log when any volume
 * reaches a threshold. OnStart loads settings from a registry key into Globals, creates the log
 * file and starts the timer. Each timer tick compares the stored NextRun date with today and, when
 * the check is due, calls RunTask and moves NextRun a week ahead. RunTask appends one log row per
 * volume and, if any volume reached the threshold, calls SendSMTPmail, which mails the whole log
 * as an attachment.
 */
using Kofax.SAL.Client;
using Limilabs.Client.SMTP;
using Limilabs.Mail;
using Limilabs.Mail.Headers;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Timers;


namespace LicenseManagerService
{
    public partial class Service1 : ServiceBase
    {
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            

            // Opens the key holding every setting, creating it if it is absent; the timer handler
            // reopens the same key path on each tick.
            RegistryKey rk = Registry.LocalMachine;
            
            rk = rk.CreateSubKey("SOFTWARE\\Wow6432Node\\LicenseManager\\");
            // The first check is due seven days after start, from midnight of that date: a start
            // on a Monday makes the following Monday the earliest run. Restarting the service
            // rewrites this date.
            rk.SetValue("NextRun", DateTime.Now.Date.AddDays(7));
            // Convert.ToInt32 turns a missing value into 0, so an absent Percent or SMTPport
            // becomes 0. The ToString calls below require their values to exist, or OnStart
            // throws.
            Globals.Percent = Convert.ToInt32(rk.GetValue("Percent"));
            Globals.SMTPserver = rk.GetValue("SMTPserver").ToString();
            Globals.SMTPport = Convert.ToInt32(rk.GetValue("SMTPport"));
            Globals.SMTPencryption = rk.GetValue("SMTPencryption").ToString();
            Globals.FromAddress = rk.GetValue("FromAddress").ToString();
            Globals.ToAddress = rk.GetValue("ToAddress").ToString();
            Globals.WorkDir = rk.GetValue("WorkDir").ToString();
            Globals.CompanyName = rk.GetValue("CompanyName").ToString();
            // Convert.ToString maps a missing value to an empty string, so anything other than the
            // exact text Checked disables login.
            if (Convert.ToString(rk.GetValue("Authentication")) == "Checked" )
            {
                Globals.Authentication = "Checked";
            }
            else
            {
                Globals.Authentication = "Unchecked"; 
            }
            Globals.SMTPusername = rk.GetValue("SMTPusername").ToString();
            Globals.SMTPpassword = rk.GetValue("SMTPpassword").ToString();
            // TimerInt is the tick period in milliseconds and must be positive, because the timer
            // rejects a zero or negative Interval.
            Globals.TimerInt = Convert.ToInt32(rk.GetValue("TimerInt").ToString());
            
            timer2.Interval = Globals.TimerInt;

            // The header row is written only when the file is absent, so existing history is kept
            // across restarts.
            if (!File.Exists(Globals.WorkDir + "\\LogFile.txt"))
            {
                File.WriteAllText(@Globals.WorkDir + "\\LogFile.txt", "Date|License Type|Current Count|Full Count" + Environment.NewLine);
            }
            // The timer starts only once the settings that RunTask reads are loaded.
            timer2.Enabled = true;
        }

        protected override void OnStop()
        {

        }

    
        /// <summary>
        /// Returns Current as a whole percentage of FullCount. Zero in either argument yields 0
        /// instead of dividing by zero. Convert.ToInt32 rounds halves to even: 45 of 200 is 22.5
        /// and gives 22, while 47 of 200 is 23.5 and gives 24. A Current above FullCount gives more
        /// than 100.
        /// </summary>
        public static int GetPercentage(int Current, int FullCount)
        {
            decimal resultat;
            resultat = 0;
            if (Current == 0 || FullCount == 0)
            {
                resultat = 0;
            }
            else
            {
                resultat = (Decimal.Divide(Current, FullCount) * 100);
            }
            return Convert.ToInt32(resultat);
        }

        /// <summary>
        /// Appends one pipe-separated row matching the header. A write failure is recorded as an
        /// error in the Windows event log under the source License Manager and is not rethrown.
        /// </summary>
        public void WriteToFile(string LicenseName, string Current, string Max)
        {
            try
            {
                File.AppendAllText(@Globals.WorkDir + "\\LogFile.txt", DateTime.Now.ToString("yyyy-MM-dd") + "|" + LicenseName + "|" + Current + "|" + Max + Environment.NewLine);
            }
            catch (Exception e)
            {
                EventLog myLog = new EventLog("");
                myLog.Source = "License Manager";
                myLog.WriteEntry(e.Message, EventLogEntryType.Error);
                
                
            }
        }

        public void RunTask()
        {
            // Cleared first so that only volumes found in this run can trigger mail.
            Globals.SendMail = "0";
            // Each run opens a new license client connection and reads the serial number for the
            // mail body. It then walks the licenses by index from 0 to count minus 1.
            SALicClientConnection licenseObj = new SALicClientConnection();
            Globals.SerialNo = licenseObj.GetDisplayProductSerialNumber();
            for (int i = 0; i <= licenseObj.GetLicenseCount() - 1; i++)
            {
                SALicClientInfo clientInfo = licenseObj.GetLicenseInfoFromIndex(i);
                if (clientInfo.PeriodicVolumeMax > 0)
                {
                    // The count logged in the second column is the remaining volume: a max of 1000
                    // with 850 used logs 150|1000, with a percent of 85.
                    long diff = clientInfo.PeriodicVolumeMax - clientInfo.PeriodicVolumeCurrent;
                    long Full = clientInfo.PeriodicVolumeMax;
                    // The long counts are narrowed to int, so values beyond the int range make
                    // Convert.ToInt32 throw.
                    int percent = GetPercentage(Convert.ToInt32(clientInfo.PeriodicVolumeCurrent), Convert.ToInt32(clientInfo.PeriodicVolumeMax));
                    
                    

                    // At or above the threshold, the row is followed by an alert line that names
                    // the configured threshold rather than the measured percentage, and the mail
                    // flag is set.
                    if (percent >= Globals.Percent)
                    {
                        WriteToFile(clientInfo.Name, diff.ToString(), Full.ToString());
                        File.AppendAllText(@Globals.WorkDir + "\\LogFile.txt", clientInfo.Name + " has reached " + Globals.Percent.ToString() + "% of " + clientInfo.PeriodicVolumeMax + Environment.NewLine);
                        Globals.SendMail = "1";
                    }
                    else
                    {
                        WriteToFile(clientInfo.Name, diff.ToString(), Full.ToString());
                    }
                }

                // Checked independently of the periodic volume, so a license with both maxima
                // produces two rows and either one can set the flag.
                if (clientInfo.AbsoluteVolumeMax > 0)
                {
                    long diff = clientInfo.AbsoluteVolumeMax - clientInfo.AbsoluteVolumeCurrent;
                    long Full = clientInfo.AbsoluteVolumeMax;
                    int percent = GetPercentage(Convert.ToInt32(clientInfo.AbsoluteVolumeCurrent), Convert.ToInt32(clientInfo.AbsoluteVolumeMax));
                    

                    if (percent >= Globals.Percent)
                    {
                        WriteToFile(clientInfo.Name, diff.ToString(), Full.ToString());
                        File.AppendAllText(@Globals.WorkDir + "\\LogFile.txt", clientInfo.Name + " has reached " + Globals.Percent.ToString() + "% of " + clientInfo.AbsoluteVolumeMax + Environment.NewLine);
                        Globals.SendMail = "1";
                    }
                    else
                    {
                        WriteToFile(clientInfo.Name, diff.ToString(), Full.ToString());
                    }
                }
            }
            // Mail goes out at most once per run, after every license is logged, so the attachment
            // includes all rows of this run.
            if (Globals.SendMail == "1")
            {
                Globals.SendMail = "0";
                SendSMTPmail();
            }
        }
 
        /// <summary>
        /// Builds a message with the whole log file attached and sends it. Connection and send
        /// exceptions are not caught here and propagate to RunTask's caller.
        /// </summary>
        public  void SendSMTPmail()
        { 
            var builder = new MailBuilder();
            // The address is used as its own display name.
            builder.From.Add(new MailBox(Globals.FromAddress, Globals.FromAddress));
            builder.To.Add(new MailBox(Globals.ToAddress, Globals.ToAddress));
            builder.Subject = "Kofax license report from " + Globals.CompanyName;
            builder.Text = "License report from " + Globals.CompanyName + " with serialno: "+ Globals.SerialNo+ " See attached logfile";
            builder.AddAttachment(Globals.WorkDir + "\\LogFile.txt");
            var message = builder.Create();
            using (Smtp client = new Smtp())
            {
                // With login enabled, TLS connects in plain text and upgrades with STARTTLS, SSL
                // connects over SSL from the start, and any other value logs in without
                // encryption. With login disabled, the encryption setting is ignored and a plain
                // connection is used.
                if(Globals.Authentication== "Checked")
                {
                    if ( Globals.SMTPencryption == "TLS")
                    {
                        client.Connect(Globals.SMTPserver, Globals.SMTPport);  // use overloads for specifying port and SSL/TLS
                        client.StartTLS();
                        client.UseBestLogin( Globals.SMTPusername, Globals.SMTPpassword);
                    }
                    else if (Globals.SMTPencryption == "SSL")
                    {
                        client.ConnectSSL(Globals.SMTPserver, Globals.SMTPport);  // use overloads for specifying port and SSL/TLS
                        client.UseBestLogin( Globals.SMTPusername, Globals.SMTPpassword);
                    }
                    else
                    {
                        client.Connect(Globals.SMTPserver, Globals.SMTPport);  // use overloads for specifying port and SSL/TLS
                        client.UseBestLogin( Globals.SMTPusername, Globals.SMTPpassword);
                    }
                   
                }
                else
                {
                    client.Connect(Globals.SMTPserver, Globals.SMTPport);  // use overloads for specifying port and SSL/TLS
                }

                client.SendMessage(message);
                client.Close();
                client.Dispose();

                
            }

        }

        /// <summary>
        /// Fires every TimerInt milliseconds; the check runs once today's date has reached the
        /// stored NextRun.
        /// </summary>
        private void timer2_Elapsed(object sender, ElapsedEventArgs e)
        {
            RegistryKey rk = Registry.LocalMachine;
            rk = rk.CreateSubKey("SOFTWARE\\Wow6432Node\\LicenseManager\\");
            // SetValue stored the DateTime as its text form, which Convert.ToDateTime parses back
            // using the current culture.
            DateTime nextRun = Convert.ToDateTime(rk.GetValue("NextRun"));
            DateTime now = DateTime.Now;
            // A missed day, such as RunTask failing all day, leaves NextRun in the past, so the
            // check runs on the next tick.
            if (nextRun <= now.Date)
            {
                RunTask();
                // Rescheduling after RunTask means an exception there leaves NextRun unchanged, so
                // the task retries on each tick until it succeeds.
                rk.SetValue("NextRun", DateTime.Now.Date.AddDays(7));
                // A blank line separates each run's rows in the log.
                File.AppendAllText(@Globals.WorkDir + "\\LogFile.txt", Environment.NewLine);
                    
            }        
            rk.Close();
        }
    }
}
