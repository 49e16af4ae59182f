using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace System.Net.EMail {
	/// <summary>
	/// Synchronous client that sends one command at a time and reads its status line before
	/// returning. Until Connect succeeds the reader and writer are null, so any command throws.
	/// </summary>
	public class POP3Client: IDisposable {
		private TcpClient tcp = null;
		private Stream stream = null;
		private TextReader reader = null;
		private TextWriter writer = null;
		private string hostname = null;

		/// <summary>
		/// Flexible debug logger that will output the entire POP3 session (without passwords) to an output stream.
		/// </summary>
		public TextWriter DebugLogger { get; set; }

		/// <summary>
		/// Get the connection encryption. This value is only valid after connecting.
		/// </summary>
		public Encryption Encryption { get; private set; }

		/// <summary>
		/// Create a POP3Client object.
		/// </summary>
		/// <param name="debugLogger">Stream that can be used for logging the e-mail session in debug/administrator mode.</param>
		public POP3Client(TextWriter debugLogger = null) {
			DebugLogger = debugLogger;
		}

		/// <summary>
		/// Connect to a remote POP3 mail server.
		/// </summary>
		/// <param name="hostname">DNS name of the remote server.</param>
		/// <param name="port">TCP port number to connect to at the remote end.</param>
		/// <param name="encryption">Connection encryption type used between client and server.</param>
		public void Connect(string hostname, ushort port, Encryption encryption = Encryption.None) {
			tcp = new TcpClient();
			tcp.Connect(hostname, port);
			// Encryption and hostname have to be set before InitializeConnection, which branches
			// on the first and passes the second to the TLS handshake.
			Encryption = encryption;
			this.hostname = hostname;
			InitializeConnection();
		}

		/// <summary>
		/// Connect to a remote POP3 mail server.
		/// </summary>
		/// <param name="ip">IP address of the remote server.</param>
		/// <param name="port">TCP port number to connect to at the remote end.</param>
		/// <param name="encryption">Connection encryption type used between client and server.</param>
		public void Connect(IPAddress ip, ushort port, Encryption encryption = Encryption.None) {
			Connect(new IPEndPoint(ip, port), encryption);
		}

		/// <summary>
		/// Connect to a remote POP3 mail server.
		/// </summary>
		/// <param name="endPoint">Both the IP address and port number to connect to at the remote end.</param>
		/// <param name="encryption">Connection encryption type used between client and server.</param>
		public void Connect(IPEndPoint endPoint, Encryption encryption = Encryption.None) {
			tcp = new TcpClient();
			tcp.Connect(endPoint);
			Encryption = encryption;
			hostname = endPoint.Address.ToString();
			InitializeConnection();
		}

		private void InitializeConnection() {
			string response;
			switch(Encryption) {
				default:
				case Encryption.None:
					stream = tcp.GetStream();
					// leaveOpen is true so that closing or dropping a reader or writer never
					// closes the shared stream, which StartTLS relies on when it swaps them. The
					// writer's UTF8Encoding(false) keeps a byte order mark from being sent ahead
					// of the first command.
					reader = new StreamReader(stream, Encoding.UTF8, false, 65535, true);
					// POP3 lines must end in CRLF, whatever the platform's default NewLine is.
					writer = new StreamWriter(stream, new UTF8Encoding(false), 65535, true) { NewLine = "\r\n" };
					break;
				case Encryption.SSL: {
					var ssl = new SslStream(tcp.GetStream());
					stream = ssl;
					// The certificate is checked against hostname. When connecting by IPEndPoint
					// this is the address text, so the certificate has to match the IP.
					ssl.AuthenticateAsClient(hostname);
					reader = new StreamReader(stream, Encoding.UTF8, false, 65535, true);
					writer = new StreamWriter(stream, new UTF8Encoding(false), 65535, true) { NewLine = "\r\n" };
					break;
				}
				case Encryption.StartTLS:
					// POP3 uses STLS for StartTLS / initial TLS exchange
					stream = tcp.GetStream();
					reader = new StreamReader(stream, Encoding.UTF8, false, 65535, true);
					writer = new StreamWriter(stream, new UTF8Encoding(false), 65535, true) { NewLine = "\r\n" };

					// 1. Welcome message
					response = reader.ReadLine();
					DebugLogger?.WriteLine("S: {0}", response);
					DebugLogger?.Flush();

					// ReadLine gives null once the server closes the connection, and that is
					// reported as EmptyResponse. "+OK" and "-ERR" are matched regardless of case.
					if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
						if(string.IsNullOrEmpty(response))
							throw new EMailException(response, EMailErrorType.EmptyResponse);
						else if(response.ToUpper().StartsWith("-ERR"))
							throw new EMailException(response, EMailErrorType.ProtocolError);
						else
							throw new EMailException(response, EMailErrorType.UnexpectedResponse);
					}

					// 2. Initialize StartTLS
					DebugLogger?.WriteLine("C: STLS");
					DebugLogger?.Flush();
					writer.WriteLine("STLS");
					writer.Flush();

					// 3. Read back response
					response = reader.ReadLine();
					DebugLogger?.WriteLine("S: {0}", response);
					DebugLogger?.Flush();

					if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
						if(string.IsNullOrEmpty(response))
							throw new EMailException(response, EMailErrorType.EmptyResponse);
						else if(response.ToUpper().StartsWith("-ERR"))
							throw new EMailException(response, EMailErrorType.ProtocolError);
						else
							throw new EMailException(response, EMailErrorType.UnexpectedResponse);
					}

					// 4. Complete SSL handshake
					var encrypted = new SslStream(tcp.GetStream());
					stream = encrypted;
					encrypted.AuthenticateAsClient(hostname);
					reader = new StreamReader(stream, Encoding.UTF8, false, 65535, true);
					writer = new StreamWriter(stream, new UTF8Encoding(false), 65535, true) { NewLine = "\r\n" };
					break;
			}

			// Under StartTLS the greeting was read before STLS and none follows the handshake. For
			// None and SSL it arrives only now, after any TLS wrapping.
			if(Encryption != Encryption.StartTLS) { // Waiting for response has already been done in StartTLS
				response = reader.ReadLine();
				DebugLogger?.WriteLine("S: {0}", response);
				DebugLogger?.Flush();

				if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
					if(string.IsNullOrEmpty(response))
						throw new EMailException(response, EMailErrorType.EmptyResponse);
					else if(response.ToUpper().StartsWith("-ERR"))
						throw new EMailException(response, EMailErrorType.ProtocolError);
					else
						throw new EMailException(response, EMailErrorType.UnexpectedResponse);
				}
			}
		}

		/// <summary>
		/// Login to the POP3 server.
		/// </summary>
		/// <param name="username">Username of your account.</param>
		/// <param name="password">Password of your account.</param>
		public void Login(string username, string password) {
			DebugLogger?.WriteLine("C: USER {0}", username);
			DebugLogger?.Flush();
			writer.WriteLine("USER {0}", username);
			writer.Flush();
			string response = reader.ReadLine();
			DebugLogger?.WriteLine("S: {0}", response);
			DebugLogger?.Flush();

			if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
				if(string.IsNullOrEmpty(response))
					throw new EMailException(response, EMailErrorType.EmptyResponse);
				else if(response.ToUpper().StartsWith("-ERR"))
					throw new EMailException(response, EMailErrorType.ProtocolError);
				else
					throw new EMailException(response, EMailErrorType.UnexpectedResponse);
			}

			// The password is masked only in the log, while the real value is sent to the server.
			DebugLogger?.WriteLine("C: PASS *****");
			DebugLogger?.Flush();
			writer.WriteLine("PASS {0}", password);
			writer.Flush();
			response = reader.ReadLine();
			DebugLogger?.WriteLine("S: {0}", response);
			DebugLogger?.Flush();

			if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
				if(string.IsNullOrEmpty(response))
					throw new EMailException(response, EMailErrorType.EmptyResponse);
				else if(response.ToUpper().StartsWith("-ERR"))
					throw new EMailException(response, EMailErrorType.ProtocolError);
				else
					throw new EMailException(response, EMailErrorType.UnexpectedResponse);
			}
		}

		/// <summary>
		/// List the e-mail messages currently on the server, along with the length of each message.
		/// </summary>
		/// <returns>Map of e-mail message numbers and lengths, respectively</returns>
		public Dictionary<int, int> List() {
			var list = new Dictionary<int, int>();

			DebugLogger?.WriteLine("C: LIST");
			DebugLogger?.Flush();
			writer.WriteLine("LIST");
			writer.Flush();
			string response = reader.ReadLine();
			DebugLogger?.WriteLine("S: {0}", response);
			DebugLogger?.Flush();

			if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
				if(string.IsNullOrEmpty(response))
					throw new EMailException(response, EMailErrorType.EmptyResponse);
				else if(response.ToUpper().StartsWith("-ERR"))
					throw new EMailException(response, EMailErrorType.ProtocolError);
				else
					throw new EMailException(response, EMailErrorType.UnexpectedResponse);
			}

			// A null read ends the loop the same way as the "." terminator, and the entries
			// gathered so far are returned.
			while((response = reader.ReadLine()) != null) {
				DebugLogger?.WriteLine("S: {0}", response);
				DebugLogger?.Flush();
				if(response == ".")
					break;
				// For "3 1200" this gives {"3", "1200"}. Leading or trailing whitespace adds an
				// empty segment, and such a line is rejected as InvalidData.
				string[] segments = System.Text.RegularExpressions.Regex.Split(response, @"\s+");
				if(segments.Length == 2) {
					if(!int.TryParse(segments[0], out var index) || !int.TryParse(segments[1], out var length))
						throw new EMailException($"LIST: {response}", EMailErrorType.InvalidData);
					// The indexer is used rather than Add, so a repeated message number keeps its
					// last size instead of throwing.
					list[index] = length;
				}
				else throw new EMailException($"LIST: {response}", EMailErrorType.InvalidData);
			}
			
			return list;
		}

		/// <summary>
		/// List the e-mail messages currently on the server, along with the unique identification number of
		/// each message.
		/// </summary>
		/// <returns>Map of e-mail message numbers and unique identifiers, respectively</returns>
		public Dictionary<int, string> UniqueId() {
			var list = new Dictionary<int, string>();

			DebugLogger?.WriteLine("C: UIDL");
			DebugLogger?.Flush();
			writer.WriteLine("UIDL");
			writer.Flush();
			string response = reader.ReadLine();
			DebugLogger?.WriteLine("S: {0}", response);
			DebugLogger?.Flush();

			if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
				if(string.IsNullOrEmpty(response))
					throw new EMailException(response, EMailErrorType.EmptyResponse);
				else if(response.ToUpper().StartsWith("-ERR"))
					throw new EMailException(response, EMailErrorType.ProtocolError);
				else
					throw new EMailException(response, EMailErrorType.UnexpectedResponse);
			}

			while((response = reader.ReadLine()) != null) {
				DebugLogger?.WriteLine("S: {0}", response);
				DebugLogger?.Flush();
				if(response == ".")
					break;
				string[] segments = System.Text.RegularExpressions.Regex.Split(response, @"\s+");
				if(segments.Length == 2) {
					if(!int.TryParse(segments[0], out var index))
						throw new EMailException($"UIDL: {response}", EMailErrorType.InvalidData);
					// The unique id is kept exactly as the server sent it.
					list[index] = segments[1];
				}
				else throw new EMailException($"UIDL: {response}", EMailErrorType.InvalidData);
			}

			return list;
		}

		/// <summary>
		/// Retrieve an e-mail message using the e-mail number identifier.
		/// </summary>
		/// <param name="id">E-mail message number (starting at 1).</param>
		/// <param name="lines">How many lines to retrieve from the message (including all headers and some content).
		/// If set to -1, the entire message is retrieved.</param>
		/// <returns>E-mail message object.</returns>
		public EMailMessage Retrieve(int id, int lines = -1) {
			// Any negative count sends RETR for the whole message. Zero or more sends TOP, which
			// returns the headers plus that many body lines, so 0 yields headers only.
			if(lines < 0) {
				DebugLogger?.WriteLine("C: RETR {0}", id);
				writer.WriteLine("RETR {0}", id);
			}
			else {
				DebugLogger?.WriteLine("C: TOP {0} {1}", id, lines);
				writer.WriteLine("TOP {0} {1}", id, lines);
			}
			writer.Flush();
			DebugLogger?.Flush();
			string response = reader.ReadLine();
			DebugLogger?.WriteLine("S: {0}", response);
			DebugLogger?.Flush();
			if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
				if(string.IsNullOrEmpty(response))
					throw new EMailException(response, EMailErrorType.EmptyResponse);
				else if(response.ToUpper().StartsWith("-ERR"))
					throw new EMailException(response, EMailErrorType.ProtocolError);
				else
					throw new EMailException(response, EMailErrorType.UnexpectedResponse);
			}
			var text = new StringBuilder();
			// A lone "." ends the message, and one leading dot is removed from stuffed lines, so
			// "..x" becomes ".x". Every line is rebuilt with CRLF.
			while((response = reader.ReadLine()) != null && response != ".")
				text.Append(response.StartsWith(".") ? response.Substring(1) : response).Append("\r\n");
			return EMailMessage.LoadString(text.ToString());
		}

		/// <summary>
		/// Delete an e-mail message.
		/// This method merely schedules a message for deletion until QUIT is called and will be executed.
		/// </summary>
		/// <param name="id">E-mail message number (starting at 1).</param>
		public void Delete(int id) {
			DebugLogger?.WriteLine("C: DELE {0}", id);
			DebugLogger?.Flush();
			writer.WriteLine("DELE {0}", id);
			writer.Flush();
			string response = reader.ReadLine();
			DebugLogger?.WriteLine("S: {0}", response);
			DebugLogger?.Flush();
			if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
				if(string.IsNullOrEmpty(response))
					throw new EMailException(response, EMailErrorType.EmptyResponse);
				else if(response.ToUpper().StartsWith("-ERR"))
					throw new EMailException(response, EMailErrorType.ProtocolError);
				else
					throw new EMailException(response, EMailErrorType.UnexpectedResponse);
			}
		}

		/// <summary>
		/// Cancels a scheduled deletion of message if one was scheduled on this connection.
		/// </summary>
		public void Reset() {
			DebugLogger?.WriteLine("C: RSET");
			DebugLogger?.Flush();
			writer.WriteLine("RSET");
			writer.Flush();
			string response = reader.ReadLine();
			DebugLogger?.WriteLine("S: {0}", response);
			DebugLogger?.Flush();
			if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
				if(string.IsNullOrEmpty(response))
					throw new EMailException(response, EMailErrorType.EmptyResponse);
				else if(response.ToUpper().StartsWith("-ERR"))
					throw new EMailException(response, EMailErrorType.ProtocolError);
				else
					throw new EMailException(response, EMailErrorType.UnexpectedResponse);
			}
		}

		/// <summary>
		/// Close the connection to the server.
		/// </summary>
		public void Quit() {
			DebugLogger?.WriteLine("C: QUIT");
			DebugLogger?.Flush();
			writer.WriteLine("QUIT");
			writer.Flush();
			string response = reader.ReadLine();
			DebugLogger?.WriteLine("S: {0}", response);
			DebugLogger?.Flush();
			if(string.IsNullOrEmpty(response) || !response.ToUpper().StartsWith("+OK")) {
				if(string.IsNullOrEmpty(response))
					throw new EMailException(response, EMailErrorType.EmptyResponse);
				else if(response.ToUpper().StartsWith("-ERR"))
					throw new EMailException(response, EMailErrorType.ProtocolError);
				else
					throw new EMailException(response, EMailErrorType.UnexpectedResponse);
			}
			// The connection is closed only after QUIT is answered with +OK. On an error reply it
			// stays open until Dispose.
			reader.Close();
			writer.Close();
			stream.Close();
			tcp.Close();
			tcp = null;
		}

		/// <summary>
		/// Null-conditional calls let Dispose run before Connect, and again after Quit.
		/// </summary>
		public void Dispose() {
			reader?.Close();
			writer?.Close();
			stream?.Close();
			tcp?.Close();
		}

		~POP3Client() {
			reader?.Close();
			writer?.Close();
			stream?.Close();
			tcp?.Close();
		}
	}
}
