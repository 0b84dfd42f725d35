// Stand-in for the MSN Messenger service, on a loopback port, speaking the text protocol that
// the DotMSN client uses: VER, CVR, USR (MD5 challenge sign-in), SYN/LST (contact list), CHG
// (presence), XFR (switchboard transfer, served on the same port), CAL/JOI (invite and join) and
// MSG. Accounts it knows, their passwords, whether they are online and their contact lists come
// from its command line:
//   MsnServer.StandIn.exe [--port N] ACCOUNT:PASSWORD:online|offline[:CONTACT,CONTACT...] ...
// Online accounts are simulated clients: invited, they join, and every message delivered to them
// is printed. Offline ones never join. Each sign-in and sign-out is printed too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MsnServer
{
	public class Account
	{
		public string Name, Password;
		public bool Online;
		public string[] Contacts;

		/// <summary>ACCOUNT:PASSWORD:online|offline[:CONTACT,CONTACT...]</summary>
		public static Account Parse(string text)
		{
			string[] parts = text.Split(':');
			return new Account { Name = parts[0], Password = parts[1], Online = parts[2] == "online", Contacts = parts.Length > 3 ? parts[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0] };
		}
	}

	public class Server
	{
		private readonly Dictionary<string, Account> _accounts;
		private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();
		private readonly TextWriter _log;
		private TcpListener _listener;

		public Server(IEnumerable<Account> accounts, TextWriter log)
		{
			_accounts = accounts.ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);
			_log = log;
		}

		/// <summary>Listens on 127.0.0.1 (port 0: a free one) and returns the port.</summary>
		public int Start(int port)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = _listener.AcceptTcpClient();
						new Thread(() => Serve(client)) { IsBackground = true }.Start();
					}
				}
				catch (SocketException)
				{
					// Stopped.
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)_listener.LocalEndpoint).Port;
		}

		public void Stop() { _listener.Stop(); }

		private void Serve(TcpClient client)
		{
			Stream stream = client.GetStream();
			Account user = null;
			string challenge = null, signedIn = null;
			List<string> joined = new List<string>();
			Action<string> send = line => { byte[] data = Encoding.UTF8.GetBytes(line + "\r\n"); stream.Write(data, 0, data.Length); };
			try
			{
				string line;
				while ((line = ReadLine(stream)) != null)
				{
					string[] c = line.Split(' ');
					string id = c.Length > 1 ? c[1] : "0";
					switch (c[0])
					{
						case "VER": send("VER " + id + " MSNP7 CVR0"); break;
						case "CVR": send("CVR " + id + " 1.0.0000 1.0.0000 1.0.0000 - -"); break;
						case "USR":
							if (c[2] == "MD5" && c[3] == "I")
							{
								challenge = Guid.NewGuid().ToString("N");
								user = _accounts.ContainsKey(c[4]) ? _accounts[c[4]] : null;
								send(user == null ? "911 " + id : "USR " + id + " MD5 S " + challenge);
							}
							else if (c[2] == "MD5" && user != null && c[4] == Hash(challenge + user.Password))
							{
								send("USR " + id + " OK " + user.Name + " " + user.Name);
								_log.WriteLine("{0} signed in", signedIn = user.Name);
							}
							else if (c[2] != "MD5" && _cookies.TryGetValue(c[3], out string owner) && owner == c[2])
							{
								user = _accounts[owner];
								send("USR " + id + " OK " + user.Name + " " + user.Name);
							}
							else send("911 " + id);
							break;
						case "SYN":
							send("SYN " + id + " 1 " + user.Contacts.Length + " 0");
							foreach (string contact in user.Contacts) send("LST " + contact + " " + contact + " 1");
							break;
						case "CHG": send("CHG " + id + " " + c[2] + " 0"); break;
						case "XFR":
							string cookie = Guid.NewGuid().ToString("N");
							lock (_cookies) _cookies[cookie] = user.Name;
							send("XFR " + id + " SB 127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + " CKI " + cookie);
							break;
						case "CAL":
							Account callee;
							if (!_accounts.TryGetValue(c[2], out callee) || !callee.Online) { send("217 " + id); break; }
							// The real switchboard answers CAL with a session id after RINGING;
							// here the command's own transaction id is sent back in that place.
							send("CAL " + id + " RINGING " + id);
							joined.Add(callee.Name);
							send("JOI " + callee.Name + " " + callee.Name);
							break;
						// Nothing is sent back for a message here, whatever acknowledgement letter
						// c[2] carries. The real switchboard answers a message sent with A by an
						// ACK.
						case "MSG":
							string payload = Encoding.UTF8.GetString(ReadExactly(stream, int.Parse(c[c.Length - 1])));
							string text = payload.Substring(payload.IndexOf("\r\n\r\n") + 4);
							foreach (string contact in joined) _log.WriteLine("Message for {0} from {1}: {2}", contact, user.Name, text);
							break;
						case "OUT": client.Close(); return;
						default: send("200 " + id); break;
					}
				}
			}
			catch (IOException)
			{
				// The client went away.
			}
			catch (ObjectDisposedException)
			{
			}
			finally
			{
				if (signedIn != null) _log.WriteLine("{0} signed out", signedIn);
			}
		}

		private static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			int c;
			while ((c = stream.ReadByte()) != -1)
			{
				if (c == '\n') return line.ToString().TrimEnd('\r');
				line.Append((char)c);
			}
			return null;
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			byte[] buffer = new byte[count];
			for (int at = 0, got; at < count; at += got)
			{
				got = stream.Read(buffer, at, count - at);
				if (got == 0) throw new IOException("The connection was closed.");
			}
			return buffer;
		}

		private static string Hash(string text)
		{
			using (MD5 md5 = MD5.Create())
			{
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
			}
		}

		public static void Main(string[] args)
		{
			int port = 1863;
			List<Account> accounts = new List<Account>();
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--port") port = int.Parse(args[++i]);
				else accounts.Add(Account.Parse(args[i]));
			}
			TextWriter log = TextWriter.Synchronized(Console.Out);
			port = new Server(accounts, log).Start(port);
			log.WriteLine("MSN server stand-in listening on 127.0.0.1:{0}", port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
