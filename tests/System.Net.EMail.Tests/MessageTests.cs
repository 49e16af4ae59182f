/*
 * Checks header-name normalization, composing a message with an attachment and loading it back,
 * and parsing folded headers and multipart bodies. The Multipart text is internal because the POP3
 * tests also deliver it to the server.
 */
using System.IO;
using System.Text;
using Xunit;

namespace System.Net.EMail.Tests
{
	public class MessageTests
	{
		[Fact]
		public void HeaderNamesAreNormalized()
		{
			var headers = new EMailHeaderCollection();
			headers.Add("content-TYPE", "text/plain");
			headers.Add("x-MAILER", "test");
			// Names become capitalized per hyphen-separated word, and headers are joined by CRLF
			// with no trailing one.
			Assert.Equal("Content-Type: text/plain\r\nX-Mailer: test", headers.ToString());
		}

		/// <summary>
		/// The boundary parameter sits on a folded continuation line, so the parser must unfold
		/// headers before it can find the boundary.
		/// </summary>
		internal const string Multipart =
			"Subject: parts\r\nContent-Type: multipart/mixed;\r\n boundary=\"XyZ\"\r\n\r\n" +
			"--XyZ\r\nContent-Type: text/plain\r\n\r\nfirst\r\n" +
			"--XyZ\r\nContent-Type: text/html\r\n\r\n<p>second</p>\r\n--XyZ--\r\n";

		[Fact]
		public void ComposedMessageLoadsBack()
		{
			// Seed 7 gives the same bytes on every run; they go to a fixed file in the temp
			// folder.
			var bytes = new byte[700];
			new Random(7).NextBytes(bytes);
			var file = new FileInfo(Path.Combine(Path.GetTempPath(), "attachment.bin"));
			File.WriteAllBytes(file.FullName, bytes);
			var msg = new EMailMessage();
			msg.Headers.Add("subject", "composed");
			msg.Body.Append("Gr\u00fc\u00dfe\r\n");
			msg.Parts.Add(file.ToAttachment());
			// Two calls to ToString give equal text, so the boundary stays fixed once the message
			// is formatted.
			Assert.Equal(msg.ToString(), msg.ToString());

			var saved = new MemoryStream();
			msg.Save(saved);
			saved.Position = 0;
			var loaded = EMailMessage.Load(saved);
			Assert.Equal("composed", loaded.Headers[0].Value);
			Assert.Equal(msg.MultipartBoundary, loaded.MultipartBoundary);
			// After saving and loading, the body becomes part 0 and the attachment part 1; the
			// attachment keeps its headers and is base64 text.
			Assert.Equal(2, loaded.Parts.Count);
			Assert.Equal("Gr\u00fc\u00dfe\r\n", loaded.Parts[0].Body.ToString());
			Assert.Equal(msg.Parts[0].Headers, loaded.Parts[1].Headers);
			Assert.Equal(bytes, Convert.FromBase64String(loaded.Parts[1].Body.ToString()));
		}

		[Fact]
		public void LoadsSingleAndMultipartMessages()
		{
			// Folded header lines are joined into one value: the three headers are Subject, From
			// and Received.
			var single = EMailMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(
				"Subject: a long\r\n\tsubject\r\nFrom: a@b.org\r\nReceived: by b.org;\r\n Fri, 11 Dec 2026 10:00:00 +0000\r\n\r\nline one\r\nline two\r\n")));
			Assert.Equal(3, single.Headers.Count);
			Assert.EndsWith("10:00:00 +0000", single.Headers[2].Value);
			Assert.StartsWith("a long", single.Headers[0].Value);
			Assert.EndsWith("subject", single.Headers[0].Value);
			Assert.Equal("line one\r\nline two\r\n", single.Body.ToString());
			Assert.Empty(single.Parts);

			var multi = EMailMessage.LoadString(Multipart);
			Assert.Equal("XyZ", multi.MultipartBoundary);
			Assert.Equal(2, multi.Parts.Count);
			Assert.Equal("first\r\n", multi.Parts[0].Body.ToString());
			Assert.Equal("text/html", multi.Parts[1].Headers[0].Value);
			Assert.Equal("<p>second</p>\r\n", multi.Parts[1].Body.ToString());

			// Text before the first boundary is dropped, and a colon inside the folded quoted name
			// stays in the header value.
			var preamble = EMailMessage.LoadString("Content-Type: multipart/mixed; boundary=XyZ\r\n\r\nThis is a multi-part message in MIME format.\r\n" +
				"--XyZ\r\nContent-Type: text/plain;\r\n name=\"notes 10:00.txt\"\r\n\r\nnotes\r\n--XyZ--\r\n");
			var notes = Assert.Single(preamble.Parts);
			Assert.EndsWith("name=\"notes 10:00.txt\"", Assert.Single(notes.Headers).Value);
			Assert.Equal("notes\r\n", notes.Body.ToString());
		}
	}
}
