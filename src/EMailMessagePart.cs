/*
 * Reads and writes one MIME part: headers up to a blank line, then body lines up to the next
 * delimiter. Load consumes that delimiter line and reports through isLast whether it closed the
 * message, so the caller can call Load again on the same reader to get the next part. ToAttachment
 * builds a part from a file's bytes encoded in base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Net.EMail
{
	public class EMailMessagePart
	{
		public EMailHeaderCollection Headers { get; private set; }
		public StringBuilder Body { get; set; }

		public EMailMessagePart()
		{
			Headers = new EMailHeaderCollection();
			Body = new StringBuilder();
		}

		private static Regex headerRX = new Regex(@"^([^:]+):\s*(.*)$");

		public static EMailMessagePart Load(Stream stream, string boundary, out bool isLast)
		{
			using (TextReader sr = new StreamReader(stream, Encoding.UTF8, false, 65535, true))
				return Load(sr, boundary, out isLast);
		}

		public static EMailMessagePart Load(TextReader reader, string boundary, out bool isLast)
		{
			EMailMessagePart part =  new EMailMessagePart();
			string line;
			Match m;
			isLast = false;

			while ((line = reader.ReadLine()) != null)
			{
				if (line == "")
					break;

				m = headerRX.Match(line);
				if (m.Success && !char.IsWhiteSpace(line[0]))
					part.Headers.Add(m.Groups[1].Value, m.Groups[2].Value);
				else
				{
					if (part.Headers.Count >= 1)
					{
						part.Headers[part.Headers.Count - 1] = new KeyValuePair<string, string>(part.Headers[part.Headers.Count - 1].Key, part.Headers[part.Headers.Count - 1].Value + " " + line);
					}
				}
			}

			while ((line = reader.ReadLine()) != null)
			{
				// With boundary "abc", the line "--abc" ends this part, and "--abc--" also sets
				// isLast.
				if (line.StartsWith("--" + boundary))
				{
					//Hit next boundary, stop
					if (line.EndsWith(boundary + "--"))
						isLast = true;
					break;
				}
				part.Body.Append(line);
				part.Body.Append("\r\n");
			}

			// Running out of input counts as the last part, so the caller's loop stops.
			if (line == null)
				isLast = true;

			return part;
		}

		public static EMailMessagePart LoadString(string str, string boundary, out bool isLast)
		{
			using (TextReader sr = new StringReader(str))
				return Load(sr, boundary, out isLast);
		}

		public void Save(Stream stream)
		{
			// Writes UTF-8 without a byte-order mark and leaves the stream open after the writer
			// is disposed.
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
			StringBuilder sb = new StringBuilder();
			foreach (var h in Headers)
			{
				sb.AppendFormat("{0}: {1}", h.Key, h.Value);
				sb.Append("\r\n");
			}

			sb.Append("\r\n");

			string line;
			using (TextReader tr = new StringReader(Body.ToString()))
			{
				while ((line = tr.ReadLine()) != null)
				{
					sb.Append(line);
					sb.Append("\r\n");
				}
				return sb.ToString();
			}
		}
	}

	public static class Extensions
	{
		public static EMailMessagePart ToAttachment(this FileInfo file)
		{
			EMailMessagePart part = new EMailMessagePart();
			part.Headers.Add("Content-Disposition", String.Format("attachment; filename={0}", file.Name));
			part.Headers.Add("Content-Type", "application/octet-stream");
			part.Headers.Add("Content-Transfer-Encoding", "base64");

			using (Stream strm = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				byte[] buf = new byte[255];
				int cnt;

				// Each full 255-byte chunk becomes one 340-character base64 line with no padding,
				// because 255 is a multiple of three; only the final, shorter chunk may carry "="
				// padding.
				while ((cnt = strm.Read(buf, 0, buf.Length)) > 0)
					part.Body.AppendLine(Convert.ToBase64String(buf, 0, cnt));
			}

			return part;
		}
	}
}
