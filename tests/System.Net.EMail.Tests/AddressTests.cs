/*
 * Exercises parsing, formatting, equality and XML serialization of single addresses and
 * comma-separated address lists. RoundTrip writes a value to an XML string with XmlSerializer and
 * reads it back, so a test can compare the copy with the original using Equal. Letter nests an
 * address and a list as properties, so the same round trip also covers them inside another object.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace System.Net.EMail.Tests
{
	public class Letter
	{
		public EMailAddress From { get; set; }
		public EMailAddressList To { get; set; }
	}

	public class AddressTests
	{
		/// <summary>
		/// Serializes and deserializes with the same serializer for T. The returned object is a new
		/// instance, so the Equal checks in the XML test depend on value equality, not reference
		/// equality.
		/// </summary>
		static T RoundTrip<T>(T value)
		{
			var serializer = new XmlSerializer(typeof(T));
			var xml = new StringWriter();
			serializer.Serialize(xml, value);
			return (T)serializer.Deserialize(new StringReader(xml.ToString()));
		}

		[Fact]
		public void ParsesAndFormatsAddresses()
		{
			// A bare address gains angle brackets when formatted, and brackets are stripped from
			// Address when parsed.
			Assert.Equal("<a@b.org>", EMailAddress.Parse("a@b.org").ToString());
			Assert.Equal("a@b.org", EMailAddress.Parse("<a@b.org>").Address);
			var named = EMailAddress.Parse("Ann Example <ann@b.org>");
			Assert.Equal("Ann Example", named.DisplayName);
			Assert.Equal("ann@b.org", named.Address);
			var quoted = EMailAddress.Parse("\"Last, First\" <lf@b.org>");
			Assert.Equal("Last, First", quoted.DisplayName);
			// A display name containing a comma is quoted on output, so the comma cannot be read
			// as a list separator.
			Assert.Equal("\"Last, First\" <lf@b.org>", quoted.ToString());
			// Equality here ignores the case of the address and whether it was written in
			// brackets.
			Assert.Equal(EMailAddress.Parse("A@B.org"), EMailAddress.Parse("<a@b.org>"));
			Assert.NotEqual(EMailAddress.Parse("a@b.org"), EMailAddress.Parse("c@b.org"));
			Assert.False(EMailAddress.TryParse("", out _));
		}

		[Fact]
		public void ParsesAndFormatsAddressLists()
		{
			var list = EMailAddressList.Parse("a@b.org, \"Last, First\" <lf@b.org>");
			Assert.Equal(2, list.Count);
			Assert.Equal("Last, First", list[1].DisplayName);
			list.Add("c@b.org");
			Assert.True(list.TryAdd("Dee <d@b.org>"));
			Assert.False(list.TryAdd(""));
			// "Dee" was added unquoted but is written quoted, and entries keep the order in which
			// they were added.
			Assert.Equal("<a@b.org>, \"Last, First\" <lf@b.org>, <c@b.org>, \"Dee\" <d@b.org>", list.ToString());
			Assert.True(EMailAddressList.TryParse(list.ToString(), out var again));
			// Formatting and then parsing must give a list equal to the original.
			Assert.Equal(list, again);
		}

		[Fact]
		public void AddressesRoundTripThroughXml()
		{
			var ann = EMailAddress.Parse("\"Ann Example\" <ann@b.org>");
			var list = EMailAddressList.Parse("a@b.org, \"Last, First\" <lf@b.org>");
			Assert.Equal(ann, RoundTrip(ann));
			Assert.Equal(list, RoundTrip(list));
			var letter = RoundTrip(new Letter { From = ann, To = list });
			Assert.Equal(ann, letter.From);
			Assert.Equal(list, letter.To);
		}

		[Fact]
		public void MalformedAddressListIsRefused()
		{
			// A single empty entry makes the whole list fail, and the out value is null rather
			// than a partial list.
			Assert.False(EMailAddressList.TryParse("a@b.org, , c@b.org", out var list));
			Assert.Null(list);
			Assert.Throws<FormatException>(() => EMailAddressList.Parse("a@b.org, , c@b.org"));
		}
	}
}
