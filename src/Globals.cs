/*
 * Process-wide static settings shared by the service: OnStart fills most of them from the
 * registry, RunTask sets SerialNo and SendMail, and the mail and log code read them.
 */
namespace LicenseManagerService
{
    public class Globals
    {
        public static int TimerInt;
        public static string SerialNo;
        public static string CompanyName;
        public static int Percent;
        public static string SMTPserver;
        public static int SMTPport;
        public static string SMTPencryption;
        public static string FromAddress;
        public static string ToAddress;
        public static string Authentication;
        public static string SMTPusername;
        public static string SMTPpassword;
        public static string SendMail;
        public static string WorkDir;
    }
}
