/*
 * Reads a mail message from text into headers plus either a plain body or a list of parts, and
 * writes it back out. Load collects headers up to the first blank line and takes the boundary from
 * a multipart Content-Type. It then hands the reader to EMailMessagePart.Load once per part until
 * the closing delimiter or the end of input. ToString writes the headers, a blank line and either
 * the parts between delimiter lines or the body, and ends with a lone "." line that Load drops
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace System.Net.EMail
{
	public class EMailMessage
	{
		public EMailHeaderCollection Headers { get; private set; }
		public StringBuilder Body { get; set; }
		public List<EMailMessagePart> Parts { get; private set; }

		public string MultipartBoundary { get; set; }

		public EMailMessage()
		{
			Headers = new EMailHeaderCollection();
			Body = new StringBuilder();
			Parts = new List<EMailMessagePart>();
		}

		static System.Text.RegularExpressions.Regex headerRX = new System.Text.RegularExpressions.Regex(@"^([^:]+):\s*(.*)$");

		public static EMailMessage Load(Stream stream)
		{
			// Decodes as UTF-8 without byte-order-mark detection and leaves the caller's stream
			// open.
			using (TextReader sr = new StreamReader(stream, Encoding.UTF8, false, 65535, true))
				return Load(sr);
		}

		public static EMailMessage Load(TextReader reader)
		{
			EMailMessage msg = new EMailMessage();

			string line;
			System.Text.RegularExpressions.Match m;

			//1. Load in headers

			while ((line = reader.ReadLine()) != null)
			{
				if (line == "")
					break;

				m = headerRX.Match(line);
				// A line that has no colon or starts with whitespace is folded into the previous
				// header with a space between them; such a line before any header is dropped.
				if (m.Success && !char.IsWhiteSpace(line[0]))
					msg.Headers.Add(m.Groups[1].Value, m.Groups[2].Value);
				else
				{
					if (msg.Headers.Count >= 1)
					{
						msg.Headers[msg.Headers.Count - 1] = new KeyValuePair<string, string>(msg.Headers[msg.Headers.Count - 1].Key, msg.Headers[msg.Headers.Count - 1].Value + " " + line);
					}
				}
			}

			bool multipart = false;
			msg.MultipartBoundary = null;
			foreach (var h in msg.Headers.Where(q => q.Key.ToLower().Equals("content-type")).ToArray())
			{
				if (h.Value.ToLower().StartsWith("multipart"))
				{
					multipart = true;

					foreach (var segment in h.Value.Split(';'))
					{
						var parameter = segment.Trim();
						if (parameter.ToLower().StartsWith("boundary="))
							msg.MultipartBoundary = parameter.Substring(9).Trim().Trim('"', '\'').Trim();
					}
				}
			}

			Console.WriteLine("**MPBOUND: {0}", (String.IsNullOrEmpty(msg.MultipartBoundary)) ? "<NULL>" : msg.MultipartBoundary);
			if (multipart)
			{
				if (msg.Headers.Where(q => q.Key.ToLower().Equals("mime-version")).Count() <= 0)
					msg.Headers.Add("MIME-Version", "1.0");

				//Skip blank lines and the preamble
				do
				{
					// If the input runs out here, line stays null and the message is returned with
					// no parts.
					if ((line = reader.ReadLine()) == null)
						break;

					line = line.Trim();
				}
				while (!line.StartsWith("--"));

				if (line == null)
					return msg;

				if (line.Length < 3)
					throw new FormatException();

				if (!line.StartsWith("--"))
					throw new FormatException();

				// The boundary that splits the parts comes from this first delimiter line, not
				// from MultipartBoundary.
				line = line.Substring(2);

				bool isLast;

				do
				{
					var part = EMailMessagePart.Load(reader, line, out isLast);

					msg.Parts.Add(part);
				}
				while (!isLast);
			}
			else
			{
				while ((line = reader.ReadLine()) != null)
				{
					// A "." line ends the body only when nothing follows it; otherwise it is kept
					// as body text.
					if (line == "." && reader.Peek() < 0)
						break;

					msg.Body.Append(line);
					msg.Body.Append("\r\n");
				}
			}

			return msg;
		}

		public static EMailMessage LoadString(string str)
		{
			using (TextReader sr = new StringReader(str))
				return Load(sr);
		}

		public void Save(Stream stream)
		{
			using (TextWriter tw = new StreamWriter(stream, new UTF8Encoding(false), 65535, true))
				Save(tw);
		}

		public void Save(TextWriter writer)
		{
			writer.Write(ToString());
			writer.Flush();
		}

		public override string ToString()
		{
			return ToString(null);
		}

		public string ToString(string boundary=null)
		{
			if (String.IsNullOrEmpty(boundary))
			{
				// The generated boundary is stored, so repeated calls and a later Save write the
				// same delimiter.
				if (String.IsNullOrEmpty(MultipartBoundary))
				{
					MultipartBoundary = boundary = RandomString.Generate("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 10);
				}
				else
					boundary = MultipartBoundary;
			}

			StringBuilder sb = new StringBuilder();
			foreach (var h in Headers)
			{
				sb.AppendFormat("{0}: {1}", h.Key, h.Value);
				sb.Append("\r\n");
			}

			if (Parts.Count > 0 && !Headers.Any(q => q.Key.ToLower().Equals("content-type")))
			{
				sb.AppendFormat("Content-Type: multipart/mixed; boundary=\"{0}\"", boundary);
				sb.Append("\r\n");
			}

			sb.Append("\r\n");

			var parts = new List<EMailMessagePart>(Parts);
			if (parts.Count > 0)
			{
				// The body becomes the first part of a copied list, typed text/html when it
				// contains "<html" in any case and text/plain otherwise, while Parts itself is
				// left unchanged.
				if (Body.Length > 0)
				{
					EMailMessagePart part = new EMailMessagePart();
					part.Body.Append(Body.ToString());
					part.Headers.Clear();
					if (part.Body.ToString().IndexOf("<html", StringComparison.InvariantCultureIgnoreCase) >= 0)
						part.Headers.Add("Content-Type", "text/html");
					else
						part.Headers.Add("Content-Type", "text/plain");

					parts.Insert(0, part);
				}


				for (int i = 0; i < parts.Count; i++)
				{
					sb.Append("--" + boundary);
					sb.Append("\r\n");
					sb.Append(parts[i].ToString());
				}
				sb.Append("--" + boundary + "--");
				sb.Append("\r\n.\r\n");

			}
			else
			{
				string line;
				// Reading the body again line by line turns every line ending into CRLF.
				using (TextReader tr = new StringReader(Body.ToString()))
				{
					while ((line = tr.ReadLine()) != null)
					{
						sb.Append(line);
						sb.Append("\r\n");
					}
				}
				sb.Append(".\r\n");
			}

			

			return sb.ToString();
		}
	}
}
