/*
 * Exercises the message queue actions against a queue store whose root is set once for the class
 * through MSMQ_ROOT. Host builds a context from a full set of default properties, a private
 * non-transactional queue on the local machine with both TimeOut and Timeout keys, then applies
 * the test's own pairs. Run checks the outcome and shows the log if it differs. Each test makes a
 * new queue name so tests never share messages, and most create the queue first, then send, peek
 * or receive through separate contexts.
 */
using System;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Threading;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FBMSMQActions;
using Xunit;

namespace Net48.Tests
{
	/// <summary>Sent by FBMSMQSendXmlMessage: only string members, which the action fills.</summary>
	public class XmlOrder
	{
		public string Customer;
		public string Item { get; set; }
	}

	public class QueueTests
	{
		static QueueTests()
		{
			Environment.SetEnvironmentVariable("MSMQ_ROOT", global::Net48.Tests.Host.TempFolder());
		}

		/// <summary>
		/// This method has the same name as the Host class, so the class's static members are
		/// reached by full name in this type.
		/// </summary>
		private static Host Host(string queue, params string[] properties)
		{
			Host host = new Host(new[] { "IsPathSpecified", "false", "UseDirectFormat", "false", "QueuePath", "", "MachineName", ".", "QueueName", queue,
				"Computer", ".", "Private", "true", "Transactional", "false", "VariablePath", "Path", "VariableUniqueID", "Id",
				"MessageLabel", "hello", "MessageBody", "body text", "MessagePriority", "5", "MessageBodyType", "0", "MessageBodyBinaryFilename", "",
				"TimeOut", "0", "Timeout", "0", "LabelVariable", "Label", "BodyVariable", "Body", "RemoveMessage", "true", "MessageBodyVariable", "Body",
				"MessageBodyFilename", "" });
			for (int i = 0; i < properties.Length; i += 2) host.Context.Store.set_PropertyAsString(properties[i], properties[i + 1]);
			return host;
		}

		private static Host Run(ICustomAction action, bool expected, string queue, params string[] properties)
		{
			Host host = Host(queue, properties);
			Assert.True(expected == host.Run(action), host.Log.ToString());
			return host;
		}

		/// <summary>
		/// A q prefix plus eight hex digits of a GUID gives a queue name unique to the test.
		/// </summary>
		private static string Unique() { return "q" + Guid.NewGuid().ToString("N").Substring(0, 8); }

		[Fact]
		public void TextMessageIsPeekedThenReceived()
		{
			string queue = Unique();
			Host host = Run(new FBMSMQCreateQueue(), true, queue);
			// Create stores the queue path in the Path variable; Id stays unset for this queue.
			Assert.Equal(".\\Private$\\" + queue, host.Context.Variables["Path"]);
			Assert.False(host.Context.Variables.ContainsKey("Id"));
			Assert.Contains("A queue with the same path name already exists.", Run(new FBMSMQCreateQueue(), false, queue).Log.ToString());
			Run(new FBMSMQSendMessage(), true, queue);
			host = Run(new FBMSMQPeekMessage(), true, queue);
			// The default priority 5 is expected to be logged as High, and peek copies the body
			// into Body.
			Assert.Contains("Message Priority: High", host.Log.ToString());
			Assert.Equal("body text", host.Context.Variables["Body"]);
			host = Run(new FBMSMQReceiveMessage(), true, queue);
			Assert.Equal("hello", host.Context.Variables["Label"]);
			Assert.Contains("No messages in the queue", Run(new FBMSMQReceiveMessage(), false, queue).Log.ToString());
		}

		[Fact]
		public void BinaryFileArrivesWithTheSameBytes()
		{
			string queue = Unique(), folder = global::Net48.Tests.Host.TempFolder();
			string source = Path.Combine(folder, "in.bin"), target = Path.Combine(folder, "out.bin");
			// 300 bytes counting up from 0 wrap through the byte cast, so 256 becomes 0 again;
			// every byte value appears in the body.
			File.WriteAllBytes(source, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
			Run(new FBMSMQCreateQueue(), true, queue, "Private", "false");
			Run(new FBMSMQSendMessage(), true, queue, "MessageBodyType", "1", "MessageBodyBinaryFilename", source);
			// Two identical messages are sent, so one remains after the first receive.
			Run(new FBMSMQSendMessage(), true, queue, "MessageBodyType", "1", "MessageBodyBinaryFilename", source);
			Run(new FBMSMQReceiveMessage(), true, queue, "MessageBodyType", "1", "MessageBodyBinaryFilename", target);
			Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
			Assert.Contains("File to write body to already exists",
				Run(new FBMSMQPeekMessage(), false, queue, "MessageBodyType", "1", "MessageBodyBinaryFilename", target).Log.ToString());
			// A receive into an existing file fails and leaves the message in the queue.
			Run(new FBMSMQReceiveMessage(), false, queue, "MessageBodyType", "1", "MessageBodyBinaryFilename", target);
			// The remaining message is received into a new file name.
			Run(new FBMSMQReceiveMessage(), true, queue, "MessageBodyType", "1", "MessageBodyBinaryFilename", target + "2");
		}

		[Fact]
		public void WaitFindsALabelSentLaterOrTimesOut()
		{
			string queue = Unique();
			Run(new FBMSMQCreateQueue(), true, queue);
			Run(new FBMSMQSendMessage(), true, queue, "MessageLabel", "other");
			// Sends the matching message 1.5 s later from another thread while the wait runs; the
			// wait is expected to find it, and Join makes sure the sender has finished before the
			// checks below.
			Thread sender = new Thread(() => { Thread.Sleep(1500); Run(new FBMSMQSendMessage(), true, queue, "MessageLabel", "done", "MessageBody", "late"); });
			sender.Start();
			Host host = Run(new FBMSMQWaitforMessage(), true, queue, "MessageLabel", "done", "Timeout", "1");
			sender.Join();
			Assert.Equal("late", host.Context.Variables["Body"]);
			// With the default Timeout of 0 and no message labelled done, the wait fails with a
			// time out; the message labelled other is still in the queue.
			Assert.Contains("An error occured waiting for messages: Time out", Run(new FBMSMQWaitforMessage(), false, queue, "MessageLabel", "done").Log.ToString());
			Assert.Contains("Message Label: other", Run(new FBMSMQPeekMessage(), true, queue).Log.ToString());
		}

		[Fact]
		public void XmlMessageIsBuiltFromTheNamedTypeAndSent()
		{
			string queue = Unique();
			Run(new FBMSMQCreateQueue(), true, queue);
			// Empty Values leaves the string members unset, and the serialized body then holds an
			// empty Customer element.
			Run(new FBMSMQSendXmlMessage(), true, queue, "AssemblyPath", typeof(XmlOrder).Assembly.Location, "Type", typeof(XmlOrder).FullName, "Values", "");
			// Reads the queue directly through System.Messaging to inspect the body the action
			// sent.
			MessageEnumerator messages = new MessageQueue(".\\private$\\" + queue).GetMessageEnumerator2();
			Assert.True(messages.MoveNext());
			Assert.Contains("<Customer />", (string)messages.Current.Body);
			Assert.Contains("An error occured while sending the message: ", Run(new FBMSMQSendXmlMessage(), false, queue,
				"AssemblyPath", typeof(XmlOrder).Assembly.Location, "Type", "Net48.Tests.NoSuchOrder", "Values", "").Log.ToString());
		}

		[Fact]
		public void ClearedAndDeletedQueuesAreGone()
		{
			string queue = Unique();
			Run(new FBMSMQCreateQueue(), true, queue);
			Run(new FBMSMQSendMessage(), true, queue);
			Run(new FBMSMQClearQueue(), true, queue);
			Assert.Contains("No messages in the queue", Run(new FBMSMQPeekMessage(), false, queue).Log.ToString());
			Run(new FBMSMQDeleteQueue(), true, queue);
			// After deletion, each of these actions reports that the queue cannot be found.
			foreach (ICustomAction action in new ICustomAction[] { new FBMSMQClearQueue(), new FBMSMQDeleteQueue(), new FBMSMQSendMessage(), new FBMSMQPeekMessage() })
			{
				Assert.Contains("The queue could not be found", Run(action, false, queue).Log.ToString());
			}
		}

		[Fact]
		public void LookupPrefersPublicQueuesAndIgnoresCase()
		{
			string queue = Unique();
			Run(new FBMSMQCreateQueue(), true, queue, "Private", "true");
			// The upper-case name still finds the private queue; once a public queue with the same
			// name exists, the public one is found first.
			Assert.Contains("Found Private Queue", Run(new FBMSMQSendMessage(), true, queue.ToUpper()).Log.ToString());
			Run(new FBMSMQCreateQueue(), true, queue, "Private", "false");
			Assert.Contains("Found Public Queue", Run(new FBMSMQSendMessage(), true, queue.ToUpper()).Log.ToString());
		}

		[Fact]
		public void DirectFormatPathsSendWithoutTheTransactionalFlag()
		{
			string queue = Unique();
			Run(new FBMSMQCreateQueue(), true, queue, "Transactional", "true");
			// With an explicit path and direct format, the send goes to a DIRECT=OS format name;
			// without direct format, the log mentions a single internal transaction.
			Host host = Run(new FBMSMQSendMessage(), true, queue, "IsPathSpecified", "true", "UseDirectFormat", "true", "QueuePath", ".\\Private$\\" + queue);
			Assert.Contains("Sending message to queue: FormatName:DIRECT=OS:.\\Private$\\" + queue, host.Log.ToString());
			host = Run(new FBMSMQSendMessage(), true, queue, "IsPathSpecified", "true", "QueuePath", ".\\Private$\\" + queue);
			Assert.Contains("(single internal transaction)", host.Log.ToString());
		}

		[Fact]
		public void TextBodiesAreNotBinaryFiles()
		{
			string queue = Unique();
			Run(new FBMSMQCreateQueue(), true, queue);
			Run(new FBMSMQSendMessage(), true, queue);
			// A text body cannot be read back as a binary file.
			Assert.Contains("The message body is not a binary file",
				Run(new FBMSMQPeekMessage(), false, queue, "MessageBodyType", "1").Log.ToString());
		}

		[Fact]
		public void ValidationNamesEachMissingField()
		{
			// Empty queue and machine names each produce a validation line; with IsPathSpecified,
			// the empty queue path is reported instead.
			Host host = Run(new FBMSMQClearQueue(), false, "", "MachineName", "");
			Assert.Contains("Validation error: Queue Name:", host.Log.ToString());
			Assert.Contains("Validation error: Machine Name:", host.Log.ToString());
			Assert.Contains("Validation error: Queue Path:", Run(new FBMSMQPeekMessage(), false, "x", "IsPathSpecified", "true").Log.ToString());
		}
	}
}
