/*
 * Sends mail through each SMTP port and encryption, records the client dialogue into a
 * StringWriter, then fetches the newest message over POP3 to confirm delivery. A second test
 * checks that a refused login and a refused command raise EMailException carrying the server's
 * status code.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace System.Net.EMail.Tests
{
	public class SmtpTests
	{
		/// <summary>
		/// The last row uses the port that offers only PLAIN, so the log must show AUTH PLAIN there
		/// instead of AUTH LOGIN.
		/// </summary>
		[Theory]
		[InlineData(Encryption.None, Servers.Smtp, "AUTH LOGIN")]
		[InlineData(Encryption.StartTLS, Servers.Smtp, "AUTH LOGIN")]
		[InlineData(Encryption.SSL, Servers.Smtps, "AUTH LOGIN")]
		[InlineData(Encryption.None, Servers.SmtpPlainOnly, "AUTH PLAIN")]
		public void SendsMail(Encryption encryption, ushort port, string auth)
		{
			var log = new StringWriter();
			var subject = "smtp " + Guid.NewGuid();
			using (var smtp = new SMTPClient(log))
			{
				smtp.Connect(Servers.Host, port, encryption);
				smtp.Login(Servers.User, Servers.Password);
				smtp.SendMail(EMailAddress.Parse("\"Test User\" <test@localhost>"), new[] { Servers.Address, EMailAddress.Parse("Other <other@localhost>") }, Servers.Message(subject, "hello"));
				smtp.Quit();
			}
			// Client lines in the log are prefixed "C: ", and the password must not appear in the
			// log in clear text.
			Assert.Contains("C: " + auth, log.ToString());
			Assert.Contains("C: RCPT TO <other@localhost>", log.ToString());
			Assert.DoesNotContain(Servers.Password, log.ToString());

			using (var pop = new POP3Client())
			{
				pop.Connect(Servers.Host, Servers.Pop3);
				pop.Login(Servers.User, Servers.Password);
				// The newest message is taken to be the one just sent, which works because the
				// tests do not run in parallel.
				var msg = pop.Retrieve(pop.List().Keys.Max());
				Assert.Equal(subject, Servers.Subject(msg));
				Assert.Equal("hello\r\n", msg.Body.ToString());
				pop.Quit();
			}
		}

		[Fact]
		public void RefusedLoginAndCommandThrow()
		{
			using (var smtp = new SMTPClient())
			{
				smtp.Connect(Servers.Host, Servers.Smtp, Encryption.None);
				var refused = Assert.Throws<EMailException>(() => smtp.Login(Servers.User, "wrong"));
				Assert.StartsWith("535", refused.Message);
			}
			using (var smtp = new SMTPClient())
			{
				smtp.Connect(Servers.Host, Servers.Smtp, Encryption.None);
				// A 600-character local part makes the server reject the sender, and the exception
				// message starts with its 5xx code.
				var refused = Assert.Throws<EMailException>(() => smtp.SendMail(EMailAddress.Parse(new string('a', 600) + "@localhost"), new[] { Servers.Address }, Servers.Message("x", "x")));
				Assert.StartsWith("5", refused.Message);
			}
		}
	}
}
