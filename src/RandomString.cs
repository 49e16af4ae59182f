/*
 * Builds a string of the requested length by drawing each character independently from the given
 * charset, using one Random shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Net.EMail {
	internal static class RandomString {
		private static Random rng = new Random();

		public static string Generate(IEnumerable<char> charset, int length) {
			char[] charsetArray = charset as char[];
			if(charsetArray == null)
				charsetArray = charset.ToArray();
			char[] chars = new char[length];
			for(int i = 0; i < length; i++)
				chars[i] = charsetArray[rng.Next(0, charsetArray.Length)];
			return new string(chars);
		}
	}
}
