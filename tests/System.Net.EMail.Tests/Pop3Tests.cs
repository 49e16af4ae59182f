/*
 * Delivers messages through SMTP and reads them back with POP3Client over each encryption,
 * checking list, unique ids, full and partial retrieval, delete and reset, and refused login.
 * These tests assume that the newest message has the highest number in List.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace System.Net.EMail.Tests
{
	public class Pop3Tests
	{
		[Theory]
		[InlineData(Encryption.None, Servers.Pop3)]
		[InlineData(Encryption.StartTLS, Servers.Pop3)]
		[InlineData(Encryption.SSL, Servers.Pop3s)]
		public void ReadsMailbox(Encryption encryption, ushort port)
		{
			var subject = "pop3 " + Guid.NewGuid();
			Dictionary<int, int> list;
			// Body lines that begin with a dot, or consist only of one, check dot handling in both
			// directions.
			Servers.Deliver(Servers.Message(subject, "one\r\n.two\r\n.\r\nthr\u00e9e"));
			using (var pop = new POP3Client())
			{
				pop.Connect(Servers.Host, port, encryption);
				pop.Login(Servers.User, Servers.Password);
				list = pop.List();
				int id = list.Keys.Max();
				Assert.True(list[id] > 0);
				Assert.Equal(list.Keys.OrderBy(k => k), pop.UniqueId().Keys.OrderBy(k => k));

				var msg = pop.Retrieve(id);
				Assert.Equal(subject, Servers.Subject(msg));
				Assert.Equal("one\r\n.two\r\n.\r\nthr\u00e9e\r\n", msg.Body.ToString());
				// Retrieve with a line count returns the headers plus that many body lines, here
				// "one\r\n".
				Assert.Equal("one\r\n", pop.Retrieve(id, 1).Body.ToString());

				// Reset undoes the first Delete. The second Delete is committed by Quit, so the
				// next session sees one message fewer.
				pop.Delete(id);
				pop.Reset();
				pop.Delete(id);
				pop.Quit();
			}
			using (var pop = new POP3Client())
			{
				pop.Connect(Servers.Host, port, encryption);
				// The second user reads the same mailbox, which also checks that its escaped,
				// non-ASCII password is accepted.
				pop.Login(Servers.QuotingUser, Servers.QuotingPassword);
				Assert.Equal(list.Count - 1, pop.List().Count);
				pop.Quit();
			}
		}

		[Fact]
		public void MultipartMessageLeavesSessionUsable()
		{
			Servers.Deliver(EMailMessage.LoadString(MessageTests.Multipart));
			using (var pop = new POP3Client())
			{
				pop.Connect(Servers.Host, Servers.Pop3);
				pop.Login(Servers.User, Servers.Password);
				int id = pop.List().Keys.Max();
				Assert.Equal("<p>second</p>\r\n", pop.Retrieve(id).Parts[1].Body.ToString());
				// A count of 0 gives the headers only, so no parts are parsed.
				var headers = pop.Retrieve(id, 0);
				Assert.Equal("parts", Servers.Subject(headers));
				Assert.Empty(headers.Parts);
				// Four body lines reach far enough into the multipart body to yield the first
				// part.
				Assert.Equal("first\r\n", pop.Retrieve(id, 4).Parts[0].Body.ToString());
				// After the full and partial retrievals, the session still answers further
				// commands.
				Assert.Contains(id, pop.UniqueId().Keys);
				pop.Quit();
			}
		}

		[Fact]
		public void RefusedLoginThrows()
		{
			using (var pop = new POP3Client())
			{
				pop.Connect(Servers.Host, Servers.Pop3);
				var refused = Assert.Throws<EMailException>(() => pop.Login(Servers.User, "wrong"));
				Assert.StartsWith("-ERR", refused.Message);
			}
		}
	}
}
