// Stand-in for Message Queuing (System.Messaging), the members the queue actions call. Queues
// are folders under MSMQ_ROOT (default: the temp folder's "msmq"), as MACHINE/public/NAME or
// MACHINE/private/NAME; "." and this machine's name are this machine, and no other is reachable.
// A message is a file holding its label, priority, body type and body as its formatter wrote it;
// file names sort by priority, then by arrival.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace System.Messaging
{
	public enum MessagePriority { Lowest, VeryLow, Low, Normal, AboveNormal, High, VeryHigh, Highest }

	public enum MessageQueueTransactionType { None, Automatic, Single }

	public enum MessageQueueErrorCode { QueueNotFound, QueueExists, IOTimeout, UnsupportedFormatNameOperation, RemoteMachineNotAvailable }

	public class MessageQueueException : Exception
	{
		public MessageQueueException(MessageQueueErrorCode code, string message) : base(message) { MessageQueueErrorCode = code; }

		public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
	}

	public interface IMessageFormatter
	{
		void Write(Message message, object obj);
		object Read(Message message);
	}

	/// <summary>Text, written as UTF-16 with the string body type.</summary>
	public class ActiveXMessageFormatter : IMessageFormatter
	{
		private const int StringBodyType = 8;

		public void Write(Message message, object obj)
		{
			message.BodyType = StringBodyType;
			message.BodyStream = new MemoryStream(Encoding.Unicode.GetBytes(obj.ToString()));
		}

		public object Read(Message message)
		{
			if (message.BodyType != StringBodyType)
			{
				throw new InvalidOperationException("Cannot deserialize the message passed as an argument. Cannot recognize the serialization format.");
			}
			return Encoding.Unicode.GetString(((MemoryStream)message.BodyStream).ToArray());
		}
	}

	/// <summary>The binary serialization of the object.</summary>
	public class BinaryMessageFormatter : IMessageFormatter
	{
		public void Write(Message message, object obj)
		{
			message.BodyType = 768;
			message.BodyStream = new MemoryStream();
			new BinaryFormatter().Serialize(message.BodyStream, obj);
		}

		public object Read(Message message)
		{
			message.BodyStream.Position = 0;
			return new BinaryFormatter().Deserialize(message.BodyStream);
		}
	}

	/// <summary>The object as XML; read back as its XML text.</summary>
	public class XmlMessageFormatter : IMessageFormatter
	{
		public void Write(Message message, object obj)
		{
			message.BodyType = 0;
			message.BodyStream = new MemoryStream();
			new XmlSerializer(obj.GetType()).Serialize(message.BodyStream, obj);
		}

		/// <summary>
		/// System.Messaging instead deserializes the body into one of the formatter's target types,
		/// so Body yields a string here where the library yields the object.
		/// </summary>
		public object Read(Message message)
		{
			return Encoding.UTF8.GetString(((MemoryStream)message.BodyStream).ToArray());
		}
	}

	public class Message
	{
		/// <summary>
		/// Formatter stays null when a message is built this way, so reading Body on it throws
		/// here; in System.Messaging a new Message gets an XmlMessageFormatter by default.
		/// </summary>
		public Message() { BodyStream = new MemoryStream(); }

		public Message(object body, IMessageFormatter formatter)
		{
			Formatter = formatter;
			formatter.Write(this, body);
		}

		public string Label { get; set; } = "";
		public MessagePriority Priority { get; set; } = MessagePriority.Normal;
		public Stream BodyStream { get; set; }
		public IMessageFormatter Formatter { get; set; }
		internal int BodyType { get; set; }

		public object Body { get { return Formatter.Read(this); } }

		internal static Message Load(string file, IMessageFormatter formatter)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
			{
				return new Message
				{
					Label = reader.ReadString(),
					Priority = (MessagePriority)reader.ReadInt32(),
					BodyType = reader.ReadInt32(),
					BodyStream = new MemoryStream(reader.ReadBytes(reader.ReadInt32())),
					Formatter = formatter
				};
			}
		}

		internal void Store(string folder)
		{
			string name = string.Format("{0}-{1:D20}-{2:N}.msg", 7 - (int)Priority, DateTime.UtcNow.Ticks, Guid.NewGuid());
			byte[] body = ((MemoryStream)BodyStream).ToArray();
			using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(folder, name + ".tmp"))))
			{
				writer.Write(Label ?? "");
				writer.Write((int)Priority);
				writer.Write(BodyType);
				writer.Write(body.Length);
				writer.Write(body);
			}
			File.Move(Path.Combine(folder, name + ".tmp"), Path.Combine(folder, name));
		}
	}

	public class MessagePropertyFilter
	{
		/// <summary>
		/// Nothing reads this flag, because Load fills every property. In System.Messaging, reading
		/// Priority on a received message throws unless the queue's filter asked for it.
		/// </summary>
		public bool Priority { get; set; }
	}

	public class MessageQueueCriteria
	{
		public string MachineName { get; set; }
	}

	/// <summary>Walks the queue in order, seeing messages that arrive after it started.</summary>
	public class MessageEnumerator
	{
		private readonly MessageQueue _queue;
		private string _current;

		internal MessageEnumerator(MessageQueue queue) { _queue = queue; }

		public Message Current { get { return Message.Load(_current, _queue.Formatter); } }

		public bool MoveNext()
		{
			_current = _queue.Files().FirstOrDefault(f => _current == null || string.CompareOrdinal(Path.GetFileName(f), Path.GetFileName(_current)) > 0);
			return _current != null;
		}

		public void Reset() { _current = null; }

		/// <summary>
		/// The cursor stays on the deleted file's name, so Current fails until MoveNext finds the
		/// message after it. In System.Messaging, RemoveCurrent moves the cursor to the following
		/// message itself.
		/// </summary>
		public Message RemoveCurrent()
		{
			Message message = Current;
			File.Delete(_current);
			return message;
		}
	}

	public class MessageQueue
	{
		private readonly string _machine;
		private readonly string _name;
		private readonly bool _private;
		private readonly bool _direct;

		public MessageQueue(string path)
		{
			Path = path;
			_direct = path.StartsWith("FormatName:DIRECT=OS:", StringComparison.OrdinalIgnoreCase);
			string[] parts = (_direct ? path.Substring("FormatName:DIRECT=OS:".Length) : path).Split('\\');
			_private = parts.Length == 3 && string.Equals(parts[1], "private$", StringComparison.OrdinalIgnoreCase);
			if (parts.Length != (_private ? 3 : 2))
			{
				throw new ArgumentException("Invalid queue path name: " + path);
			}
			_machine = Machine(parts[0]);
			_name = parts[parts.Length - 1];
			Formatter = new XmlMessageFormatter();
			MessageReadPropertyFilter = new MessagePropertyFilter();
		}

		public string Path { get; private set; }
		public string MachineName { get { return _machine; } }
		public string QueueName { get { return _private ? "private$\\" + _name : _name; } }
		public IMessageFormatter Formatter { get; set; }
		public MessagePropertyFilter MessageReadPropertyFilter { get; private set; }

		public Guid Id
		{
			get { return _private ? Guid.Empty : new Guid(File.ReadAllLines(Properties())[1]); }
		}

		public bool Transactional
		{
			get
			{
				if (_direct)
				{
					throw new MessageQueueException(MessageQueueErrorCode.UnsupportedFormatNameOperation, "The specified format name does not support the requested operation.");
				}
				return bool.Parse(File.ReadAllLines(Properties())[0]);
			}
		}

		private static string Root
		{
			get { return Environment.GetEnvironmentVariable("MSMQ_ROOT") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "msmq"); }
		}

		private static string Machine(string name)
		{
			if (name == "." || string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
			{
				return Environment.MachineName;
			}
			throw new MessageQueueException(MessageQueueErrorCode.RemoteMachineNotAvailable, "The remote computer '" + name + "' is not available.");
		}

		private string Folder
		{
			get { return System.IO.Path.Combine(Root, _machine.ToLowerInvariant(), _private ? "private" : "public", _name.ToLowerInvariant()); }
		}

		private string Properties()
		{
			string properties = System.IO.Path.Combine(Folder, "queue.properties");
			if (!File.Exists(properties))
			{
				throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "The queue does not exist or you do not have sufficient permissions to perform the operation.");
			}
			return properties;
		}

		internal IEnumerable<string> Files()
		{
			Properties();
			return Directory.GetFiles(Folder, "*.msg").OrderBy(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal);
		}

		public static MessageQueue Create(string path, bool transactional)
		{
			MessageQueue queue = new MessageQueue(path);
			if (Directory.Exists(queue.Folder))
			{
				throw new MessageQueueException(MessageQueueErrorCode.QueueExists, "A queue with the same path name already exists.");
			}
			Directory.CreateDirectory(queue.Folder);
			File.WriteAllLines(System.IO.Path.Combine(queue.Folder, "queue.properties"), new[] { transactional.ToString(), Guid.NewGuid().ToString() });
			return queue;
		}

		public static void Delete(string path)
		{
			MessageQueue queue = new MessageQueue(path);
			queue.Properties();
			Directory.Delete(queue.Folder, true);
		}

		public static MessageQueue[] GetPublicQueues(MessageQueueCriteria criteria) { return Queues(criteria.MachineName, false); }

		public static MessageQueue[] GetPrivateQueuesByMachine(string machineName) { return Queues(machineName, true); }

		private static MessageQueue[] Queues(string machineName, bool isPrivate)
		{
			string folder = System.IO.Path.Combine(Root, Machine(machineName).ToLowerInvariant(), isPrivate ? "private" : "public");
			return (Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
				.Select(q => new MessageQueue(Environment.MachineName + (isPrivate ? "\\private$\\" : "\\") + System.IO.Path.GetFileName(q))).ToArray();
		}

		public void Send(object obj) { Send(obj, MessageQueueTransactionType.None); }

		/// <summary>
		/// The transaction type is ignored, and the message is stored at once whatever the queue's
		/// Transactional setting. In System.Messaging, Single wraps the send in its own internal
		/// transaction and Automatic joins an existing external transaction context.
		/// </summary>
		public void Send(object obj, MessageQueueTransactionType transactionType)
		{
			Properties();
			(obj as Message ?? new Message(obj, Formatter)).Store(Folder);
		}

		public void Purge()
		{
			foreach (string file in Files()) File.Delete(file);
		}

		public IAsyncResult BeginPeek(TimeSpan timeout) { return Wait(timeout, false); }

		public Message EndPeek(IAsyncResult result) { return End(result); }

		public IAsyncResult BeginReceive(TimeSpan timeout) { return Wait(timeout, true); }

		public Message EndReceive(IAsyncResult result) { return End(result); }

		public MessageEnumerator GetMessageEnumerator2() { return new MessageEnumerator(this); }

		/// <summary>
		/// This does nothing here; in System.Messaging, Close frees the handles and resources the
		/// queue holds.
		/// </summary>
		public void Close() { }

		/// <summary>Polls for the first message until the timeout; a receive takes it off the queue.</summary>
		private Task<Message> Wait(TimeSpan timeout, bool remove)
		{
			DateTime end = DateTime.UtcNow + timeout;
			return Task.Run(() =>
			{
				while (true)
				{
					foreach (string file in Files())
					{
						try
						{
							Message message = Message.Load(file, Formatter);
							if (remove) File.Delete(file);
							return message;
						}
						catch (IOException)
						{
							// Taken by another reader in the meantime: try the next one.
						}
					}
					if (DateTime.UtcNow >= end)
					{
						throw new MessageQueueException(MessageQueueErrorCode.IOTimeout, "Timeout for the requested operation has expired.");
					}
					Thread.Sleep(100);
				}
			});
		}

		private static Message End(IAsyncResult result)
		{
			try
			{
				return ((Task<Message>)result).Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}
	}
}
