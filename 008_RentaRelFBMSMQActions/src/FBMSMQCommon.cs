/*
 * Shared helpers for the queue actions. Each action's OnValidate calls ValidateCommonOptions, and
 * its OnExecute calls CreateQueueObject to turn the step's properties into a MessageQueue. The
 * queue comes either from an explicit path or from a search of a machine's public and then private
 * queues by name. The receive-side actions pair CreateFormatter with ReadBinaryBody to decode
 * bodies, where a BinaryFile body is a serialized byte array that ReadBinaryBody unpacks by hand.
 * Validation reads property values raw, while execution expands them first.
 */
using System.IO;
using System.Messaging;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FBMSMQActions
{
	internal class FBMSMQCommon
	{
		/// <summary>
		/// Reads the named property as a string and returns it after the context's expression
		/// expansion, so execution sees expanded values while validation checks the raw text.
		/// </summary>
		internal static string ExpandProperty(ICustomActionExecuteContext Context, string Property)
		{
			return Context.ExpandExpression(Context.Properties.get_PropertyAsString(Property), false);
		}

		/// <summary>
		/// Builds a queue path from its parts; for example ".", "orders" and true give
		/// .\Private$\orders, and with IsPrivate false they give .\orders.
		/// </summary>
		internal static string CreateQueuePath(string Computer, string Label, bool IsPrivate)
		{
			if (!IsPrivate)
			{
				return string.Format("{0}\\{1}", Computer, Label);
			}

			return string.Format("{0}\\Private$\\{1}", Computer, Label);
		}

		internal static bool StringIsNullOrEmpty(string Value)
		{
			if (Value == null || Value.Length == 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns a queue for the step or throws QueueNotFoundException. With IsPathSpecified the
		/// expanded QueuePath is opened directly, optionally as a direct format name. Otherwise the
		/// public queues on MachineName are searched first, so a public queue wins over a private
		/// one with the same name.
		/// </summary>
		internal static MessageQueue CreateQueueObject(ICustomActionExecuteContext Context)
		{
			bool isPathSpecified = Context.Properties.get_PropertyAsBoolean("IsPathSpecified");
			bool useDirectFormat = Context.Properties.get_PropertyAsBoolean("UseDirectFormat");
			if (isPathSpecified)
			{
				string queuePath = FBMSMQCommon.ExpandProperty(Context, "QueuePath");
				if (useDirectFormat)
				{
					// For example, a QueuePath of server\Private$\orders becomes
					// FormatName:DIRECT=OS:server\Private$\orders.
					queuePath = string.Format("FormatName:DIRECT=OS:{0}", queuePath);
				}
				MessageQueue pathQueue = new MessageQueue(queuePath);
				if (pathQueue == null)
				{
					throw new QueueNotFoundException();
				}
				return pathQueue;
			}
			string machineName = FBMSMQCommon.ExpandProperty(Context, "MachineName");
			string queueName = FBMSMQCommon.ExpandProperty(Context, "QueueName");
			MessageQueueCriteria criteria = new MessageQueueCriteria()
			{
				MachineName = machineName
			};
			MessageQueue[] publicQueues = MessageQueue.GetPublicQueues(criteria);
			for (int i = 0; i < publicQueues.Length; i++)
			{
				MessageQueue publicQueue = publicQueues[i];
				if (string.Compare(publicQueue.QueueName, queueName, true) == 0)
				{
					Context.SendLogMessage(string.Concat("Found Public Queue: ", publicQueue.Path), StatusType.Information);
					return publicQueue;
				}
			}
			// Private queue names carry a private$\ prefix, so a queueName of orders matches
			// Private$\Orders here, ignoring case.
			MessageQueue[] privateQueuesByMachine = MessageQueue.GetPrivateQueuesByMachine(machineName);
			for (int j = 0; j < privateQueuesByMachine.Length; j++)
			{
				MessageQueue privateQueue = privateQueuesByMachine[j];
				if (string.Compare(privateQueue.QueueName, string.Format("private$\\{0}", queueName), true) == 0)
				{
					Context.SendLogMessage(string.Concat("Found Private Queue: ", privateQueue.Path), StatusType.Information);
					return privateQueue;
				}
			}
			throw new QueueNotFoundException();
		}

		/// <summary>
		/// In path mode only QueuePath is required. Otherwise QueueName and MachineName are both
		/// checked, and each missing one is reported before false is returned.
		/// </summary>
		internal static bool ValidateCommonOptions(ICustomActionValidateContext Context)
		{
			bool isValid = true;
			if (!Context.Properties.get_PropertyAsBoolean("IsPathSpecified"))
			{
				if (FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("QueueName")))
				{
					Context.SendValidationErrorMessage("Queue Name", "The name of the queue must be specified");
					isValid = false;
				}
				if (FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("MachineName")))
				{
					Context.SendValidationErrorMessage("Machine Name", "The name of the machine the queue is located on must be specified");
					isValid = false;
				}
			}
			else if (FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("QueuePath")))
			{
				Context.SendValidationErrorMessage("Queue Path", "The path to the queue must be specified");
				isValid = false;
			}
			return isValid;
		}

		/// <summary>
		/// Unpacks the byte array from a BinaryFile body. It reads 27 header bytes, made of checked
		/// markers and skipped integers, and then returns the declared number of bytes. Any marker
		/// mismatch throws InvalidDataException.
		/// </summary>
		internal static byte[] ReadBinaryBody(Message Msg)
		{
			Stream bodyStream = Msg.BodyStream;
			// Rewinds the stream so the header is parsed from the start even if the body was read
			// before.
			bodyStream.Position = 0;
			BinaryReader reader = new BinaryReader(bodyStream);
			// Serialization header: record type, root id, header id, major and minor version
			if (reader.ReadByte() != 0)
			{
				throw new InvalidDataException("The message body is not a binary file");
			}
			reader.ReadInt32();
			reader.ReadInt32();
			reader.ReadInt32();
			reader.ReadInt32();
			// Single dimension primitive array of bytes
			if (reader.ReadByte() != 15)
			{
				throw new InvalidDataException("The message body is not a binary file");
			}
			reader.ReadInt32();
			int length = reader.ReadInt32();
			if (reader.ReadByte() != 2)
			{
				throw new InvalidDataException("The message body is not a binary file");
			}
			// The declared length must fit in what remains; for example, a length of 10 with 6
			// bytes left throws instead of returning a short array.
			if (length < 0 || length > bodyStream.Length - bodyStream.Position)
			{
				throw new InvalidDataException("The message body is not a binary file");
			}
			return reader.ReadBytes(length);
		}

		/// <summary>
		/// Maps the integer body type to a formatter. Only BinaryFile (1) yields
		/// BinaryMessageFormatter; PlainText and any other value, such as 5, get
		/// ActiveXMessageFormatter.
		/// </summary>
		internal static IMessageFormatter CreateFormatter(int BodyType)
		{
			MessageBodyType messageBodyType = (MessageBodyType)BodyType;
			if (messageBodyType == MessageBodyType.PlainText)
			{
				return new ActiveXMessageFormatter();
			}
			if (messageBodyType != MessageBodyType.BinaryFile)
			{
				return new ActiveXMessageFormatter();
			}
			return new BinaryMessageFormatter();
		}
	}
}
