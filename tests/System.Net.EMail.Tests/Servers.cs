using Xunit;

// The tests that talk to servers share one mailbox, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Net.EMail.Tests
{
	// The mail servers that tests/run.sh starts on this machine.
	static class Servers
	{
		public const string Host = "localhost", User = "test", Password = "secret";
		// A second user of the same mailbox, whose password needs escaping and UTF-8.
		public const string QuotingUser = "quoting", QuotingPassword = "pa\\ss\"w\u00f6rd";
		public const ushort Imap = 10143, Imaps = 10993, Pop3 = 10110, Pop3s = 10995;
		public const ushort Smtp = 10025, Smtps = 10465, SmtpPlainOnly = 10587;
		public static readonly EMailAddress Address = EMailAddress.Parse("test@localhost");

		/// <summary>
		/// From and To are both the test address, so messages land in the shared mailbox.
		/// </summary>
		public static EMailMessage Message(string subject, string body)
		{
			var msg = new EMailMessage();
			msg.Headers.Add("From", Address.ToString());
			msg.Headers.Add("To", Address.ToString());
			msg.Headers.Add("Subject", subject);
			msg.Body.Append(body);
			return msg;
		}

		// Delivers a message into the test mailbox over plain SMTP.
		public static void Deliver(EMailMessage msg)
		{
			using (var smtp = new SMTPClient())
			{
				// Always plain, so delivery does not depend on the encryption under test.
				smtp.Connect(Host, Smtp, Encryption.None);
				smtp.Login(User, Password);
				smtp.SendMail(Address, new[] { Address }, msg);
				smtp.Quit();
			}
		}

		/// <summary>
		/// Matches the header name case-sensitively and returns the first match; null when absent.
		/// </summary>
		public static string Subject(EMailMessage msg)
		{
			foreach (var h in msg.Headers)
				if (h.Key == "Subject")
					return h.Value;
			return null;
		}
	}
}
