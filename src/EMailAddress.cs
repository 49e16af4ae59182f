/*
 * Parses and formats single mail addresses written as addr, <addr> or "Name" <addr>, and
 * comma-separated lists of them. EMailAddressList.Parse cuts the text into segments at commas
 * outside double quotes and hands each segment to EMailAddress.Parse, which matches one regex.
 * ToString rebuilds the bracketed form, and Equals and GetHashCode both work on that rebuilt text
 * lowercased, so they stay consistent. The struct also reads and writes itself as two XML
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Schema;

namespace System.Net.EMail
{
	public struct EMailAddress : IXmlSerializable
	{
		
		/// <summary>
		/// The alternatives are tried in order at each position. Group 1 holds a bare &lt;addr&gt;.
		/// Groups 2 and 3 hold an optionally quoted name followed by &lt;addr&gt;. Group 4 takes
		/// the whole text otherwise. An empty string matches none of them, so TryParse returns
		/// false.
		/// </summary>
		static Regex rx = new Regex(@"(?:<([^>]+)>|\""{0,1}([^<\""]+)\""{0,1}\s*<([^>]+)>|(.+))");
		
		public static EMailAddress Parse(string str)
		{
			EMailAddress addr;

			if (!TryParse(str, out addr))
				throw new FormatException();

			return addr;
		}

		public static bool TryParse(string str, out EMailAddress addr)
		{
			var m = rx.Match(str);

			if (!m.Success)
			{
				addr = default(EMailAddress);
				return false;
			}

			if (m.Groups[4].Length > 0)
			{
				addr = new EMailAddress()
				{
					Address = m.Groups[4].Value,
				};
			}
			else
			{

				if (m.Groups[1].Length > 0)
				{
					addr = new EMailAddress()
					{
						Address = m.Groups[1].Value,
					};
				}
				else
				{
					addr = new EMailAddress()
					{
						Address = m.Groups[3].Value,
						DisplayName = m.Groups[2].Value.Trim(),
					};
				}
			}

			return true;

		}

		public string DisplayName { get; set; }
		public string Address { get; set; }

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			Address = reader.GetAttribute("Address");
			DisplayName = reader.GetAttribute("DisplayName");
			// Skip moves the reader past the whole element, so the caller continues with the next
			// node.
			reader.Skip();
		}

		public override string ToString()
		{
			if (String.IsNullOrEmpty(DisplayName))
				return String.Format("<{0}>", Address);
			else
				return String.Format("\"{0}\" <{1}>", DisplayName, Address);
		}

		public override bool Equals(object obj)
		{
			// The comparison is case-insensitive on the formatted text, so the display name counts
			// too, and any object whose ToString yields the same text compares equal.
			return obj != null && ToString().ToLower().Equals(obj.ToString().ToLower());
		}

		public override int GetHashCode()
		{
			return ToString().ToLower().GetHashCode();
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteAttributeString("Address", Address);
			writer.WriteAttributeString("DisplayName", DisplayName);
		}
	}

	public class EMailAddressList : List<EMailAddress>
	{
		
		public EMailAddressList()
			:base()
		{ }

		public EMailAddressList(IEnumerable<EMailAddress> addrs)
			: base(addrs)
		{ }

		public EMailAddressList(EMailAddress addr)
			: base(new EMailAddress[] { addr })
		{
		}

		public void Add(String addr)
		{
			Add(EMailAddress.Parse(addr));
		}

		public bool TryAdd(String addr)
		{
			EMailAddress emAddr;

			if (EMailAddress.TryParse(addr, out emAddr))
			{
				base.Add(emAddr);
				return true;
			}
			else
				return false;
		}

		public override string ToString()
		{
			return String.Join(", ", this.Select(q => q.ToString()));
		}

		public static bool TryParse(string str, out EMailAddressList lst)
		{
			try
			{
				lst = Parse(str);
				return true;
			}
			catch
			{
				lst = null;
				return false;
			}
		}

		public static EMailAddressList Parse(string str)
		{
			bool insideQuotes = false;
			StringBuilder curStr = new StringBuilder();

			EMailAddressList lst = new EMailAddressList();

			foreach (var ch in str)
			{
				if (ch == '"')
				{
					curStr.Append(ch);
					insideQuotes = !insideQuotes;
				}
				else if (ch == ',' && !insideQuotes)
				{
					lst.Add(curStr.ToString().Trim());
					curStr.Clear();
				}
				else
					curStr.Append(ch);
			}

			if (curStr.Length > 0)
				lst.Add(curStr.ToString().Trim());

			return lst;
		}
	}
}
