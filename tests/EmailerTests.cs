/*
 * Runs each Emailer call against an in-process SMTP server on loopback and checks what actually
 * arrived. MailServer records every delivered message with its envelope recipients. Each test
 * builds a fresh server, sends through an emailer pointed at it, then asserts on the stored
 * messages. The server stores a message before it acknowledges DATA, so the list can be read as
 * soon as Send returns.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using TfsSdkDemo;
using Xunit;

namespace TfsSdkDemo.Tests{
	/// <summary>
	/// A real SMTP server on 127.0.0.1 that keeps every message it receives with its envelope
	/// recipients.
	/// </summary>
	public sealed class MailServer : MessageStore, IDisposable{
		public readonly int port;
		public readonly List<(MimeMessage message, string[] recipients)> received = new List<(MimeMessage, string[])> ();
		readonly CancellationTokenSource stop = new CancellationTokenSource ();

		public MailServer (){
			// Binding to port 0 lets the operating system pick a free port, which is read back and
			// released so the SMTP server can bind to it.
			TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop ();
			ISmtpServerOptions options = new SmtpServerOptionsBuilder ()
				.ServerName ("localhost")
				.Endpoint (builder => builder.Endpoint (new IPEndPoint (IPAddress.Loopback, port)))
				.Build ();
			SmtpServer.ComponentModel.ServiceProvider services = new SmtpServer.ComponentModel.ServiceProvider ();
			services.Add (this);
			// Started without awaiting; Dispose cancels the token to shut it down.
			_ = new SmtpServer.SmtpServer (options, services).StartAsync (stop.Token);
		}
		/// <summary>
		/// Called once per accepted message: the raw bytes are parsed into a MimeMessage and
		/// stored, and the lock guards the list against concurrent sessions.
		/// </summary>
		public override Task<SmtpResponse> SaveAsync (ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken){
			MimeMessage message = MimeMessage.Load (new MemoryStream (buffer.ToArray ()));
			lock (received) {
				// Recipients come from the envelope (RCPT TO), so they show who was really
				// addressed, whatever the headers say.
				received.Add ((message, transaction.To.Select (m => m.User + "@" + m.Host).ToArray ()));
			}
			return Task.FromResult (SmtpResponse.Ok);
		}
		public Emailer emailer (){
			return new Emailer ("sender@example.com", "secret", port, "127.0.0.1", false);
		}
		public void Dispose (){
			stop.Cancel ();
		}
	}

	public sealed class EmailerTests{
		const string trailer = "\nsent by TFSSDK.BY.DORVAREX.LANVITEC\n";

		[Fact]
		public void SendDeliversSubjectAndBodyWithTrailerToEveryRecipient (){
			using (MailServer server = new MailServer ()) {
				server.emailer ().Send ("File changed", "report.txt was changed", new[] { "one@example.com", "two@example.com" });

				(MimeMessage message, string[] recipients) = Assert.Single (server.received);
				Assert.Equal ("File changed", message.Subject);
				// Line endings are normalized to \n, and StartsWith leaves room for anything that
				// follows the trailer.
				Assert.StartsWith ("report.txt was changed" + trailer, message.TextBody.Replace ("\r\n", "\n"));
				Assert.Equal (new[] { "one@example.com", "two@example.com" }, recipients);
			}
		}

		[Fact]
		public void SendWithAttachmentsDeliversTheFile (){
			string attachment = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N") + ".txt");
			File.WriteAllText (attachment, "attached contents");
			try {
				using (MailServer server = new MailServer ()) {
					server.emailer ().SendWithAttachments ("Files", "see attached", new[] { "one@example.com" }, new[] { attachment });

					MimePart part = (MimePart)Assert.Single (Assert.Single (server.received).message.Attachments);
					Assert.Equal (Path.GetFileName (attachment), part.FileName);
					using (StreamReader reader = new StreamReader (part.Content.Open ()))
						Assert.Equal ("attached contents", reader.ReadToEnd ());
				}
			} finally {
				File.Delete (attachment);
			}
		}

		[Fact]
		public void BadRecipientOrMissingAttachmentThrowsAndSendsNothing (){
			using (MailServer server = new MailServer ()) {
				// Both failures must surface as exceptions before any message is sent, which the
				// empty list confirms.
				Assert.Throws<FormatException> (() => server.emailer ().Send ("s", "b", new[] { "not an address" }));
				string missing = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"));
				Assert.Throws<FileNotFoundException> (() => server.emailer ().SendWithAttachments ("s", "b", new[] { "one@example.com" }, new[] { missing }));
				Assert.Empty (server.received);
			}
		}
	}
}
