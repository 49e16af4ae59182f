/*
 * Implements a synchronous, line-based IMAP client over one TCP connection, optionally using TLS
 * from the start or switching to it after a STARTTLS exchange. Connect opens the socket and checks
 * the server greeting, Login authenticates, and SelectFolder sets the mailbox that AppendMessage
 * and ListFolders work against. Every other method sends one tagged command, or one per item in
 * the AddFlags batches, then reads lines until the tagged completion line. Each command gets a
 * fresh tag built from a random number, and a reply succeeds only when it starts with that tag
 * followed by OK; from Login onward a tagged NO or BAD becomes a ProtocolError EMailException. The
 * reader decodes bytes as ISO-8859-1 so that each byte becomes one char, which Fetch relies on to
 * count literal lengths and to rebuild UTF-8 text. An optional DebugLogger mirrors the exchange,
 * with C: for lines sent and S: for lines received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Net.EMail
{
    /// <summary>
    /// All methods share one reader and one writer. Calls cannot overlap: each method reads its own
    /// replies straight off the shared reader, so a second command started before the first
    /// returned would consume the wrong lines.
    /// </summary>
    public class IMAPClient : IDisposable
    {
        /// <summary>
        /// Chooses how Login sends the credentials; each value selects one branch of the switch in
        /// Login.
        /// </summary>
        public enum AuthenticationMethod
        {
            /// <summary>
            /// Plain IMAP LOGIN command, with the user name and password sent as quoted strings
            /// whose backslashes and quotes are escaped.
            /// </summary>
            Login,
            /// <summary>
            /// AUTHENTICATE LOGIN: after each + continuation the client sends one base64 line, the
            /// user name first and then the password.
            /// </summary>
            SASLLogin,
            /// <summary>
            /// AUTHENTICATE PLAIN: after a single + continuation the client sends one base64 line
            /// holding user name, NUL, user name, NUL, password.
            /// </summary>
            SASLPlain
        }

        /// <summary>
        /// Socket created by Connect; it stays null until then, and Dispose allows for that with
        /// null-conditional calls.
        /// </summary>
        private TcpClient tcp;
        /// <summary>
        /// Holds either the raw network stream or an SslStream wrapped around it; reader and writer
        /// are always built over whatever this field holds at that moment.
        /// </summary>
        private Stream stream;
        /// <summary>
        /// Decodes server bytes as ISO-8859-1, one char per byte, so char counts equal byte counts
        /// and Fetch can recover the original bytes.
        /// </summary>
        private TextReader reader;
        /// <summary>
        /// Encodes UTF-8 without a byte-order mark and ends lines with CRLF as IMAP requires; every
        /// command is flushed right after it is written, so nothing waits in the buffer.
        /// </summary>
        private TextWriter writer;

        /// <summary>
        /// Name passed to AuthenticateAsClient, which checks the server certificate against it; in
        /// the IPEndPoint overload it is the address text.
        /// </summary>
        private string hostname;
        /// <summary>
        /// Source of command tags: each command uses the letter A followed by rng.Next(), a
        /// non-negative int.
        /// </summary>
        private Random rng;
        /// <summary>
        /// Last folder whose SELECT returned a tagged OK; it stays null until SelectFolder first
        /// succeeds.
        /// </summary>
        private string selectedFolder;
        /// <summary>
        /// Reading returns the last successfully selected folder. Assigning sends a SELECT over the
        /// network and throws on failure, and the old value then stays in place.
        /// </summary>
        public string SelectedFolder
        {
            get { return selectedFolder; }
            set { SelectFolder(value); }
        }

        /// <summary>
        /// When set, every line sent (C:) and received (S:) is written here and flushed at once;
        /// passwords appear only as *****.
        /// </summary>
        public TextWriter DebugLogger { get; set; }
        /// <summary>
        /// Set by Connect before InitializeConnection runs, because that method branches on it to
        /// decide how TLS is handled.
        /// </summary>
        public Encryption Encryption { get; private set; }

        /// <summary>
        /// Only prepares logging and the tag generator; nothing touches the network until Connect
        /// is called.
        /// </summary>
        public IMAPClient(TextWriter debugLogger = null)
        {
            this.DebugLogger = debugLogger;
            this.rng = new Random();
        }

        /// <summary>
        /// Resolves the host and connects by name, records the encryption mode and host name for
        /// TLS, then reads the greeting through InitializeConnection. Login must be called after
        /// this.
        /// </summary>
        public void Connect(string hostname, ushort port, Encryption encryption = Encryption.None)
        {
            this.tcp = new TcpClient();
            this.tcp.Connect(hostname, port);
            this.Encryption = encryption;
            this.hostname = hostname;

            InitializeConnection();
        }
        /// <summary>
        /// Wraps the address and port in an IPEndPoint and hands off to that overload.
        /// </summary>
        public void Connect(IPAddress ip, ushort port, Encryption encryption = Encryption.None)
        {
            Connect(new IPEndPoint(ip, port), encryption);
        }
        /// <summary>
        /// Same as the host-name overload, except TLS validation uses the IP address text, because
        /// no host name is known here.
        /// </summary>
        public void Connect(IPEndPoint endPoint, Encryption encryption = Encryption.None)
        {
            this.tcp = new TcpClient();
            this.tcp.Connect(endPoint);
            this.Encryption = encryption;
            this.hostname = endPoint.Address.ToString();

            InitializeConnection();
        }

        /// <summary>
        /// Builds the stream, reader and writer for the chosen mode and reads the server greeting.
        /// SSL wraps the socket in TLS before any IMAP text is exchanged. StartTLS reads the
        /// greeting in clear text, sends STARTTLS, and only then switches to TLS. None stays in
        /// clear text. Any greeting other than * OK throws: an empty line gives EmptyResponse, *
        /// BAD gives ProtocolError, and anything else gives UnexpectedResponse.
        /// </summary>
        private void InitializeConnection()
        {
            string response;

            if (this.Encryption == Encryption.SSL)
            {
                // AuthenticateAsClient performs the TLS handshake and checks the certificate
                // against hostname before any IMAP line is read.
                this.stream = new SslStream(this.tcp.GetStream());
                ((SslStream)this.stream).AuthenticateAsClient(this.hostname);

                // leaveOpen set to true keeps the underlying stream alive when a reader or writer
                // is closed or replaced; Dispose closes the stream separately.
                this.reader = new StreamReader(this.stream, Encoding.GetEncoding("ISO-8859-1"), false, 65535, true);
                this.writer = new StreamWriter(this.stream, new UTF8Encoding(false), 65535, true)
                {
                    NewLine = "\r\n"
                };
            }
            else if (this.Encryption == Encryption.StartTLS)
            {
                // Starts in clear text, because STARTTLS has to be negotiated in plain IMAP first.
                this.stream = this.tcp.GetStream();
                this.reader = new StreamReader(this.stream, Encoding.GetEncoding("ISO-8859-1"), false, 65535, true);
                this.writer = new StreamWriter(this.stream, new UTF8Encoding(false), 65535, true)
                {
                    NewLine = "\r\n"
                };

                // The greeting is read here instead of in the shared check further down, because
                // it must arrive before STARTTLS is sent.
                response = this.reader.ReadLine();

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                // ToUpper makes the check case-insensitive, so a greeting beginning * ok is also
                // accepted.
                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("* OK"))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else if (response.ToUpper().StartsWith("* BAD"))
                    {
                        throw new EMailException(response, EMailErrorType.ProtocolError);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }

                // Fresh tag for this command; the server's completion line must begin with it.
                string id = string.Format("A{0}", rng.Next());

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine(string.Format("C: {0} STARTTLS", id));
                    DebugLogger.Flush();
                }

                this.writer.WriteLine("{0} STARTTLS", id);
                this.writer.Flush();

                // Only one line is read, so the tagged reply has to come directly after STARTTLS
                // with no untagged lines in between.
                response = this.reader.ReadLine();

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                // The tag is A plus digits, which ToUpper leaves unchanged, so only the status
                // word is compared case-insensitively. For example, tag A42 needs a line starting
                // with A42 OK.
                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)))
                    {
                        throw new EMailException(response, EMailErrorType.ProtocolError);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }

                // After the tagged OK the same socket is wrapped in TLS and the handshake runs.
                // Reader and writer are then rebuilt so that all later traffic goes through the
                // encrypted stream.
                this.stream = new SslStream(this.tcp.GetStream());
                ((SslStream)this.stream).AuthenticateAsClient(this.hostname);

                this.reader = new StreamReader(this.stream, Encoding.GetEncoding("ISO-8859-1"), false, 65535, true);
                this.writer = new StreamWriter(this.stream, new UTF8Encoding(false), 65535, true)
                {
                    NewLine = "\r\n"
                };
            }
            else
            {
                this.stream = this.tcp.GetStream();
                this.reader = new StreamReader(this.stream, Encoding.GetEncoding("ISO-8859-1"), false, 65535, true);
                this.writer = new StreamWriter(this.stream, new UTF8Encoding(false), 65535, true)
                {
                    NewLine = "\r\n"
                };
            }
            // StartTLS already read and checked its greeting, so only the SSL and None modes read
            // it here.
            if (this.Encryption != Encryption.StartTLS)
            {
                response = this.reader.ReadLine();

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("* OK"))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else if (response.ToUpper().StartsWith("* BAD"))
                    {
                        throw new EMailException(response, EMailErrorType.ProtocolError);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the credentials by the chosen method, then reads one line that must be the tagged
        /// OK for this command; a tagged NO or BAD becomes a ProtocolError. Each SASL branch checks
        /// its own + continuation lines before sending credentials.
        /// </summary>
        public void Login(string username, string password, AuthenticationMethod authenticationMethod = AuthenticationMethod.Login)
        {
            string response;
            // One tag is shared by the AUTHENTICATE or LOGIN command and by the completion check
            // after the switch.
            string id = string.Format("A{0}", rng.Next());

            switch (authenticationMethod)
            {
                case AuthenticationMethod.SASLLogin:
                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("C: {0} AUTHENTICATE LOGIN", id);
                        DebugLogger.Flush();
                    }

                    this.writer.WriteLine("{0} AUTHENTICATE LOGIN", id);
                    this.writer.Flush();

                    response = this.reader.ReadLine();
                    // The server must answer with a + continuation before any credential is sent;
                    // any other reply aborts with UnexpectedResponse.
                    if (string.IsNullOrEmpty(response) || !response.StartsWith("+"))
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }

                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("S: {0}", response);
                        DebugLogger.Flush();
                    }

                    // For example, the user name bob is sent as Ym9i.
                    string user = Convert.ToBase64String(Encoding.UTF8.GetBytes(username));

                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("C: {0}", user);
                        DebugLogger.Flush();
                    }

                    this.writer.WriteLine(user);
                    this.writer.Flush();

                    response = this.reader.ReadLine();
                    if (string.IsNullOrEmpty(response) || !response.StartsWith("+"))
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }

                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("S: {0}", response);
                        DebugLogger.Flush();
                    }

                    // The log records this line only as *****, while the real base64 value goes to
                    // the server.
                    string pass = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));

                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("C: *****");
                        DebugLogger.Flush();
                    }

                    this.writer.WriteLine(pass);
                    this.writer.Flush();

                    // The final completion line is read after the switch.
                    break;
                case AuthenticationMethod.SASLPlain:
                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("C: {0} AUTHENTICATE PLAIN", id);
                        DebugLogger.Flush();
                    }

                    this.writer.WriteLine("{0} AUTHENTICATE PLAIN", id);
                    this.writer.Flush();

                    response = this.reader.ReadLine();
                    if (string.IsNullOrEmpty(response) || !response.StartsWith("+"))
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }

                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("S: {0}", response);
                        DebugLogger.WriteLine("C: *****");
                        DebugLogger.Flush();
                    }

                    // Both the authorization identity and the authentication identity are the user
                    // name. For user bob and password pw, the encoded text is bob, NUL, bob, NUL,
                    // pw.
                    this.writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}\0{0}\0{1}", username, password))));
                    this.writer.Flush();

                    break;
                case AuthenticationMethod.Login:
                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("C: {0} LOGIN \"{1}\" *****", id, username);
                        DebugLogger.Flush();
                    }

                    // Backslashes are doubled before quotes are escaped, so the backslashes added
                    // for quotes are not doubled again. For example, the password a"b goes out as
                    // the quoted string "a\"b".
                    this.writer.WriteLine("{0} LOGIN \"{1}\" \"{2}\"", id, username.Replace("\\", "\\\\").Replace("\"", "\\\""), password.Replace("\\", "\\\\").Replace("\"", "\\\""));
                    this.writer.Flush();

                    break;
                default:
                    // Reached only for values outside the three named members.
                    throw new EMailException("No valid authentication method selected.", EMailErrorType.NoUsableAuth);
            }

            // For LOGIN this is the first reply line; for the SASL methods it follows the last
            // credential line.
            response = this.reader.ReadLine();

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }
        }

        /// <summary>
        /// Uploads a message to the currently selected folder using APPEND with a byte-count
        /// literal. The command line announces the size, the server must answer + before the
        /// message text is sent, and untagged lines are then skipped until the tagged result.
        /// SelectFolder must have succeeded first: selectedFolder is null before that, and calling
        /// Replace on it would throw.
        /// </summary>
        public void AppendMessage(EMailMessage msg)
        {
            string response;
            string content = msg.ToString();
            // Drops the final three characters of the rendered message, then trims surrounding
            // whitespace; the literal size is computed on what remains.
            content = content.Substring(0, content.Length - 3).Trim();

            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} APPEND \"{1}\" {{{2}}}", id, selectedFolder.Replace("\"", "\\\""), Encoding.UTF8.GetByteCount(content));
                DebugLogger.Flush();
            }

            // {{{2}}} prints the size inside braces, for example {1234}. GetByteCount uses UTF-8
            // to match the writer's encoding, so the announced size equals the number of bytes
            // actually written.
            this.writer.WriteLine("{0} APPEND \"{1}\" {{{2}}}", id, selectedFolder.Replace("\\", "\\\\").Replace("\"", "\\\""), Encoding.UTF8.GetByteCount(content));
            this.writer.Flush();

            response = this.reader.ReadLine();
            if (response != null && response.StartsWith("+"))
            {
                // WriteLine sends the message followed by CRLF, and that CRLF ends the APPEND
                // command line after the literal.
                this.writer.WriteLine(content);
                this.writer.Flush();

                // Untagged lines, such as mailbox size updates, are only logged. The loop stops at
                // the first line starting with this tag, or at null when the stream ends.
                while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
                {
                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("S: {0}", response);
                        DebugLogger.Flush();
                    }
                }

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                    {
                        throw new EMailException(response, EMailErrorType.ProtocolError);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }
            }
            else
            {
                // No + continuation arrived, so the message text is never sent.
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }
        }

        /// <summary>
        /// Sends EXPUNGE and logs each untagged * line, one per removed message. The first line
        /// that does not start with * must be the tagged OK.
        /// </summary>
        public void Expunge()
        {
            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} EXPUNGE", id);
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} EXPUNGE", id);
            this.writer.Flush();

            // Unlike most methods, this loop ends on the first line without a leading *, not on a
            // tag match; the completion check below then judges that line.
            while ((response = this.reader.ReadLine()) != null && response.StartsWith("*"))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }
            }

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }
        }

        /// <summary>
        /// Returns the UID of the message with sequence number id, or null if no untagged FETCH
        /// line arrived. Every untagged line must match * n FETCH (UID u), and the value from the
        /// last such line wins. For example, * 3 FETCH (UID 117) gives 117.
        /// </summary>
        public string UniqueId(int id)
        {
            string response;
            string id2 = string.Format("A{0}", rng.Next());
            string uid = null;

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} FETCH {1} UID", id2, id);
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} FETCH {1} UID", id2, id);
            this.writer.Flush();

            // The loop ends at the line starting with this command's tag; every line before it
            // must be untagged FETCH data.
            while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id2))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                // Untagged lines must start with * and a space; a blank line or a + continuation
                // throws before the regex is tried.
                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("* "))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }

                // Group 1 is the sequence number and group 2 is everything after UID up to the
                // closing parenthesis. Any other untagged line, such as an EXISTS update, throws
                // UnexpectedResponse.
                Match m = Regex.Match(response, @"\*\s+([0-9]+)\s+FETCH\s+\(UID\s+([^\)]+)\)", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
                uid = m.Groups[2].Value;
            }

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id2)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id2)) || response.ToUpper().StartsWith(string.Format("{0} NO", id2)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }

            return uid;
        }

        /// <summary>
        /// Maps every sequence number in the selected folder to its UID using FETCH 1:*. For
        /// example, the lines * 1 FETCH (UID 40) and * 2 FETCH (UID 41) give {1: 40, 2: 41}; a
        /// repeated sequence number overwrites the earlier entry.
        /// </summary>
        public Dictionary<int, string> UniqueId()
        {
            Dictionary<int, string> uids = new Dictionary<int, string>();
            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} FETCH 1:* UID", id);
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} FETCH 1:* UID", id);
            this.writer.Flush();

            while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("* "))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }

                Match m = Regex.Match(response, @"\*\s+([0-9]+)\s+FETCH\s+\(UID\s+([^\)]+)\)", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
                // The regex passes only digits to int.Parse, but a number beyond the int range
                // would still throw OverflowException.
                uids[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
            }

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }

            return uids;
        }

        /// <summary>
        /// Copies the message with sequence number id into targetFolder. Only one reply line is
        /// read, so any untagged line arriving before the tagged OK is treated as an unexpected
        /// response.
        /// </summary>
        public void CopyMessage(int id, string targetFolder)
        {
            string response;
            string id2 = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} COPY {1} \"{2}\"", id2, id, targetFolder.Replace("\"", "\\\""));
                DebugLogger.Flush();
            }

            // The folder name goes out as a quoted string with backslashes and quotes escaped,
            // while the log line above escapes only the quotes.
            this.writer.WriteLine("{0} COPY {1} \"{2}\"", id2, id, targetFolder.Replace("\\", "\\\\").Replace("\"", "\\\""));
            this.writer.Flush();

            response = this.reader.ReadLine();

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id2)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id2)) || response.ToUpper().StartsWith(string.Format("{0} NO", id2)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }
        }

        /// <summary>
        /// Same as the sequence-number overload but sends UID COPY. The uid is inserted unquoted,
        /// so it can hold an IMAP set such as 5:9.
        /// </summary>
        public void CopyMessage(string uid, string targetFolder)
        {
            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} UID COPY {1} \"{2}\"", id, uid, targetFolder.Replace("\"", "\\\""));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} UID COPY {1} \"{2}\"", id, uid, targetFolder.Replace("\\", "\\\\").Replace("\"", "\\\""));
            this.writer.Flush();

            response = this.reader.ReadLine();

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }
        }

        /// <summary>
        /// Sends SELECT, skips the untagged status lines, and records folderName as selectedFolder
        /// only after the tagged OK. If anything throws, the previous selection remains.
        /// </summary>
        public void SelectFolder(string folderName)
        {
            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} SELECT \"{1}\"", id, folderName.Replace("\"", "\\\""));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} SELECT \"{1}\"", id, folderName.Replace("\\", "\\\\").Replace("\"", "\\\""));
            this.writer.Flush();

            // SELECT returns several untagged lines, with flags, counts and response codes, before
            // the tagged result. They are checked only for the leading * and space, then ignored.
            while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("* "))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }

            // Reached only after a tagged OK, so AppendMessage and ListFolders always work against
            // a folder the server accepted.
            selectedFolder = folderName;
        }

        /// <summary>
        /// One mailbox entry from LIST: its name with any quoting removed, plus its attribute flags
        /// such as \HasNoChildren.
        /// </summary>
        public struct FolderInfo
        {
            public string Name { get; private set; }
            public string[] Flags { get; private set; }
            /// <summary>
            /// Derived with Path.GetDirectoryName, so it is the part before the last slash.
            /// INBOX/Sub gives INBOX, and a name with no separator gives an empty string.
            /// </summary>
            public string ParentName
            {
                get
                {
                    return Path.GetDirectoryName(this.Name);
                }
            }

            internal FolderInfo(string name, IEnumerable<string> flags)
            {
                this.Name = name;
                // Copies the flags into a new array, so the struct does not hold on to the
                // caller's enumerable.
                this.Flags = flags.ToArray();
            }

            public override string ToString()
            {
                // The name and flags are inserted without XML escaping, with the flags joined by
                // single spaces.
                return string.Format("<Folder Name=\"{0}\" Flags=\"{1}\"/>", this.Name, string.Join(" ", Flags));
            }
        }

        /// <summary>
        /// Lists the folders one level below the selected folder, or at the top level when none is
        /// selected, using LIST with a reference and the % wildcard. Each untagged line becomes one
        /// FolderInfo, in the order the server sent them.
        /// </summary>
        public FolderInfo[] ListFolders()
        {
            List<FolderInfo> folders = new List<FolderInfo>();

            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} LIST \"{1}\" \"%\"", id, (string.IsNullOrEmpty(SelectedFolder) ? "" : SelectedFolder.Trim('/') + "/").Replace("\"", "\\\""));
                DebugLogger.Flush();
            }

            // The reference is SelectedFolder with its outer slashes trimmed, plus one slash: both
            // /INBOX/ and INBOX become INBOX/, and with no selection it is empty. The % wildcard
            // matches names that contain no further hierarchy delimiter.
            this.writer.WriteLine("{0} LIST \"{1}\" \"%\"", id, (string.IsNullOrEmpty(SelectedFolder) ? "" : SelectedFolder.Trim('/') + "/").Replace("\\", "\\\\").Replace("\"", "\\\""));
            this.writer.Flush();

            while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("* "))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }

                // Group 1 is the attribute list inside the parentheses and must not be empty.
                // Group 2 is the delimiter, quoted or bare. Group 3 is the rest of the line, which
                // is the name. For example, * LIST (\HasNoChildren) "/" "INBOX/Sent" gives the
                // flag \HasNoChildren and the name "INBOX/Sent" with its quotes still attached.
                Match m = Regex.Match(response, @"\*\s+LIST\s+\(([^\)]+)\)\s+((?:""[^""]+""|[^\s]+))\s+(.*)$", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }

                string name = m.Groups[3].Value;
                if (name.StartsWith("\""))
                {
                    // Strips the surrounding quotes and replaces each backslash escape with the
                    // character it escapes, so a backslash-quote pair inside the name becomes a
                    // plain quote.
                    name = Regex.Replace(name.Substring(1, name.Length - 2), @"\\(.)", "$1");
                }

                // Flags are split on runs of whitespace, so (\Noselect \HasChildren) gives two
                // entries.
                folders.Add(new FolderInfo(name, Regex.Split(m.Groups[1].Value, @"[\s]+")));
            }

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }

            return folders.ToArray();
        }

        /// <summary>
        /// Creates a folder by its full name. One reply line is read, and it must be the tagged OK.
        /// </summary>
        public void CreateFolder(string name)
        {
            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} CREATE \"{1}\"", id, name.Replace("\"", "\\\""));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} CREATE \"{1}\"", id, name.Replace("\\", "\\\\").Replace("\"", "\\\""));
            this.writer.Flush();

            response = this.reader.ReadLine();

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }
        }

        /// <summary>
        /// Deletes a folder by its full name. As with CreateFolder, any untagged line arriving
        /// before the tagged reply throws.
        /// </summary>
        public void DeleteFolder(string name)
        {
            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} DELETE \"{1}\"", id, name.Replace("\"", "\\\""));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} DELETE \"{1}\"", id, name.Replace("\\", "\\\\").Replace("\"", "\\\""));
            this.writer.Flush();

            response = this.reader.ReadLine();

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }
        }

        /// <summary>
        /// Renames the folder name to newname, with both names quoted and escaped. selectedFolder
        /// is left unchanged, even if it named the renamed folder.
        /// </summary>
        public void RenameFolder(string name, string newname)
        {
            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} RENAME \"{1}\" \"{2}\"", id, name.Replace("\"", "\\\""), newname.Replace("\"", "\\\""));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} RENAME \"{1}\" \"{2}\"", id, name.Replace("\\", "\\\\").Replace("\"", "\\\""), newname.Replace("\\", "\\\\").Replace("\"", "\\\""));
            this.writer.Flush();

            response = this.reader.ReadLine();

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }
        }

        /// <summary>
        /// Adds flags to one message by UID, wrapping it in a one-entry list for the batch
        /// overload.
        /// </summary>
        public void AddFlags(string uid, string[] flags)
        {
            AddFlags(new KeyValuePair<string, IEnumerable<string>>[]
            {
                new KeyValuePair<string, IEnumerable<string>>(uid, flags)
            });
        }

        /// <summary>
        /// Sends one UID STORE +FLAGS command per entry, each with its own tag, and waits for that
        /// tag's reply before sending the next. A failure throws at that entry, and entries already
        /// sent stay applied on the server. Flags are joined by spaces without escaping, so \Seen
        /// and \Flagged become (\Seen \Flagged).
        /// </summary>
        public void AddFlags(IEnumerable<KeyValuePair<string, IEnumerable<string>>> uids_flags)
        {
            string response;

            foreach (var uid_flags in uids_flags)
            {
                string id = string.Format("A{0}", rng.Next());

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("C: {0} UID STORE {1} +FLAGS ({2})", id, uid_flags.Key, string.Join(" ", uid_flags.Value));
                    DebugLogger.Flush();
                }

                this.writer.WriteLine("{0} UID STORE {1} +FLAGS ({2})", id, uid_flags.Key, string.Join(" ", uid_flags.Value));
                this.writer.Flush();

                // The server echoes the new flags as untagged FETCH lines; they are logged and
                // discarded.
                while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
                {
                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("S: {0}", response);
                        DebugLogger.Flush();
                    }
                }

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                    {
                        throw new EMailException(response, EMailErrorType.ProtocolError);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }
            }
        }

        /// <summary>
        /// Single-message form of the sequence-number batch below.
        /// </summary>
        public void AddFlags(int id, string[] flags)
        {
            AddFlags(new KeyValuePair<int, IEnumerable<string>>[]
            {
                new KeyValuePair<int, IEnumerable<string>>(id, flags)
            });
        }

        /// <summary>
        /// Same as the UID batch but sends STORE, so the keys are sequence numbers within the
        /// selected folder.
        /// </summary>
        public void AddFlags(IEnumerable<KeyValuePair<int, IEnumerable<string>>> ids_flags)
        {
            string response;

            foreach (var id_flags in ids_flags)
            {
                string id = string.Format("A{0}", rng.Next());

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("C: {0} STORE {1} +FLAGS ({2})", id, id_flags.Key, string.Join(" ", id_flags.Value));
                    DebugLogger.Flush();
                }

                this.writer.WriteLine("{0} STORE {1} +FLAGS ({2})", id, id_flags.Key, string.Join(" ", id_flags.Value));
                this.writer.Flush();

                while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
                {
                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("S: {0}", response);
                        DebugLogger.Flush();
                    }
                }

                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
                {
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new EMailException(response, EMailErrorType.EmptyResponse);
                    }
                    else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                    {
                        throw new EMailException(response, EMailErrorType.ProtocolError);
                    }
                    else
                    {
                        throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the flags of one message by UID, or null when the server sent no FETCH line for
        /// it.
        /// </summary>
        public string[] GetFlags(string uid)
        {
            // The request asks for this UID alone, so flags[0] holds the entry for it.
            var flags = GetFlags(new string[] { uid });

            if (flags.Length == 0)
            {
                return null;
            }
            else
            {
                return flags[0].Value;
            }
        }

        /// <summary>
        /// Fetches flags for several UIDs with one UID FETCH, the UIDs joined by commas. Each
        /// untagged line must have UID as the first item inside the parentheses, with FLAGS after
        /// it. Results follow the server's order, not the order of uids. An empty flag list ()
        /// yields a one-element array holding an empty string, because Regex.Split on an empty
        /// string returns one empty piece.
        /// </summary>
        public KeyValuePair<string, string[]>[] GetFlags(string[] uids)
        {
            List<KeyValuePair<string, string[]>> flags = new List<KeyValuePair<string, string[]>>();

            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} UID FETCH {1} (FLAGS)", id, string.Join(",", uids));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} UID FETCH {1} (FLAGS)", id, string.Join(",", uids));
            this.writer.Flush();

            while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                // Group 1 is the UID token and group 2 the text inside FLAGS ( ). For example, * 4
                // FETCH (UID 88 FLAGS (\Seen)) gives 88 and \Seen. A line with FLAGS before UID
                // does not match and throws.
                Match m = Regex.Match(response, @"\*\s+[0-9]+\s+FETCH\s+\(\s*UID\s+([^\s]+)\s+.*FLAGS\s+\(([^\)]*)\)\s*.*\)", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }

                string uid = m.Groups[1].Value;
                string[] flgs = Regex.Split(m.Groups[2].Value, @"\s+");

                flags.Add(new KeyValuePair<string, string[]>(uid, flgs));
            }
            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }

            return flags.ToArray();
        }

        /// <summary>
        /// Sequence-number counterpart of GetFlags(string).
        /// </summary>
        public string[] GetFlags(int id)
        {
            var flags = GetFlags(new int[] { id });

            if (flags.Length == 0)
            {
                return null;
            }
            else
            {
                return flags[0].Value;
            }
        }

        /// <summary>
        /// Fetches flags by sequence number. Unlike the UID form, the regex allows any items before
        /// FLAGS, and results are keyed by the number in * n FETCH.
        /// </summary>
        public KeyValuePair<int, string[]>[] GetFlags(int[] ids)
        {
            List<KeyValuePair<int, string[]>> flags = new List<KeyValuePair<int, string[]>>();

            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} FETCH {1} (FLAGS)", id, string.Join(",", ids));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} FETCH {1} (FLAGS)", id, string.Join(",", ids));
            this.writer.Flush();

            while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                // Group 1 is the sequence number; the .* before FLAGS lets a UID item or other
                // data come first.
                Match m = Regex.Match(response, @"\*\s+([0-9]+)\s+FETCH\s+\(.*FLAGS\s+\(([^\)]*)\)\s*.*\)", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }

                int id2 = int.Parse(m.Groups[1].Value);
                string[] flgs = Regex.Split(m.Groups[2].Value, @"\s+");

                flags.Add(new KeyValuePair<int, string[]>(id2, flgs));
            }

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }

            return flags.ToArray();
        }

        /// <summary>
        /// Returns the message with this UID, or null if the server did not return it under exactly
        /// this string.
        /// </summary>
        public EMailMessage Fetch(string uid)
        {
            var msgs = Fetch(new string[] { uid });

            if (msgs.ContainsKey(uid))
            {
                return msgs[uid];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads whole messages (BODY[]) for several UIDs. Each untagged header line must end
        /// with a literal length {n}. The following lines are collected until n characters are
        /// reached, counting the CRLF re-added to each line, and then the closing ) is consumed.
        /// Because the reader maps each byte to one char, n bytes equal n chars. The collected text
        /// is turned back into its bytes and decoded as UTF-8 before EMailMessage.LoadString parses
        /// it.
        /// </summary>
        public Dictionary<string, EMailMessage> Fetch(string[] uids)
        {
            Dictionary<string, EMailMessage> msgs = new Dictionary<string, EMailMessage>();

            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} UID FETCH {1} (BODY[])", id, string.Join(",", uids));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} UID FETCH {1} (BODY[])", id, string.Join(",", uids));
            this.writer.Flush();

            while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                // Case-sensitive: FETCH, UID and BODY[] must appear in upper case, UID must come
                // before BODY[], and the line must end right after {n}. Group 2 is the UID and
                // group 3 the byte count.
                Match m = Regex.Match(response, @"\*\s+([0-9]+)\s+FETCH\s+\(\s*UID\s+([^\s]+)\s+.*BODY\[\]\s+\{([0-9]+)\}$");
                if (!m.Success)
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }

                string uid = m.Groups[2].Value;
                int length = int.Parse(m.Groups[3].Value);
                StringBuilder msgStr = new StringBuilder();

                // ReadLine strips CRLF, so it is re-added and counted. For example, with {8} for
                // ab CRLF cd CRLF: ab brings the total to 4 and cd to 8. The next line ) would
                // make 9, which is not below 8, so the loop stops holding ).
                while ((response = this.reader.ReadLine()) != null && msgStr.Length + response.Length < length)
                {
                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("S: {0}", response);
                        DebugLogger.Flush();
                    }

                    msgStr.Append(response).Append("\r\n");
                }

                if (response != null)
                {
                    // The literal is already complete, and this line is the closing ) of the FETCH
                    // response.
                    if (response.StartsWith(")"))
                    {
                        if (DebugLogger != null)
                        {
                            DebugLogger.WriteLine("S: {0}", response);
                            DebugLogger.Flush();
                        }
                    }
                    else if (msgStr.Length + response.Length > length)
                    {
                        // The literal ends inside this line. For example, with {6} for ab CRLF cd
                        // and the server line cd): the total of 4 plus 3 is 7, so take is 3 minus
                        // 1, keeping cd and dropping the ).
                        int take = response.Length - ((msgStr.Length + response.Length) - length);

                        if (DebugLogger != null)
                        {
                            DebugLogger.WriteLine("S: {0}", response);
                            DebugLogger.Flush();
                        }

                        msgStr.Append(response.Substring(0, take)).Append("\r\n");
                    }
                    else
                    {
                        if (DebugLogger != null)
                        {
                            DebugLogger.WriteLine("S: {0}", response);
                            DebugLogger.Flush();
                        }

                        // This line ends exactly where the literal ends (the total equals n), so
                        // it is kept whole, and the next line must be the closing ).
                        msgStr.Append(response).Append("\r\n");

                        response = this.reader.ReadLine();

                        if (DebugLogger != null)
                        {
                            DebugLogger.WriteLine("S: {0}", response);
                            DebugLogger.Flush();
                        }

                        if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(")"))
                        {
                            if (string.IsNullOrEmpty(response))
                            {
                                throw new EMailException(response, EMailErrorType.EmptyResponse);
                            }
                            else
                            {
                                throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                            }
                        }
                    }
                }
                else
                {
                    // The stream ended in the middle of a literal.
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }

                // ISO-8859-1 turns each char back into its original byte, and those bytes are
                // decoded as UTF-8, so multibyte characters in the message come out intact. A
                // repeated UID replaces the earlier message.
                msgs[uid] = EMailMessage.LoadString(Encoding.UTF8.GetString(Encoding.GetEncoding("ISO-8859-1").GetBytes(msgStr.ToString())));
            }
            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }

            return msgs;
        }

        /// <summary>
        /// Sequence-number counterpart of Fetch(string).
        /// </summary>
        public EMailMessage Fetch(int id)
        {
            var msgs = Fetch(new int[] { id });

            if (msgs.ContainsKey(id))
            {
                return msgs[id];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads literals the same way as the UID batch, but sends FETCH with sequence numbers and
        /// keys results by the number in * n FETCH.
        /// </summary>
        public Dictionary<int, EMailMessage> Fetch(int[] ids)
        {
            Dictionary<int, EMailMessage> msgs = new Dictionary<int, EMailMessage>();

            string response;
            string id = string.Format("A{0}", rng.Next());

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("C: {0} FETCH {1} (BODY[])", id, string.Join(",", ids));
                DebugLogger.Flush();
            }

            this.writer.WriteLine("{0} FETCH {1} (BODY[])", id, string.Join(",", ids));
            this.writer.Flush();

            while ((response = this.reader.ReadLine()) != null && !response.StartsWith(id))
            {
                if (DebugLogger != null)
                {
                    DebugLogger.WriteLine("S: {0}", response);
                    DebugLogger.Flush();
                }

                // Case-sensitive like the UID form. The .* allows other items before BODY[]; group
                // 1 is the sequence number and group 2 the literal length.
                Match m = Regex.Match(response, @"\*\s+([0-9]+)\s+FETCH\s+\(.*BODY\[\]\s+\{([0-9]+)\}$");
                if (!m.Success)
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }

                int id2 = int.Parse(m.Groups[1].Value);
                int length = int.Parse(m.Groups[2].Value);
                StringBuilder msgStr = new StringBuilder();

                // Same length accounting as the UID form: each line plus its re-added CRLF is
                // counted until the total would reach or pass the literal size.
                while ((response = this.reader.ReadLine()) != null && msgStr.Length + response.Length < length)
                {
                    if (DebugLogger != null)
                    {
                        DebugLogger.WriteLine("S: {0}", response);
                        DebugLogger.Flush();
                    }

                    msgStr.Append(response).Append("\r\n");
                }

                if (response != null)
                {
                    if (response.StartsWith(")"))
                    {
                        if (DebugLogger != null)
                        {
                            DebugLogger.WriteLine("S: {0}", response);
                            DebugLogger.Flush();
                        }
                    }
                    else if (msgStr.Length + response.Length > length)
                    {
                        // The part of this line that still belongs to the literal: the line's
                        // length minus the overshoot.
                        int take = response.Length - ((msgStr.Length + response.Length) - length);

                        if (DebugLogger != null)
                        {
                            DebugLogger.WriteLine("S: {0}", response);
                            DebugLogger.Flush();
                        }

                        msgStr.Append(response.Substring(0, take)).Append("\r\n");
                    }
                    else
                    {
                        if (DebugLogger != null)
                        {
                            DebugLogger.WriteLine("S: {0}", response);
                            DebugLogger.Flush();
                        }

                        msgStr.Append(response).Append("\r\n");

                        response = this.reader.ReadLine();

                        if (DebugLogger != null)
                        {
                            DebugLogger.WriteLine("S: {0}", response);
                            DebugLogger.Flush();
                        }

                        if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(")"))
                        {
                            if (string.IsNullOrEmpty(response))
                            {
                                throw new EMailException(response, EMailErrorType.EmptyResponse);
                            }
                            else
                            {
                                throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                            }
                        }
                    }
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }

                // Same ISO-8859-1 to UTF-8 round trip as in the UID form.
                msgs[id2] = EMailMessage.LoadString(Encoding.UTF8.GetString(Encoding.GetEncoding("ISO-8859-1").GetBytes(msgStr.ToString())));
            }

            if (DebugLogger != null)
            {
                DebugLogger.WriteLine("S: {0}", response);
                DebugLogger.Flush();
            }

            if (string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith(string.Format("{0} OK", id)))
            {
                if (string.IsNullOrEmpty(response))
                {
                    throw new EMailException(response, EMailErrorType.EmptyResponse);
                }
                else if (response.ToUpper().StartsWith(string.Format("{0} BAD", id)) || response.ToUpper().StartsWith(string.Format("{0} NO", id)))
                {
                    throw new EMailException(response, EMailErrorType.ProtocolError);
                }
                else
                {
                    throw new EMailException(response, EMailErrorType.UnexpectedResponse);
                }
            }

            return msgs;
        }

        #region IDisposable Support
        /// <summary>
        /// Closes the reader, writer, network stream and socket in that order, skipping any that
        /// are null, as they are before Connect. Reader and writer were created with leaveOpen, so
        /// closing them leaves the stream open; it is therefore closed explicitly.
        /// </summary>
        public void Dispose()
        {
            reader?.Close();
            writer?.Close();
            stream?.Close();
            tcp?.Close();
        }

        /// <summary>
        /// Finalizer that does the same closing as Dispose, for clients that were never disposed.
        /// </summary>
        ~IMAPClient()
        {
            reader?.Close();
            writer?.Close();
            stream?.Close();
            tcp?.Close();
        }
        #endregion
    }
}
