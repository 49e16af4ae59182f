/*
 * Connection security modes: plain, TLS from the start, or a STARTTLS upgrade.
 */
namespace System.Net.EMail
{
  public enum Encryption
  {
    None,
    SSL,
    StartTLS,
  }
}
