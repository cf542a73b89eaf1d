/*
 * Tests the static Exports API (Connect, Send and Disconnect, which return "OK" or an error
 * message) against a local netDumbster SMTP server. Each test gets its own server on a free
 * loopback port and a temporary folder for attachment files. Dispose disconnects the shared
 * client, disposes the server and deletes the folder. Delivered mail is parsed with MimeKit to
 * check its addresses, decoded text and attachments.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace MySMTP.Tests
{
	// One class, since Exports keeps one static client.
	public class ExportsTests : IDisposable
	{
		private readonly SimpleSmtpServer server;
		private readonly int port;
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;

		public ExportsTests()
		{
			// Binding to port 0 makes the OS pick a free loopback port, which is then released so
			// the SMTP server can use it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build();
		}

		public void Dispose()
		{
			// Exports holds one static client, so it is disconnected first to keep a connection
			// from carrying over into the next test.
			Exports.Disconnect();
			server.Dispose();
			Directory.Delete(folder, true);
		}

		private string Connect(bool isSecure = false) => Exports.Connect("127.0.0.1", port, "", "", isSecure, 10);

		[Fact]
		public void Send_delivers_mail_with_attachments()
		{
			File.WriteAllText(Path.Combine(folder, "a.txt"), "first");
			File.WriteAllText(Path.Combine(folder, "b.bin"), "second");
			// The list holds path*name* pairs, with each field ended by an asterisk; the name is
			// the file name the recipient sees.
			string attachments = $"{folder}/a.txt*one.txt*{folder}/b.bin*two.bin*";

			Assert.Equal("OK", Connect());
			Assert.Equal("OK", Exports.Send("me@example.com", "you@example.com,them@example.com", "Grüße", "Hallo Welt ä", attachments));
			Assert.Equal("OK", Exports.Disconnect());

			var mail = server.ReceivedEmail.Single();
			Assert.Equal("me@example.com", mail.FromAddress.Address);
			Assert.Equal(new[] { "you@example.com", "them@example.com" }, mail.ToAddresses.Select(a => a.Address));
			// The raw data is parsed so that the non-ASCII subject and body are compared after
			// decoding.
			var mime = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mail.Data)));
			Assert.Equal("Grüße", mime.Subject);
			Assert.Equal("Hallo Welt ä", mime.TextBody);
			Assert.Equal(new[] { "one.txt:first", "two.bin:second" }, mime.Attachments.OfType<MimePart>().Select(p =>
			{
				var content = new MemoryStream();
				p.Content.DecodeTo(content);
				return p.ContentType.Name + ":" + Encoding.UTF8.GetString(content.ToArray());
			}));
		}

		[Fact]
		public void Send_without_client_is_refused()
		{
			Assert.Equal("OK", Connect());
			Assert.Equal("OK", Exports.Disconnect());
			Assert.Equal("Not connected to service provider", Exports.Send("me@example.com", "you@example.com", "s", "m", null));
			// A failed Connect, here with the largest possible timeout, leaves Send refused just
			// as Disconnect does.
			Assert.NotEqual("OK", Exports.Connect("127.0.0.1", port, "", "", false, uint.MaxValue));
			Assert.Equal("Not connected to service provider", Exports.Send("me@example.com", "you@example.com", "s", "m", null));
		}

		[Fact]
		public void Send_reports_attachment_list_faults()
		{
			File.WriteAllText(Path.Combine(folder, "a.txt"), "first");
			Assert.Equal("OK", Connect());
			// A path without a name, trailing text after the last asterisk, and a missing file
			// each return an error instead of "OK".
			Assert.Equal("Invalid attachment list pairing", Exports.Send("me@example.com", "you@example.com", "s", "m", $"{folder}/a.txt*"));
			Assert.Equal("Unexpected attachment list string", Exports.Send("me@example.com", "you@example.com", "s", "m", $"{folder}/a.txt*a*junk"));
			Assert.Contains("missing.txt", Exports.Send("me@example.com", "you@example.com", "s", "m", $"{folder}/missing.txt*m*"));
			Assert.Equal(0, server.ReceivedEmailCount);
		}

		[Fact]
		public void Secure_send_to_server_without_starttls_is_refused()
		{
			Assert.Equal("OK", Connect(isSecure: true));
			// Connect still returns "OK", and the missing STARTTLS support is only reported by
			// Send.
			Assert.Equal("Server does not support secure connections.", Exports.Send("me@example.com", "you@example.com", "s", "m", null));
		}
	}
}
