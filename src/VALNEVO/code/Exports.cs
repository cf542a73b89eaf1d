/*
 * Exposes a small SMTP mail-sending API to unmanaged callers as static methods with marshalled
 * string arguments, each returning "OK" on success or an exception message otherwise. Connect
 * builds one shared SmtpClient, Send uses it to deliver a single UTF-8 message with optional file
 * attachments, and Disconnect disposes it. Callers must Connect before Send, and a later Connect
 * replaces the earlier client.
 */
using System;
using System.Web;
using System.Text;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace MySMTP
{
	public static class Globals
	{
		/// <summary>
		/// Shared by all three exports; null means not connected, and Send refuses to run while it
		/// is null.
		/// </summary>
		public static System.Net.Mail.SmtpClient client = null;
	}

    public static class Exports
	{
		[return: MarshalAs(UnmanagedType.LPStr)]
		public static string Connect([In][MarshalAs(UnmanagedType.LPStr)] string lpszProvider, [In][MarshalAs(UnmanagedType.I4)] int port, [In][MarshalAs(UnmanagedType.LPStr)] string lpszAccountId, [In][MarshalAs(UnmanagedType.LPStr)] string lpszPassword, [In][MarshalAs(UnmanagedType.Bool)] bool isSecure, [In][MarshalAs(UnmanagedType.U4)] uint timeOutSeconds)
		{
			bool success = false;
			string strFaultMsg = null;
			try
			{
				// Reconnecting disposes any earlier client first, so at most one client is held at
				// a time.
				if (Globals.client != null)
				{
					Globals.client.Dispose() ;
					Globals.client = null;
				}

				// Create smtp client connection
				if (port > 0)
				{
					// A port of zero or less falls back to the host-only constructor, leaving the
					// port to SmtpClient's default.
					Globals.client = new System.Net.Mail.SmtpClient(lpszProvider, port);
				}
				else
				{
					Globals.client = new System.Net.Mail.SmtpClient(lpszProvider);
				}

				// Set authentication credentials
				Globals.client.UseDefaultCredentials = false;
				Globals.client.EnableSsl = isSecure;
				// An empty account id sets no credentials, for servers that need no login.
				if (!string.IsNullOrEmpty(lpszAccountId))
				{
					Globals.client.Credentials = new System.Net.NetworkCredential(lpszAccountId, lpszPassword);
				}
				// Converts seconds to the milliseconds SmtpClient expects, e.g. 30 becomes 30000.
				Globals.client.Timeout = (int)timeOutSeconds * 1000;
				success = true;
			}
			catch (Exception exc)
			{
				strFaultMsg = exc.Message;
				success = false;
				// Discards a half-configured client so a failed Connect leaves Send reporting not
				// connected.
				if (Globals.client != null)
				{
					Globals.client.Dispose();
					Globals.client = null;
				}
			}
			if (success) return "OK";
			if (string.IsNullOrEmpty(strFaultMsg))
			{
				strFaultMsg = "Unspecified";
			}
			return strFaultMsg;
		}

		[return: MarshalAs(UnmanagedType.LPStr)]
		public static string Send([In][MarshalAs(UnmanagedType.LPStr)] string lpszFrom, [In][MarshalAs(UnmanagedType.LPStr)] string lpszTo, [In][MarshalAs(UnmanagedType.LPStr)] string lpszSubject, [In][MarshalAs(UnmanagedType.LPStr)] string lpszMessage, [In][MarshalAs(UnmanagedType.LPStr)] string lpszAttachments)
		{
			bool success = false;
			string strFaultMsg = null;
			MailMessage message = null; // Important to dispose of message so attachments are released
			try
			{
				if (Globals.client == null)
				{
					throw new InvalidOperationException("Not connected to service provider");
				}

				// Create message
				message = new MailMessage(lpszFrom, lpszTo);
				message.Subject = lpszSubject;
				message.SubjectEncoding = System.Text.UTF8Encoding.UTF8;
				message.Body = lpszMessage;
				message.BodyEncoding = System.Text.UTF8Encoding.UTF8;
				if (!string.IsNullOrEmpty(lpszAttachments))
				{
					string strAll = lpszAttachments ;
					int searchIndex ;
					// Expects path*name* pairs, each field ended by "*". For
					// "C:\a.pdf*Report.pdf*" one attachment is read from C:\a.pdf and shown as
					// Report.pdf; a path without a name, or text left after the last pair, throws.
					while ((searchIndex = strAll.IndexOf("*")) >= 0)
					{
						string strPath = strAll.Substring(0, searchIndex) ;
						strAll = strAll.Substring(searchIndex + 1) ;
						if ((searchIndex = strAll.IndexOf("*")) < 0)
						{
							throw new InvalidOperationException("Invalid attachment list pairing");
						}
						string strName = strAll.Substring(0, searchIndex) ;
						strAll = strAll.Substring(searchIndex + 1) ;

						// Attach
						System.Net.Mime.ContentType ct = new System.Net.Mime.ContentType();
						// Every attachment is sent as generic binary, and Name sets the file name
						// the recipient sees.
						ct.MediaType = "application/octet-stream";
						ct.Name = strName;
						message.Attachments.Add(new Attachment(strPath, ct));
					}
					if (!string.IsNullOrEmpty(strAll))
					{
						throw new InvalidOperationException("Unexpected attachment list string");
					}
				}
				Globals.client.Send(message) ;
				success = true;
			}
			catch (Exception exc)
			{
				strFaultMsg = exc.Message;
				success = false;
			}
			// Runs after the catch, so the message is disposed on both success and failure.
			if (message != null)
			{
				message.Dispose() ;
			}
			if (success) return "OK";
			if (string.IsNullOrEmpty(strFaultMsg))
			{
				strFaultMsg = "Unspecified";
			}
			return strFaultMsg;
		}

		[return: MarshalAs(UnmanagedType.LPStr)]
		public static string Disconnect()
		{
			// Tidy up client connection
			if (Globals.client != null)
			{
				// Returns "OK" even when no client was connected.
				Globals.client.Dispose() ;
				Globals.client = null;
			}
			return "OK" ;
		}
	}
}
