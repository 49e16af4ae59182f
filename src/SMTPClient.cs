/*
 * Speaks SMTP over a TCP connection, either plain, wrapped in TLS from the first byte, or upgraded
 * with STARTTLS, and reports failures as EMailException with an EMailErrorType. Connect opens the
 * socket, and InitializeConnection builds the stream, an ASCII reader and a CRLF writer, then
 * checks the 220 greeting. Every later command shares that reader, writer and stream. Calls go
 * Connect, then optionally Login, then SendMail, then Quit. Each command writes one line, flushes,
 * mirrors both sides to DebugLogger and checks the reply code. The EHLO reply decides which AUTH
 * method Login uses, and the helo_sent and ehlo_sent flags keep the greeting from being repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace System.Net.EMail
{
  public class SMTPClient : IDisposable
  {
    /// <summary>
    /// Closes the stream and socket if Dispose was never called; the null-conditional calls skip a
    /// client that never connected.
    /// </summary>
    ~SMTPClient()
    {
      stream?.Close();
      tcp?.Close();
    }

    /// <summary>
    /// Order matters: EHLO parsing compares with &lt; Login, so Invalid and None rank below Login
    /// and Plain, and only a method not yet chosen can be replaced.
    /// </summary>
    private enum SMTPAuthenticationMethod
    {
      Invalid,
      None,
      Login,
      Plain,
    }
    /// <summary>
    /// Starts as Invalid and is changed only by SendEhlo; if no AUTH line names LOGIN or PLAIN, it
    /// stays Invalid and Login throws NoUsableAuth.
    /// </summary>
    private SMTPAuthenticationMethod auth = SMTPAuthenticationMethod.Invalid;
    private TcpClient tcp;
    private Stream stream;
    private TextReader reader;
    private TextWriter writer;
    /// <summary>
    /// Host name or IP text passed to AuthenticateAsClient as the TLS target name for certificate
    /// validation.
    /// </summary>
    private string hostname;
    /// <summary>
    /// helo_sent marks that some greeting was accepted; ehlo_sent marks an EHLO specifically, which
    /// Login needs for the AUTH list. Both are cleared after STARTTLS.
    /// </summary>
    private bool helo_sent = false, ehlo_sent = false;
    /// <summary>
    /// Optional sink for the protocol trace; each line is prefixed with C: or S: and flushed at
    /// once, with passwords and message bodies shown as *****.
    /// </summary>
    public TextWriter DebugLogger { get; set; }
    /// <summary>
    /// Set only by Connect; InitializeConnection branches on it to build the stream stack.
    /// </summary>
    public Encryption Encryption { get; private set; }
    public SMTPClient(TextWriter debugLogger = null)
    {
      this.DebugLogger = debugLogger;
    }
    /// <summary>
    /// Connects by name and keeps that name, not the resolved address, for TLS validation; the
    /// handshake and greeting check run before returning, so their exceptions surface here.
    /// </summary>
    public void Connect(string hostname, ushort port, Encryption encryption)
    {
      this.tcp = new TcpClient();

      this.Encryption = encryption;
      this.hostname = hostname;

      this.tcp.Connect(hostname, port);
      this.InitializeConnection();
    }
    /// <summary>
    /// Packs address and port into an endpoint and delegates.
    /// </summary>
    public void Connect(IPAddress ip, ushort port, Encryption encryption)
    {
      this.Connect(new IPEndPoint(ip, port), encryption);
    }
    public void Connect(IPEndPoint endPoint, Encryption encryption = Encryption.None)
    {
      this.tcp = new TcpClient();

      this.Encryption = encryption;
      // With no host name available, the IP text becomes the TLS target name, so the server
      // certificate must match it.
      this.hostname = endPoint.Address.ToString();

      this.tcp.Connect(endPoint);
      this.InitializeConnection();
    }
    /// <summary>
    /// Builds the stream stack for the chosen mode and consumes the server greeting, which must
    /// start with 220. SSL wraps the socket before any byte is read; StartTLS reads the greeting
    /// and negotiates in clear text first; None stays plain.
    /// </summary>
    private void InitializeConnection()
    {
      string response;
      if (this.Encryption == Encryption.SSL)
      {
        // leaveInnerStreamOpen is true, so the network stream stays owned by tcp and is closed
        // with it.
        this.stream = new SslStream(this.tcp.GetStream(), true);
        ((SslStream)this.stream).AuthenticateAsClient(this.hostname);

        // Replies are decoded as ASCII and commands are sent as UTF-8 without a byte order mark,
        // which would otherwise precede the first command. leaveOpen lets readers be replaced
        // without closing the stream, and NewLine is forced to CRLF because SMTP lines end that
        // way on every platform.
        this.reader = new StreamReader(this.stream, Encoding.ASCII, false, 65535, true);
        this.writer = new StreamWriter(this.stream, new UTF8Encoding(false), 65535, true)
        {
          NewLine = "\r\n",
        };
      }
      else if (this.Encryption == Encryption.StartTLS)
      {
        this.stream = this.tcp.GetStream();

        this.reader = new StreamReader(this.stream, Encoding.ASCII, false, 65535, true);
        this.writer = new StreamWriter(this.stream, new UTF8Encoding(false), 65535, true)
        {
          NewLine = "\r\n",
        };

        response = this.reader.ReadLine();
        this.DebugLogger?.WriteLine("S: {0}", response);
        this.DebugLogger?.Flush();
        // Reply handling used throughout: a null or empty line throws EmptyResponse; otherwise the
        // trimmed line starts the message. When the character at index 4 is '-', more lines are
        // read and their text from index 4 on is appended, space separated, until a line's index-4
        // character differs or the stream ends. For "554 Service unavailable", index 4 holds 'S',
        // so the message is that line alone, thrown as ProtocolError.
        if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("220"))
        {
          if (string.IsNullOrEmpty(response))
            throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

          StringBuilder sb = new StringBuilder();
          sb.Append(response.Trim());
          if (response.Length > 3 && response[4] == '-')
          {
            while ((response = this.reader.ReadLine()) != null)
            {
              if (response.Length > 3)
              {
                sb.Append(' ');
                sb.Append(response.Substring(4).Trim());
                if (response[4] != '-')
                  break;
              }
            }

            throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }
        // EHLO must precede STARTTLS; the flag check avoids a second EHLO on the same channel.
        if (!this.ehlo_sent)
          this.SendEhlo();

        this.DebugLogger?.WriteLine("C: STARTTLS");
        this.DebugLogger?.Flush();
        // The server must answer 220 before the TLS handshake starts.
        this.writer.WriteLine("STARTTLS");
        this.writer.Flush();

        response = this.reader.ReadLine();
        this.DebugLogger?.WriteLine("S: {0}", response);
        this.DebugLogger?.Flush();
        if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("220"))
        {
          if (string.IsNullOrEmpty(response))
            throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

          StringBuilder sb = new StringBuilder();
          sb.Append(response.Trim());
          if (response.Length > 3 && response[4] == '-')
          {
            while ((response = this.reader.ReadLine()) != null)
            {
              if (response.Length > 3)
              {
                sb.Append(' ');
                sb.Append(response.Substring(4).Trim());
                if (response[4] != '-')
                  break;
              }
            }

            throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }

        // Pending output is flushed before the TLS layer wraps the same connection.
        this.stream.Flush();
        // From here on everything is encrypted; the reader and writer are rebuilt because the
        // earlier ones still point at the plain stream.
        this.stream = new SslStream(this.stream, true);
        ((SslStream)this.stream).AuthenticateAsClient(this.hostname);

        this.reader = new StreamReader(this.stream, Encoding.ASCII, false, 65535, true);
        this.writer = new StreamWriter(this.stream, new UTF8Encoding(false), 65535, true)
        {
          NewLine = "\r\n"
        };

        // Clearing both flags forces a fresh greeting over TLS: EHLO the next time Login runs, or
        // HELO if SendMail comes first.
        this.helo_sent = this.ehlo_sent = false;
      }
      else
      {
        this.stream = this.tcp.GetStream();

        this.reader = new StreamReader(this.stream, Encoding.ASCII, false, 65535, true);
        this.writer = new StreamWriter(this.stream, new UTF8Encoding(false), 65535, true)
        {
          NewLine = "\r\n"
        };
      }

      // StartTLS already consumed the greeting before the upgrade, so only the other modes read it
      // here.
      if (this.Encryption != Encryption.StartTLS)
      {
        response = this.reader.ReadLine();
        this.DebugLogger?.WriteLine("S: {0}", response);
        this.DebugLogger?.Flush();
        if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("220"))
        {
          if (string.IsNullOrEmpty(response))
            throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

          StringBuilder sb = new StringBuilder();
          sb.Append(response.Trim());
          if (response.Length > 3 && response[4] == '-')
          {
            while ((response = this.reader.ReadLine()) != null)
            {
              if (response.Length > 3)
              {
                sb.Append(' ');
                sb.Append(response.Substring(4).Trim());
                if (response[4] != '-')
                  break;
              }
            }

            throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }
      }
    }
    /// <summary>
    /// Sends HELO with the local machine name unless some greeting already succeeded, and expects a
    /// single 250 line. It sets only helo_sent, leaving ehlo_sent false so a later Login still
    /// sends EHLO.
    /// </summary>
    private void SendHelo()
    {
      if (this.ehlo_sent || this.helo_sent)
        return;

      this.DebugLogger?.WriteLine("C: HELO {0}", Dns.GetHostName());
      this.DebugLogger?.Flush();
      this.writer.WriteLine("HELO {0}", Dns.GetHostName());
      this.writer.Flush();

      string response = this.reader.ReadLine();
      this.DebugLogger?.WriteLine("S: {0}", response);
      this.DebugLogger?.Flush();
      if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("250"))
      {
        if (string.IsNullOrEmpty(response))
          throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

        StringBuilder sb = new StringBuilder();
        sb.Append(response.Trim());
        if (response.Length > 3 && response[4] == '-')
        {
          while ((response = this.reader.ReadLine()) != null)
          {
            if (response.Length > 3)
            {
              sb.Append(' ');
              sb.Append(response.Substring(4).Trim());
              if (response[4] != '-')
                break;
            }
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }

        throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
      }

      this.helo_sent = true;
    }
    private void SendEhlo()
    {
      if (this.ehlo_sent)
        return;

      this.DebugLogger?.WriteLine("C: EHLO {0}", Dns.GetHostName());
      this.DebugLogger?.Flush();
      this.writer.WriteLine("EHLO {0}", Dns.GetHostName());
      this.writer.Flush();

      string response = this.reader.ReadLine();
      while (true)
      {
        this.DebugLogger?.WriteLine("S: {0}", response);
        this.DebugLogger?.Flush();
        if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("250"))
        {
          if (string.IsNullOrEmpty(response))
            throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

          StringBuilder sb = new StringBuilder();
          sb.Append(response.Trim());
          if (response.Length > 3 && response[4] == '-')
          {
            while ((response = this.reader.ReadLine()) != null)
            {
              if (response.Length > 3)
              {
                sb.Append(' ');
                sb.Append(response.Substring(4).Trim());
                if (response[4] != '-')
                  break;
              }
            }

            throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }
        // Substring(4) skips the code and separator, so "250-AUTH PLAIN LOGIN" yields "AUTH PLAIN
        // LOGIN".
        if (response.Substring(4).ToUpper().StartsWith("AUTH"))
        {
          // Both tests search the whole line, so LOGIN wins when both appear: for "250-AUTH PLAIN
          // LOGIN" auth becomes Login, and the second test then fails because Login is not below
          // Login. A line naming only PLAIN gives Plain.
          if (this.auth < SMTPAuthenticationMethod.Login && response.ToUpper().Contains("LOGIN"))
            this.auth = SMTPAuthenticationMethod.Login;
          if (this.auth < SMTPAuthenticationMethod.Login && response.ToUpper().Contains("PLAIN"))
            this.auth = SMTPAuthenticationMethod.Plain;
        }

        if (response.StartsWith("250 "))
          break;

        // End of stream ends the loop with whatever was collected, and both flags are still set
        // below.
        if ((response = this.reader.ReadLine()) == null) break;
      }
      this.helo_sent = this.ehlo_sent = true;
    }
    /// <summary>
    /// Authenticates with the method chosen from the EHLO reply, sending EHLO first if needed. Each
    /// path ends with a 235 reply jumping to the None case to return; any other reply throws.
    /// </summary>
    public void Login(string username, string password)
    {
      this.SendEhlo();

      string response;
      switch (this.auth)
      {
        case SMTPAuthenticationMethod.Plain:
          this.DebugLogger?.WriteLine("C: AUTH PLAIN *****");
          this.DebugLogger?.Flush();
          // The PLAIN credential is one Base64 string of user, NUL, user, NUL, password in UTF-8,
          // with the username filling both identity fields; for user "a" and password "b" the
          // bytes are a\0a\0b.
          this.writer.WriteLine("AUTH PLAIN {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}\0{0}\0{1}", username, password))));
          this.writer.Flush();

          response = this.reader.ReadLine();
          this.DebugLogger?.WriteLine("S: {0}", response);
          this.DebugLogger?.Flush();
          if (!string.IsNullOrEmpty(response) && response.ToUpper().StartsWith("235"))
            // Successfully logged in.
            goto case SMTPAuthenticationMethod.None;
          else
          {
            if (string.IsNullOrEmpty(response))
              throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

            StringBuilder sb = new StringBuilder();
            sb.Append(response.Trim());
            if (response.Length > 3 && response[4] == '-')
            {
              while ((response = this.reader.ReadLine()) != null)
              {
                if (response.Length > 3)
                {
                  sb.Append(' ');
                  sb.Append(response.Substring(4).Trim());
                  if (response[4] != '-')
                    break;
                }
              }

              throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
            }

            throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
          }
        // LOGIN is a three-step exchange: each 334 prompt is answered with one Base64 UTF-8 line,
        // username first, then password.
        case SMTPAuthenticationMethod.Login:
          this.DebugLogger?.WriteLine("C: AUTH LOGIN");
          this.DebugLogger?.Flush();
          this.writer.WriteLine("AUTH LOGIN");
          this.writer.Flush();

          response = this.reader.ReadLine();
          this.DebugLogger?.WriteLine("S: {0}", response);
          this.DebugLogger?.Flush();
          if (!string.IsNullOrEmpty(response) && response.ToUpper().StartsWith("334")) // Username prompt.
          {
            // The username is logged in its Base64 form; the password line below is masked.
            this.DebugLogger?.WriteLine("C: {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(username)));
            this.DebugLogger?.Flush();
            this.writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(username)));
            this.writer.Flush();

            response = this.reader.ReadLine();
            this.DebugLogger?.WriteLine("S: {0}", response);
            this.DebugLogger?.Flush();
            if (!string.IsNullOrEmpty(response) && response.ToUpper().StartsWith("334")) // Password prompt.
            {
              this.DebugLogger?.WriteLine("C: *****");
              this.DebugLogger?.Flush();
              this.writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(password)));
              this.writer.Flush();

              response = this.reader.ReadLine();
              this.DebugLogger?.WriteLine("S: {0}", response);
              this.DebugLogger?.Flush();
              if (!string.IsNullOrEmpty(response) && response.ToUpper().StartsWith("235"))
                // Successfully logged in.
                goto case SMTPAuthenticationMethod.None;
              else
              {
                if (string.IsNullOrEmpty(response))
                  throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

                StringBuilder sb = new StringBuilder();
                sb.Append(response.Trim());
                if (response.Length > 3 && response[4] == '-')
                {
                  while ((response = this.reader.ReadLine()) != null)
                  {
                    if (response.Length > 3)
                    {
                      sb.Append(' ');
                      sb.Append(response.Substring(4).Trim());
                      if (response[4] != '-')
                        break;
                    }
                  }

                  throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
                }

                throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
              }
            }
            else
            {
              if (string.IsNullOrEmpty(response))
                throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

              StringBuilder sb = new StringBuilder();
              sb.Append(response.Trim());
              if (response.Length > 3 && response[4] == '-')
              {
                while ((response = this.reader.ReadLine()) != null)
                {
                  if (response.Length > 3)
                  {
                    sb.Append(' ');
                    sb.Append(response.Substring(4).Trim());
                    if (response[4] != '-')
                      break;
                  }
                }

                throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
              }

              throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
            }
          }
          else
          {
            if (string.IsNullOrEmpty(response))
              throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

            StringBuilder sb = new StringBuilder();
            sb.Append(response.Trim());
            if (response.Length > 3 && response[4] == '-')
            {
              while ((response = this.reader.ReadLine()) != null)
              {
                if (response.Length > 3)
                {
                  sb.Append(' ');
                  sb.Append(response.Substring(4).Trim());
                  if (response[4] != '-')
                    break;
                }
              }

              throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
            }

            throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
          }

        // Invalid lands here, since no usable AUTH method was seen.
        default:
          throw new EMailException("No usable authentication method.", EMailErrorType.NoUsableAuth);

        case SMTPAuthenticationMethod.None:
          return;
      }
    }
    /// <summary>
    /// Runs one mail transaction: MAIL FROM, one RCPT TO per recipient, DATA, then the body. It
    /// sends a plain HELO first if no greeting has succeeded. Each step expects 250 except DATA,
    /// which expects 354; the first refused step throws and nothing further is sent.
    /// </summary>
    public void SendMail(EMailAddress from, IEnumerable<EMailAddress> receipients, EMailMessage msg)
    {
      if (!this.ehlo_sent && !this.helo_sent)
        this.SendHelo();

      this.DebugLogger?.WriteLine("C: MAIL FROM: <{0}>", from.Address);
      this.DebugLogger?.Flush();
      this.writer.WriteLine("MAIL FROM: <{0}>", from.Address);
      this.writer.Flush();

      string response = this.reader.ReadLine();
      this.DebugLogger?.WriteLine("S: {0}", response);
      this.DebugLogger?.Flush();
      if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("250"))
      {
        if (string.IsNullOrEmpty(response))
          throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

        StringBuilder sb = new StringBuilder();
        sb.Append(response.Trim());
        if (response.Length > 3 && response[4] == '-')
        {
          while ((response = this.reader.ReadLine()) != null)
          {
            if (response.Length > 3)
            {
              sb.Append(' ');
              sb.Append(response.Substring(4).Trim());
              if (response[4] != '-')
                break;
            }
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }

        throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
      }

      // Recipients are enumerated once, in order; an empty sequence sends no RCPT and goes
      // straight to DATA.
      foreach (EMailAddress receipient in receipients)
      {
        this.DebugLogger?.WriteLine("C: RCPT TO <{0}>", receipient.Address);
        this.DebugLogger?.Flush();
        this.writer.WriteLine("RCPT TO: <{0}>", receipient.Address);
        this.writer.Flush();

        response = this.reader.ReadLine();
        this.DebugLogger?.WriteLine("S: {0}", response);
        this.DebugLogger?.Flush();
        if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("250"))
        {
          if (string.IsNullOrEmpty(response))
            throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

          StringBuilder sb = new StringBuilder();
          sb.Append(response.Trim());
          if (response.Length > 3 && response[4] == '-')
          {
            while ((response = this.reader.ReadLine()) != null)
            {
              if (response.Length > 3)
              {
                sb.Append(' ');
                sb.Append(response.Substring(4).Trim());
                if (response[4] != '-')
                  break;
              }
            }

            throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }
      }

      this.DebugLogger?.WriteLine("C: DATA");
      this.DebugLogger?.Flush();
      this.writer.WriteLine("DATA");
      this.writer.Flush();

      response = this.reader.ReadLine();
      this.DebugLogger?.WriteLine("S: {0}", response);
      this.DebugLogger?.Flush();
      // 354 means the server is ready to take the body.
      if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("354"))
      {
        if (string.IsNullOrEmpty(response))
          throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

        StringBuilder sb = new StringBuilder();
        sb.Append(response.Trim());
        if (response.Length > 3 && response[4] == '-')
        {
          while ((response = this.reader.ReadLine()) != null)
          {
            if (response.Length > 3)
            {
              sb.Append(' ');
              sb.Append(response.Substring(4).Trim());
              if (response[4] != '-')
                break;
            }
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }

        throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
      }

      this.DebugLogger?.WriteLine("C: *****");
      this.DebugLogger?.Flush();
      // Dot-stuffing: Multiline lets ^ match after every newline, and each line starting with '.'
      // gets a second dot, except a ".\r\n" that ends the whole text. For example,
      // "Hi\r\n.sig\r\n.\r\n" becomes "Hi\r\n..sig\r\n.\r\n". No terminator is added here and the
      // reply is read next, so the message text must end with that "." line.
      this.writer.Write(Regex.Replace(msg.ToString(), @"^\.(?!\r\n\z)", "..", RegexOptions.Multiline));
      this.writer.Flush();

      response = this.reader.ReadLine();
      this.DebugLogger?.WriteLine("S: {0}", response);
      this.DebugLogger?.Flush();
      // A 250 after the body means the server accepted the message.
      if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("250"))
      {
        if (string.IsNullOrEmpty(response))
          throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

        StringBuilder sb = new StringBuilder();
        sb.Append(response.Trim());
        if (response.Length > 3 && response[4] == '-')
        {
          while ((response = this.reader.ReadLine()) != null)
          {
            if (response.Length > 3)
            {
              sb.Append(' ');
              sb.Append(response.Substring(4).Trim());
              if (response[4] != '-')
                break;
            }
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }

        throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
      }
    }
    /// <summary>
    /// Ends the session; a reply other than 221 throws before the socket is closed, leaving cleanup
    /// to Dispose.
    /// </summary>
    public void Quit()
    {
      this.DebugLogger?.WriteLine("C: QUIT");
      this.DebugLogger?.Flush();

      this.writer.WriteLine("QUIT");
      this.writer.Flush();

      string response = this.reader.ReadLine();
      this.DebugLogger?.WriteLine("S: {0}", response);
      this.DebugLogger?.Flush();
      if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("221"))
      {
        if (string.IsNullOrEmpty(response))
          throw new EMailException("Empty response.", EMailErrorType.EmptyResponse);

        StringBuilder sb = new StringBuilder();
        sb.Append(response.Trim());
        if (response.Length > 3 && response[4] == '-')
        {
          while ((response = this.reader.ReadLine()) != null)
          {
            if (response.Length > 3)
            {
              sb.Append(' ');
              sb.Append(response.Substring(4).Trim());
              if (response[4] != '-')
                break;
            }
          }

          throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
        }

        throw new EMailException(sb.ToString(), EMailErrorType.ProtocolError);
      }

      this.tcp.Close();
    }
    /// <summary>
    /// Closes the stream before the socket; the null checks let it run on a client that never
    /// connected.
    /// </summary>
    public void Dispose()
    {
      this.stream?.Close();
      this.tcp?.Close();
    }
  }
}
