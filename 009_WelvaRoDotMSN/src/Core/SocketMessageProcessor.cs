/*
 * Runs one messenger server connection over TCP. Connect starts a background thread that opens the
 * socket, does any SOCKS handshake, raises ConnectionEstablished and then stays in Read. Read
 * splits each line into words, reads the byte payload after a MSG line and raises CommandReceived
 * on that thread. Send and SendPayload write from the caller's thread under a lock on the instance
 * and use _stream, which is set only once the connection opens, so they belong after
 * ConnectionEstablished. Disconnect closes the client, which ends the read loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WelvaRo.DotMSN.Core
{
	public delegate void ErrorReceivedEventHandler(object sender, MSNErrorEventArgs e);

	public delegate void ProcessorExceptionEventHandler(object sender, ExceptionEventArgs e);

	public delegate void HandlerExceptionEventHandler(object sender, ExceptionEventArgs e);

	internal delegate void CommandReceivedEventHandler(string[] command, string payload);

	/// <summary>
	/// One TCP connection to a messenger server, direct or through a SOCKS4/5 proxy. Commands are
	/// lines of words; a MSG command is followed by a payload of the length its last word gives.
	/// A background reader hands each command on.
	/// </summary>
	public class SocketMessageProcessor
	{
		/// <summary>
		/// Proxy type, host, user name and password are read from these settings on the reader
		/// thread at connect time.
		/// </summary>
		private readonly ConnectivitySettings _settings;
		/// <summary>
		/// Null before connecting, after a failed connect and after the read loop ends; Connected
		/// depends on this.
		/// </summary>
		private TcpClient _client;
		private Stream _stream;
		/// <summary>
		/// Last transaction id handed out; Interlocked.Increment makes the first id 1 and keeps ids
		/// unique across threads.
		/// </summary>
		private int _transactionId;

		internal SocketMessageProcessor(ConnectivitySettings settings)
		{
			_settings = settings;
		}

		/// <summary>Raised when the connection to the server, or through the proxy, fails.</summary>
		public event ProcessorExceptionEventHandler ConnectingException;

		internal event CommandReceivedEventHandler CommandReceived;

		public bool Connected
		{
			get { return _client != null && _client.Connected; }
		}

		/// <summary>Connects to host:port in the background and starts reading.</summary>
		internal void Connect(string host, int port)
		{
			// DNS lookups, the proxy handshake and reading all run on this thread, so Connect
			// returns at once.
			Thread reader = new Thread(() =>
			{
				try
				{
					// Assigned before connecting so that Disconnect can close a connection that is
					// still opening.
					_client = new TcpClient();
					if (_settings.ProxyType == ProxyType.None)
					{
						_client.Connect(host, port);
						_stream = _client.GetStream();
					}
					else
					{
						// The proxy is "host" or "host:port"; SOCKS listens on 1080 unless told otherwise.
						string[] proxy = _settings.ProxyHost.Split(':');
						// A ProxyHost of "name:8080" connects to port 8080, and "name" alone to
						// 1080; a non-numeric port throws and is reported through
						// ConnectingException.
						_client.Connect(proxy[0], proxy.Length > 1 ? int.Parse(proxy[1]) : 1080);
						_stream = _client.GetStream();
						if (_settings.ProxyType == ProxyType.Socks4) Socks4(host, port);
						else Socks5(host, port);
					}
				}
				catch (Exception e)
				{
					// Clearing the client makes Connected false, and returning here means no read
					// loop starts.
					_client = null;
					if (ConnectingException != null) ConnectingException(this, new ExceptionEventArgs(new MSNException("Could not connect to " + host + ":" + port, e)));
					return;
				}
				// Raised only after any proxy handshake has succeeded.
				if (ConnectionEstablished != null) ConnectionEstablished(this, EventArgs.Empty);
				Read();
			});
			// A background thread does not keep the process alive.
			reader.IsBackground = true;
			reader.Start();
		}

		internal event EventHandler ConnectionEstablished;

		/// <summary>Closes the connection, open or still opening; the reader then stops.</summary>
		internal void Disconnect()
		{
			// Copied to a local because the reader thread can set _client to null at any moment.
			TcpClient client = _client;
			if (client != null) client.Close();
		}

		/// <summary>Sends "COMMAND trid arguments" and returns the transaction id.</summary>
		internal int Send(string command, string arguments)
		{
			// The first Send("VER", "x") writes "VER 1 x\r\n"; with empty arguments the next one
			// writes "VER 2\r\n".
			int id = Interlocked.Increment(ref _transactionId);
			Write(command + " " + id + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments) + "\r\n");
			return id;
		}

		internal void SendPayload(string command, string arguments, string payload)
		{
			// The length is counted in UTF-8 bytes, because the reader takes that many bytes; "é"
			// counts as 2.
			byte[] body = Encoding.UTF8.GetBytes(payload);
			int id = Interlocked.Increment(ref _transactionId);
			Write(command + " " + id + " " + arguments + " " + body.Length + "\r\n" + payload);
		}

		private void Write(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			// The lock stops two threads from interleaving their bytes on the stream.
			lock (this) _stream.Write(data, 0, data.Length);
		}

		private void Read()
		{
			try
			{
				string line;
				while ((line = ReadLine()) != null)
				{
					string[] command = line.Split(' ');
					string payload = null;
					// For "MSG a b 12" exactly 12 more bytes are read and decoded as the payload.
					if (command[0] == "MSG") payload = Encoding.UTF8.GetString(ReadExactly(int.Parse(command[command.Length - 1])));
					if (CommandReceived != null) CommandReceived(command, payload);
				}
			}
			catch (IOException)
			{
				// The connection was closed.
			}
			catch (ObjectDisposedException)
			{
			}
			// Reached when the stream ends or is closed, so Connected turns false.
			_client = null;
		}

		private string ReadLine()
		{
			// Reads one byte at a time and casts each to a char, so a command line is taken as
			// single-byte text.
			StringBuilder line = new StringBuilder();
			int c;
			while ((c = _stream.ReadByte()) != -1)
			{
				// Ends the line at "\n" and strips a trailing "\r", so "\r\n" and "\n" both work.
				if (c == '\n') return line.ToString().TrimEnd('\r');
				line.Append((char)c);
			}
			// At end of stream a partial line is still returned; an empty one gives null, which
			// ends Read.
			return line.Length > 0 ? line.ToString() : null;
		}

		private byte[] ReadExactly(int count)
		{
			byte[] buffer = new byte[count];
			// Stream.Read may return fewer bytes than asked, so it loops until count are in; 0
			// means the peer closed.
			for (int at = 0, got; at < count; at += got)
			{
				got = _stream.Read(buffer, at, count - at);
				if (got == 0) throw new IOException("The connection was closed.");
			}
			return buffer;
		}

		/// <summary>SOCKS4: the proxy connects to the server's IPv4 address for the user.</summary>
		private void Socks4(string host, int port)
		{
			// SOCKS4 carries only a 4-byte address, so the first IPv4 address is taken.
			IPAddress address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
			MemoryStream request = new MemoryStream();
			// Version 4, command 1 (connect), then the port high byte first; port 1863 gives 0x07,
			// 0x47.
			request.Write(new byte[] { 4, 1, (byte)(port >> 8), (byte)port }, 0, 4);
			request.Write(address.GetAddressBytes(), 0, 4);
			byte[] user = Encoding.ASCII.GetBytes((_settings.ProxyUsername ?? "") + "\0");
			request.Write(user, 0, user.Length);
			_stream.Write(request.ToArray(), 0, (int)request.Length);
			// The reply is 8 bytes; a second byte of 0x5A means the request was granted.
			byte[] reply = ReadExactly(8);
			if (reply[1] != 0x5A) throw new MSNException("The SOCKS4 proxy refused the connection (code " + reply[1] + ").");
		}

		/// <summary>SOCKS5: no authentication, or user name and password when a user is set.</summary>
		private void Socks5(string host, int port)
		{
			bool login = !string.IsNullOrEmpty(_settings.ProxyUsername);
			// Offers one method: 2 (user name and password) when a user is set, otherwise 0
			// (none).
			_stream.Write(new byte[] { 5, 1, (byte)(login ? 2 : 0) }, 0, 3);
			byte[] choice = ReadExactly(2);
			if (choice[1] == 0xFF) throw new MSNException("The SOCKS5 proxy accepts none of the offered authentication methods.");
			// Method 2 chosen: send version 1 with the length-prefixed user and password; a second
			// reply byte of 0 means accepted.
			if (choice[1] == 2)
			{
				byte[] user = Encoding.UTF8.GetBytes(_settings.ProxyUsername ?? "");
				byte[] password = Encoding.UTF8.GetBytes(_settings.ProxyPassword ?? "");
				MemoryStream auth = new MemoryStream();
				auth.WriteByte(1);
				auth.WriteByte((byte)user.Length);
				auth.Write(user, 0, user.Length);
				auth.WriteByte((byte)password.Length);
				auth.Write(password, 0, password.Length);
				_stream.Write(auth.ToArray(), 0, (int)auth.Length);
				if (ReadExactly(2)[1] != 0) throw new MSNException("The SOCKS5 proxy refused the user name or password.");
			}
			byte[] name = Encoding.ASCII.GetBytes(host);
			MemoryStream request = new MemoryStream();
			// Version 5, connect, reserved 0, address type 3 (domain name) with its length, so the
			// proxy resolves the host.
			request.Write(new byte[] { 5, 1, 0, 3, (byte)name.Length }, 0, 5);
			request.Write(name, 0, name.Length);
			request.Write(new byte[] { (byte)(port >> 8), (byte)port }, 0, 2);
			_stream.Write(request.ToArray(), 0, (int)request.Length);
			byte[] reply = ReadExactly(4);
			if (reply[1] != 0) throw new MSNException("The SOCKS5 proxy refused the connection (code " + reply[1] + ").");
			// Drains the bound address: type 1 is 4+2 bytes, type 4 is 16+2, otherwise a length
			// byte, e.g. 9, then 11 more, leaving the stream at the server's first byte.
			ReadExactly(reply[3] == 1 ? 4 + 2 : reply[3] == 4 ? 16 + 2 : ReadExactly(1)[0] + 2);
		}
	}
}
