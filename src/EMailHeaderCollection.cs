/*
 * Holds headers in insertion order with duplicates allowed, renders each one as "Key: Value" and
 * joins them with CRLF.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Net.EMail
{
	public class EMailHeaderCollection : List<KeyValuePair<string,string>>
	{
		public static string NormalizeHeaderName(string name)
		{
			// Capitalizes each hyphen-separated piece, so "content-TYPE" becomes "Content-Type".
			return String.Join("-", name.Split('-').Select(q => (q.Length > 0) ? (q.Substring(0, 1).ToUpper() + q.Substring(1).ToLower()) : ""));
		}

		public void Add(string key, string value)
		{
			Add(new KeyValuePair<string, string>(NormalizeHeaderName(key), value));
		}

		public string[] ToStrings()
		{
			return this.Select(q => String.Format("{0}: {1}", q.Key, q.Value)).ToArray();
		}

		public override string ToString()
		{
			return String.Join("\r\n", ToStrings());
		}
	}
}
