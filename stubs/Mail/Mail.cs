// Stand-in for the mail library that the service was built against, which is not served here.
// It has only the members that Service1 calls and hands the real work on to MimeKit and MailKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Limilabs.Mail;
using Limilabs.Mail.Headers;
using Limilabs.Mail.MIME;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Limilabs.Mail
{
    public interface IMail
    {
        MimeMessage Message { get; }
    }

    public class MailBuilder
    {
        private readonly BodyBuilder body = new BodyBuilder();

        public List<MailBox> From { get; } = new List<MailBox>();
        public List<MailBox> To { get; } = new List<MailBox>();
        public string Subject { get; set; }
        public string Text { get; set; }

        public MimeData AddAttachment(string path)
        {
            // Named as on Windows, where the backslash in the service's path separates folders too.
            body.Attachments.Add(Path.GetFileName(path.Replace('\\', '/')), File.ReadAllBytes(path));
            return new MimeData();
        }

        public IMail Create()
        {
            var message = new MimeMessage();
            From.ForEach(box => message.From.Add(box.Address));
            To.ForEach(box => message.To.Add(box.Address));
            message.Subject = Subject;
            body.TextBody = Text;
            message.Body = body.ToMessageBody();
            return new BuiltMail(message);
        }

        private class BuiltMail : IMail
        {
            public BuiltMail(MimeMessage message)
            {
                Message = message;
            }

            public MimeMessage Message { get; }
        }
    }
}

namespace Limilabs.Mail.Headers
{
    public class MailBox
    {
        public MailBox(string address, string name)
        {
            Address = new MailboxAddress(name, address);
        }

        public MailboxAddress Address { get; }
    }
}

namespace Limilabs.Mail.MIME
{
    public class MimeData
    {
    }
}

namespace Limilabs.Client.SMTP
{
    public class Smtp : IDisposable
    {
        private readonly SmtpClient client = new SmtpClient();
        private TcpClient connection;
        private string host;
        private int port;

        /// <summary>
        /// Opens a plain connection; the SMTP session starts on it with the next call, so that
        /// StartTLS can still upgrade it.
        /// </summary>
        public void Connect(string host, int port)
        {
            connection = new TcpClient(host, port);
            this.host = host;
            this.port = port;
        }

        public void StartTLS()
        {
            Open(SecureSocketOptions.StartTls);
        }

        public void ConnectSSL(string host, int port)
        {
            client.Connect(host, port, SecureSocketOptions.SslOnConnect);
        }

        /// <summary>
        /// Logs in with the strongest mechanism that both the server and MailKit offer.
        /// </summary>
        public void UseBestLogin(string user, string password)
        {
            Open(SecureSocketOptions.None);
            client.Authenticate(user, password);
        }

        public void SendMessage(IMail mail)
        {
            Open(SecureSocketOptions.None);
            client.Send(mail.Message);
        }

        public void Close()
        {
            client.Disconnect(true);
        }

        public void Dispose()
        {
            client.Dispose();
        }

        private void Open(SecureSocketOptions options)
        {
            if (!client.IsConnected)
            {
                client.Connect(connection.Client, host, port, options);
            }
        }
    }
}
