/*
 * Categories of failure passed to EMailException by the SMTP client.
 */
namespace System.Net.EMail
{
  public enum EMailErrorType
  {
    ProtocolError,
    EmptyResponse,
    UnexpectedResponse,
    InvalidData,
    NoUsableAuth,
  }
}
