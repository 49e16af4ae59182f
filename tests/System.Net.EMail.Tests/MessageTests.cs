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
			Assert.Equal("Content-Type: text/plain\r\nX-Mailer: test", headers.ToString());
		}

		internal const string Multipart =
			"Subject: parts\r\nContent-Type: multipart/mixed;\r\n boundary=\"XyZ\"\r\n\r\n" +
			"--XyZ\r\nContent-Type: text/plain\r\n\r\nfirst\r\n" +
			"--XyZ\r\nContent-Type: text/html\r\n\r\n<p>second</p>\r\n--XyZ--\r\n";

		[Fact]
		public void LoadsSingleAndMultipartMessages()
		{
			var single = EMailMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(
				"Subject: a long\r\n\tsubject\r\nFrom: a@b.org\r\n\r\nline one\r\nline two\r\n")));
			Assert.Equal(2, single.Headers.Count);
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
		}
	}
}
