/*
 * Carries an error message together with an EMailErrorType value fixed at construction.
 */
using System;

namespace System.Net.EMail
{
	public class EMailException : Exception
	{
		public EMailErrorType Type { get; private set; }

		public EMailException(String message, EMailErrorType type)
			: base(message)
		{
			Type = type;
		}
	}
}
