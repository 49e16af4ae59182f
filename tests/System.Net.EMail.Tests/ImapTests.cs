/*
 * Runs IMAPClient against the local test server: login with each encryption and authentication
 * method, refused logins, folder management, and message append, fetch, flags, copy and expunge.
 * LoggedIn returns an open session on the plain port with default login, and the caller must
 * dispose it. The folder and message tests create folders named with a fresh GUID, so earlier runs
 * against the shared mailbox do not affect the counts they assert.
 */
using System.Linq;
using Xunit;
using static System.Net.EMail.IMAPClient;

namespace System.Net.EMail.Tests
{
	public class ImapTests
	{
		static IMAPClient LoggedIn()
		{
			var imap = new IMAPClient();
			imap.Connect(Servers.Host, Servers.Imap);
			imap.Login(Servers.User, Servers.Password);
			return imap;
		}

		/// <summary>
		/// Each row pairs an encryption with the port that serves it: SSL uses the Imaps port, and
		/// StartTLS upgrades the plain port.
		/// </summary>
		[Theory]
		[InlineData(Encryption.None, Servers.Imap, AuthenticationMethod.Login)]
		[InlineData(Encryption.StartTLS, Servers.Imap, AuthenticationMethod.SASLLogin)]
		[InlineData(Encryption.SSL, Servers.Imaps, AuthenticationMethod.SASLPlain)]
		public void LogsIn(Encryption encryption, ushort port, AuthenticationMethod method)
		{
			using (var imap = new IMAPClient())
			{
				imap.Connect(Servers.Host, port, encryption);
				imap.Login(Servers.User, Servers.Password, method);
				imap.SelectFolder("INBOX");
			}
		}

		[Fact]
		public void LogsInWithPasswordThatNeedsQuoting()
		{
			using (var imap = new IMAPClient())
			{
				imap.Connect(Servers.Host, Servers.Imap);
				imap.Login(Servers.QuotingUser, Servers.QuotingPassword);
				imap.SelectFolder("INBOX");
			}
		}

		[Theory]
		[InlineData(AuthenticationMethod.Login)]
		[InlineData(AuthenticationMethod.SASLLogin)]
		[InlineData(AuthenticationMethod.SASLPlain)]
		public void RefusedLoginThrows(AuthenticationMethod method)
		{
			using (var imap = new IMAPClient())
			{
				imap.Connect(Servers.Host, Servers.Imap);
				var refused = Assert.Throws<EMailException>(() => imap.Login(Servers.User, "wrong", method));
				// A refused login surfaces as EMailException, and its message carries the server's
				// NO response.
				Assert.Contains("NO", refused.Message);
			}
		}

		[Fact]
		public void ManagesFolders()
		{
			// The space in the name checks that folder names are quoted; the "N" format gives 32
			// hex digits without hyphens.
			var name = "F " + Guid.NewGuid().ToString("N");
			using (var imap = LoggedIn())
			{
				imap.CreateFolder(name);
				imap.CreateFolder(name + "/Child");
				imap.RenameFolder(name + "/Child", name + "/Renamed");
				// With no folder selected, ListFolders returns top-level folders; once one is
				// selected (below), it returns only that folder's children.
				var top = imap.ListFolders();
				Assert.Contains(top, f => f.Name == "INBOX");
				Assert.Contains(top, f => f.Name == name);
				imap.SelectFolder(name);
				Assert.Equal(name, imap.SelectedFolder);
				var child = Assert.Single(imap.ListFolders());
				Assert.Equal(name + "/Renamed", child.Name);
				Assert.Equal(name, child.ParentName);
				imap.DeleteFolder(name + "/Renamed");
				// After its only child is deleted, the selected folder lists no children.
				Assert.Empty(imap.ListFolders());
			}
		}

		[Fact]
		public void ManagesMessages()
		{
			var name = "M" + Guid.NewGuid().ToString("N");
			using (var imap = LoggedIn())
			{
				imap.CreateFolder(name);
				imap.CreateFolder(name + "/Copies");
				// Assigning SelectedFolder selects the folder just as SelectFolder does.
				imap.SelectedFolder = name;
				imap.AppendMessage(Servers.Message("first", "one"));
				// The non-ASCII letter and the line holding a lone dot check that append stores
				// the body unaltered.
				imap.AppendMessage(Servers.Message("second", "tw\u00f6\r\n.\r\nlines"));
				// UniqueId maps sequence numbers to UIDs. The folder is new, so its two messages
				// are numbers 1 and 2.
				var uids = imap.UniqueId();
				Assert.Equal(new[] { 1, 2 }, uids.Keys.OrderBy(k => k));
				Assert.Equal(uids[2], imap.UniqueId(2));
				// Fetch takes either a sequence number or a UID from UniqueId; a fetched body ends
				// with an added CRLF.
				Assert.Equal("first", Servers.Subject(imap.Fetch(1)));
				Assert.Equal("tw\u00f6\r\n.\r\nlines\r\n", imap.Fetch(uids[2]).Body.ToString());
				Assert.Equal(new[] { "first", "second" }, imap.Fetch(new[] { 1, 2 }).OrderBy(m => m.Key).Select(m => Servers.Subject(m.Value)));
				Assert.Equal(new[] { "one\r\n", "tw\u00f6\r\n.\r\nlines\r\n" }, imap.Fetch(new[] { uids[1], uids[2] }).OrderBy(m => m.Key).Select(m => m.Value.Body.ToString()));

				// Flags can be set and read by UID or by sequence number, and both address the
				// same message.
				imap.AddFlags(uids[1], new[] { @"\Flagged" });
				imap.AddFlags(2, new[] { @"\Deleted" });
				Assert.Contains(@"\Flagged", imap.GetFlags(uids[1]));
				Assert.Contains(@"\Flagged", imap.GetFlags(1));
				Assert.Contains(@"\Deleted", imap.GetFlags(new[] { 1, 2 }).Single(f => f.Key == 2).Value);
				Assert.Contains(@"\Deleted", imap.GetFlags(uids[2]));

				imap.CopyMessage(1, name + "/Copies");
				imap.CopyMessage(uids[2], name + "/Copies");
				// Expunge removes message 2, which carries \Deleted, leaving only sequence number
				// 1; the copy made earlier survives in Copies.
				imap.Expunge();
				Assert.Equal(new[] { 1 }, imap.UniqueId().Keys);

				imap.SelectFolder(name + "/Copies");
				Assert.Equal(2, imap.UniqueId().Count);
				// The copy of the first message keeps its \Flagged flag.
				Assert.Contains(@"\Flagged", imap.GetFlags(imap.UniqueId(1)));
			}
		}
	}
}
