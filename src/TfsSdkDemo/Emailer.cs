/*
 * Sends plain-text mail over SMTP, with the sender, password, port, host and SSL setting fixed
 * when the object is built. Each send creates a new client and message and logs in with the sender
 * address as user name and the stored password. It appends a fixed footer line to the body and
 * asks for a delivery notice only on failure. The two send methods follow the same steps, and one
 * also attaches files by path.
 */
using System;
using System.Net.Mail;

namespace TfsSdkDemo
{
    public class Emailer
    {
        private string _from;
        /// <summary>
        /// Used as the password of the credential whose user name is _from, so the sender address
        /// is also the login name.
        /// </summary>
        private string _pwd;
        private int _port;
        private string _host;
        private bool _useSsl;

        public Emailer(string from, string pwd, int port, string host, bool ssl)
        {
            _from = from;
            _pwd = pwd;
            _port = port;
            _host = host;
            _useSsl = ssl;
        }


        /// <summary>
        /// A null recipients array throws in the loop, and an empty one leaves the message with no
        /// recipient, which SmtpClient.Send rejects. The client and message are disposed when the
        /// method exits, also when the exception is rethrown.
        /// </summary>
        public void Send(string subject, string body, string[] recipients)
        {

            using SmtpClient client = new SmtpClient();

            client.Credentials = new System.Net.NetworkCredential(_from, _pwd);
            client.Host = _host;
            client.Port = _port; // important
            client.EnableSsl = _useSsl; //important
            using MailMessage msg = new MailMessage();

            try
            {
                msg.From = new MailAddress(_from);


                foreach (string recipient in recipients)
                {
                    // MailAddressCollection.Add(string) accepts a comma-separated list, so one
                    // entry can add several addresses.
                    msg.To.Add(recipient);
                }

                msg.Subject = subject;
                msg.Body = body + "\nsent by TFSSDK.BY.DORVAREX.LANVITEC\n";
                // OnFailure asks the server to return a status notice only when delivery fails.
                msg.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                client.Send(msg);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// Follows the same steps as Send, plus one Attachment per file path. Each Attachment opens
        /// its file when it is created, so a missing path throws before anything is sent.
        /// </summary>
        public void SendWithAttachments(string subject, string body, string[] recipients, string[] attachments)
        {

            using SmtpClient client = new SmtpClient();

            client.Credentials = new System.Net.NetworkCredential(_from, _pwd);
            client.Host = _host;
            client.Port = _port; // important
            client.EnableSsl = _useSsl; //important
            using MailMessage msg = new MailMessage();

            try
            {
                msg.From = new MailAddress(_from);


                foreach (string recipient in recipients)
                {
                    msg.To.Add(recipient);
                }

                msg.Subject = subject;
                msg.Body = body + "\nsent by TFSSDK.BY.DORVAREX.LANVITEC\n";

                foreach (string attachment in attachments)
                {
                    msg.Attachments.Add(new Attachment(attachment));
                }
                msg.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                client.Send(msg);
                // Releases the attachment files at once after a successful send; when Send throws,
                // disposing msg releases them.
                msg.Attachments.Dispose();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }
    }
}
