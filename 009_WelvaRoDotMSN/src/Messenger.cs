/*
 * Implements a client for a line-based messenger protocol, with one SocketMessageProcessor
 * connection to the notification server and one per conversation, each dispatching received
 * commands by their first token. On connection, Messenger sends VER, and Nameserver.Handle answers
 * each reply with the next sign-in step: CVR, then an MD5 USR request, then the hashed challenge,
 * until a final USR marks the user signed in. A new conversation is queued and asks for a
 * switchboard with XFR, and each XFR reply goes to the oldest waiting conversation, whose
 * Switchboard connects with the given cookie and raises ConversationCreated once accepted.
 * Presence changes are sent as CHG and stored only when the server echoes them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using WelvaRo.DotMSN.Core;

namespace WelvaRo.DotMSN
{
	public enum ProxyType { None, Socks4, Socks5 }

	/// <summary>
	/// The order must match Owner.Codes, which is indexed by this enum's number.
	/// </summary>
	public enum PresenceStatus { Offline, Online, Busy, Away }

	/// <summary>Error codes the server sends in place of a reply.</summary>
	public enum MSNError
	{
		/// <summary>
		/// ServerErrorReceived casts any numeric reply to this type, so a handler can get a code
		/// that has no name here.
		/// </summary>
		SyntaxError = 200, UserNotOnline = 217, AuthenticationFailed = 911
	}

	public class MSNException : Exception
	{
		public MSNException(string message) : base(message) { }

		public MSNException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class ExceptionEventArgs : EventArgs
	{
		public ExceptionEventArgs(Exception exception) { Exception = exception; }

		public Exception Exception { get; private set; }
	}

	public class MSNErrorEventArgs : EventArgs
	{
		public MSNErrorEventArgs(MSNError error) { MSNError = error; }

		public MSNError MSNError { get; private set; }
	}

	public class ContactEventArgs : EventArgs
	{
		public ContactEventArgs(string account) { Account = account; }

		public string Account { get; private set; }
	}

	public class ConversationCreatedEventArgs : EventArgs
	{
		public ConversationCreatedEventArgs(Conversation conversation) { Conversation = conversation; }

		public Conversation Conversation { get; private set; }
	}

	public delegate void ContactChangedEventHandler(object sender, ContactEventArgs e);

	public delegate void ConversationCreatedEventHandler(object sender, ConversationCreatedEventArgs e);

	public class Credentials
	{
		public string Account { get; set; }
		public string Password { get; set; }
		public string ClientCode { get; set; }
		public string ClientID { get; set; }
	}

	public class ConnectivitySettings
	{
		public string Host { get; set; }
		public int Port { get; set; }
		public ProxyType ProxyType { get; set; }
		/// <summary>"host" or "host:port"; the port is 1080 when left out.</summary>
		public string ProxyHost { get; set; }
		public string ProxyUsername { get; set; }
		public string ProxyPassword { get; set; }
	}

	public class TextMessage
	{
		public TextMessage(string text) { Text = text; }

		public string Text { get; private set; }
	}

	/// <summary>The signed-in user; setting Status asks the server, which confirms it.</summary>
	public class Owner
	{
		/// <summary>
		/// Indexed by PresenceStatus: Offline is FLN, Online NLN, Busy BSY and Away AWY.
		/// </summary>
		private static readonly string[] Codes = { "FLN", "NLN", "BSY", "AWY" };
		private readonly Messenger _messenger;
		private PresenceStatus _status;

		internal Owner(Messenger messenger) { _messenger = messenger; }

		public PresenceStatus Status
		{
			get { return _status; }
			// The setter only sends the request, so Status keeps its old value until the server's
			// CHG reply reaches Confirm.
			set { _messenger.NameserverProcessor.Send("CHG", Codes[(int)value]); }
		}

		/// <summary>
		/// A code missing from Codes gives index -1, which is stored as a PresenceStatus with no
		/// name.
		/// </summary>
		internal void Confirm(string code) { _status = (PresenceStatus)Array.IndexOf(Codes, code); }
	}

	/// <summary>The connection to the notification server: sign-in, contact list, presence, switchboards.</summary>
	public class Nameserver
	{
		private readonly Messenger _messenger;
		/// <summary>
		/// Conversations waiting for an XFR reply, oldest first; both the enqueue and the dequeue
		/// take the lock.
		/// </summary>
		private readonly Queue<Conversation> _waiting = new Queue<Conversation>();
		private readonly List<string> _contactList = new List<string>();
		/// <summary>
		/// Stays -1 until SYN gives the count, so LST replies cannot complete synchronization
		/// before then.
		/// </summary>
		private int _contacts = -1;

		internal Nameserver(Messenger messenger)
		{
			_messenger = messenger;
		}

		public event ErrorReceivedEventHandler ServerErrorReceived;
		public event HandlerExceptionEventHandler ExceptionOccurred;
		public event HandlerExceptionEventHandler AuthenticationError;
		public event EventHandler SignedIn;
		public event EventHandler SynchronizationCompleted;

		public bool IsSignedIn { get; private set; }

		public void SynchronizeContactList() { _messenger.NameserverProcessor.Send("SYN", "0"); }

		internal void RequestSwitchboard(Conversation conversation)
		{
			lock (_waiting) _waiting.Enqueue(conversation);
			_messenger.NameserverProcessor.Send("XFR", "SB");
		}

		internal void Handle(string[] command, string payload)
		{
			Credentials credentials = _messenger.Credentials;
			SocketMessageProcessor server = _messenger.NameserverProcessor;
			int code;
			try
			{
				switch (command[0])
				{
					case "VER": server.Send("CVR", "0x0409 winnt 5.1 i386 " + credentials.ClientID + " 1.0 MSMSGS " + credentials.Account); break;
					case "CVR": server.Send("USR", "MD5 I " + credentials.Account); break;
					case "USR":
						// The challenge is the fifth token, and the answer hashes it followed by
						// the password. A USR reply without MD5 as its third token is taken as the
						// end of sign-in.
						if (command[2] == "MD5") server.Send("USR", "MD5 S " + Hash(command[4] + credentials.Password));
						else
						{
							IsSignedIn = true;
							if (SignedIn != null) SignedIn(this, EventArgs.Empty);
						}
						break;
					// The fourth token is the contact count, and calling Synchronized here
					// completes at once when it is 0.
					case "SYN": _contacts = int.Parse(command[3]); _contactList.Clear(); Synchronized(); break;
					// Completion is raised by the LST that brings the list up to the count, for
					// example the third of three; a further LST would not raise it again.
					case "LST": _contactList.Add(command[1]); Synchronized(); break;
					case "CHG": _messenger.Owner.Confirm(command[2]); break;
					case "XFR":
						// The fourth token is "host:port" and the sixth is the cookie the
						// switchboard expects.
						string[] address = command[3].Split(':');
						Conversation conversation;
						// A reply with no conversation waiting makes Dequeue throw, which the
						// catch below reports.
						lock (_waiting) conversation = _waiting.Dequeue();
						conversation.Switchboard.Start(address[0], int.Parse(address[1]), command[5]);
						break;
					default:
						// A verb that is neither handled above nor a number is ignored.
						if (!int.TryParse(command[0], out code)) break;
						if (code == (int)MSNError.AuthenticationFailed)
						{
							if (AuthenticationError != null) AuthenticationError(this, new ExceptionEventArgs(new MSNException("The account name or password was not accepted.")));
						}
						else if (ServerErrorReceived != null) ServerErrorReceived(this, new MSNErrorEventArgs((MSNError)code));
						break;
				}
			}
			catch (Exception e)
			{
				// Short commands, bad numbers and throwing handlers all end here, and with no
				// subscriber the exception is dropped.
				if (ExceptionOccurred != null) ExceptionOccurred(this, new ExceptionEventArgs(e));
			}
		}

		private void Synchronized()
		{
			if (_contactList.Count == _contacts && SynchronizationCompleted != null) SynchronizationCompleted(this, EventArgs.Empty);
		}

		/// <summary>The MD5 answer to the server's challenge: the hex digest of challenge and password.</summary>
		private static string Hash(string text)
		{
			using (MD5 md5 = MD5.Create())
			{
				// The digest bytes become lowercase hex without separators; for example, bytes 0A
				// 1B give "0a1b".
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
			}
		}
	}

	/// <summary>A switchboard session: invites contacts and carries messages to those who joined.</summary>
	public class Switchboard
	{
		private readonly Conversation _conversation;
		private readonly SocketMessageProcessor _processor;

		internal Switchboard(Conversation conversation, ConnectivitySettings settings)
		{
			_conversation = conversation;
			// Each switchboard opens its own connection with the messenger's settings, proxy
			// included.
			_processor = new SocketMessageProcessor(settings);
			_processor.CommandReceived += Handle;
		}

		public event ContactChangedEventHandler ContactJoined;

		internal void Start(string host, int port, string cookie)
		{
			// Attached before Connect so that the USR carrying the account and cookie is sent as
			// soon as the connection is up.
			_processor.ConnectionEstablished += (sender, e) => _processor.Send("USR", _conversation.Messenger.Credentials.Account + " " + cookie);
			_processor.Connect(host, port);
		}

		internal void Invite(string account) { _processor.Send("CAL", account); }

		internal void Close() { _processor.Disconnect(); }

		public void SendTextMessage(TextMessage message)
		{
			_processor.SendPayload("MSG", "N", "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\n\r\n" + message.Text);
		}

		private void Handle(string[] command, string payload)
		{
			// A USR reply means the switchboard accepted the cookie, and only then is the
			// conversation reported as created. JOI carries the joining account as its second
			// token.
			if (command[0] == "USR") _conversation.Messenger.OnConversationCreated(_conversation);
			else if (command[0] == "JOI" && ContactJoined != null) ContactJoined(this, new ContactEventArgs(command[1]));
		}
	}

	public class Conversation
	{
		internal Conversation(Messenger messenger)
		{
			Messenger = messenger;
			// The switchboard exists from the start but connects only when the matching XFR reply
			// arrives.
			Switchboard = new Switchboard(this, messenger.ConnectivitySettings);
		}

		internal Messenger Messenger { get; private set; }

		public Switchboard Switchboard { get; private set; }

		public void Invite(string account) { Switchboard.Invite(account); }
	}

	/// <summary>A messenger client: connects, signs in and opens conversations, all answered by events.</summary>
	public class Messenger
	{
		private readonly List<Conversation> _conversations = new List<Conversation>();

		public Messenger()
		{
			Credentials = new Credentials();
			ConnectivitySettings = new ConnectivitySettings();
			// The processor is given this same settings instance, and Connect reads Host and Port
			// from it at call time, so values set before Connect apply.
			NameserverProcessor = new SocketMessageProcessor(ConnectivitySettings);
			Nameserver = new Nameserver(this);
			Owner = new Owner(this);
			NameserverProcessor.CommandReceived += Nameserver.Handle;
			// The VER sent on connection starts the sign-in chain handled in Nameserver.Handle.
			NameserverProcessor.ConnectionEstablished += (sender, e) => NameserverProcessor.Send("VER", "MSNP7 CVR0");
		}

		public Credentials Credentials { get; private set; }
		public ConnectivitySettings ConnectivitySettings { get; private set; }
		public Nameserver Nameserver { get; private set; }
		public SocketMessageProcessor NameserverProcessor { get; private set; }
		public Owner Owner { get; private set; }

		public event ConversationCreatedEventHandler ConversationCreated;

		public bool Connected { get { return NameserverProcessor.Connected; } }

		/// <summary>Starts connecting; sign-in follows in the background.</summary>
		public void Connect() { NameserverProcessor.Connect(ConnectivitySettings.Host, ConnectivitySettings.Port); }

		/// <summary>Asks for a switchboard; ConversationCreated is raised once it is ready.</summary>
		public Conversation CreateConversation()
		{
			Conversation conversation = new Conversation(this);
			// Kept so Disconnect can reach every switchboard; entries are never removed.
			_conversations.Add(conversation);
			// The conversation is queued before XFR is sent, so the reply to this request finds it
			// in the queue.
			Nameserver.RequestSwitchboard(conversation);
			return conversation;
		}

		/// <summary>Closes each conversation's switchboard and the connection to the server, which signs out.</summary>
		public void Disconnect()
		{
			// Switchboards that never connected are closed too.
			foreach (Conversation conversation in _conversations) conversation.Switchboard.Close();
			NameserverProcessor.Disconnect();
		}

		internal void OnConversationCreated(Conversation conversation)
		{
			if (ConversationCreated != null) ConversationCreated(this, new ConversationCreatedEventArgs(conversation));
		}
	}
}
