/*
 * Sends one message from the mailbox to itself, then reads that same mailbox back over two
 * protocols. The host, user and password from the arguments serve all three clients, and each
 * `using` block disposes its client before the next one connects.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.EMail;

// Sends a message with an attachment over SMTP, lists the mailbox over POP3 and fetches the newest message over IMAP.
// Usage: Example <host> <smtp port> <pop3 port> <imap port> <user> <password>
class Program
{
	static void Main(string[] args)
	{
		// Arguments 1 to 3 are the ports, parsed later as ushort; with fewer than six arguments
		// this line throws.
		string host = args[0], user = args[4], password = args[5];
		// The address is both sender and only recipient, so the sent message lands in the mailbox
		// listed below.
		var address = EMailAddress.Parse(user + "@" + host);

		var attachment = new FileInfo(Path.Combine(Path.GetTempPath(), "hello.txt"));
		File.WriteAllText(attachment.FullName, "Hello from System.Net.EMail.\n");
		var msg = new EMailMessage();
		msg.Headers.Add("From", address.ToString());
		msg.Headers.Add("To", address.ToString());
		// The "s" format gives local time to the second, so runs at different seconds get
		// different subjects.
		msg.Headers.Add("Subject", "Example " + DateTime.Now.ToString("s"));
		msg.Body.Append("See the attached file.");
		msg.Parts.Add(attachment.ToAttachment());

		using (var smtp = new SMTPClient(Console.Out))
		{
			smtp.Connect(host, ushort.Parse(args[1]), Encryption.StartTLS);
			smtp.Login(user, password);
			smtp.SendMail(address, new[] { address }, msg);
			smtp.Quit();
		}

		using (var pop = new POP3Client())
		{
			pop.Connect(host, ushort.Parse(args[2]), Encryption.StartTLS);
			pop.Login(user, password);
			foreach (var m in pop.List())
				Console.WriteLine("POP3 message {0}: {1} bytes", m.Key, m.Value);
			pop.Quit();
		}

		using (var imap = new IMAPClient())
		{
			imap.Connect(host, ushort.Parse(args[3]), Encryption.StartTLS);
			imap.Login(user, password);
			imap.SelectFolder("INBOX");
			// This picks the pair with the largest Key and fetches by its Value; an empty folder
			// makes Last throw InvalidOperationException.
			var newest = imap.UniqueId().OrderBy(m => m.Key).Last().Value;
			var fetched = imap.Fetch(newest);
			Console.WriteLine("IMAP message {0}:", newest);
			Console.WriteLine(fetched.Headers);
			foreach (var part in fetched.Parts)
				Console.WriteLine("part: {0}", string.Join("; ", part.Headers.Select(h => h.Value)));
		}
	}
}
