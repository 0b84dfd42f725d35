/*
 * Sends one message as a custom action step. OnExecute picks a formatter from the body type,
 * resolves the queue and builds the message, either from the expanded label and body text or from
 * the bytes of a file. It then sends the message, using a single internal transaction when the
 * queue reports itself as transactional. OnValidate adds label and file checks to the shared queue
 * options.
 */
using System;
using System.IO;
using System.Messaging;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FBMSMQActions
{
	public class FBMSMQSendMessage : ICustomAction
	{
		public FBMSMQSendMessage()
		{
		}

		public void AbortAction(ICustomActionExecuteContext Context)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Reads the whole file into memory and wraps it with the given formatter. A missing file
		/// throws FileNotFoundException, which OnExecute logs as a send error.
		/// </summary>
		private Message CreateBinaryMessage(ICustomActionExecuteContext Context, string messageLabel, int messagePriority, IMessageFormatter formatter)
		{
			string fileName = FBMSMQCommon.ExpandProperty(Context, "MessageBodyBinaryFilename");
			if (!File.Exists(fileName))
			{
				throw new FileNotFoundException("The binary file could not be found");
			}
			// The priority integer is cast directly; for example, 3 gives MessagePriority.Normal.
			return new Message(File.ReadAllBytes(fileName), formatter)
			{
				Label = messageLabel,
				Priority = (MessagePriority)messagePriority
			};
		}

		public bool OnExecute(ICustomActionExecuteContext Context)
		{
			IMessageFormatter messageFormatter;
			Message message;
			MessageQueue messageQueue = null;
			string messageLabel = FBMSMQCommon.ExpandProperty(Context, "MessageLabel");
			string messageBody = FBMSMQCommon.ExpandProperty(Context, "MessageBody");
			int messagePriority = Context.Properties.get_PropertyAsInteger("MessagePriority");
			MessageBodyType messageBodyType = (MessageBodyType)Context.Properties.get_PropertyAsInteger("MessageBodyType");
			if (messageBodyType == MessageBodyType.PlainText)
			{
				messageFormatter = new ActiveXMessageFormatter();
			}
			else if (messageBodyType != MessageBodyType.BinaryFile)
			{
				messageFormatter = new ActiveXMessageFormatter();
			}
			else
			{
				messageFormatter = new BinaryMessageFormatter();
			}
			try
			{
				messageQueue = FBMSMQCommon.CreateQueueObject(Context);
			}
			catch (QueueNotFoundException)
			{
				Context.SendLogMessage("The queue could not be found", StatusType.Error);
				return false;
			}
			try
			{
				messageQueue.Formatter = messageFormatter;
				if (messageBodyType == MessageBodyType.PlainText)
				{
					message = new Message(messageBody, messageFormatter)
					{
						Label = messageLabel,
						Priority = (MessagePriority)messagePriority
					};
				}
				else if (messageBodyType != MessageBodyType.BinaryFile)
				{
					message = new Message(messageBody, messageFormatter)
					{
						Label = messageLabel,
						Priority = (MessagePriority)messagePriority
					};
				}
				else
				{
					message = this.CreateBinaryMessage(Context, messageLabel, messagePriority, messageFormatter);
				}
				// The send type follows this flag: a transactional queue gets a Single internal
				// transaction, and any other queue gets a plain send.
				bool transactional = false;
				try
				{
					transactional = messageQueue.Transactional;
				}
				catch (MessageQueueException messageQueueException)
				{
					// UnsupportedFormatNameOperation means the property can't be read for this
					// queue, so the queue is treated as non-transactional; other codes go to the
					// outer catch.
					if (messageQueueException.MessageQueueErrorCode != MessageQueueErrorCode.UnsupportedFormatNameOperation)
					{
						throw messageQueueException;
					}
					transactional = false;
				}
				if (!transactional)
				{
					Context.SendLogMessage(string.Concat("Sending message to queue: ", messageQueue.Path), StatusType.Information);
					messageQueue.Send(message);
				}
				else
				{
					Context.SendLogMessage(string.Concat("Sending message to transactional queue: ", messageQueue.Path, " (single internal transaction)"), StatusType.Information);
					messageQueue.Send(message, MessageQueueTransactionType.Single);
				}
			}
			catch (Exception exception)
			{
				Context.SendLogMessage(string.Concat("An error occured while sending the message: ", exception.Message), StatusType.Error);
				return false;
			}
			finally
			{
				messageQueue.Close();
			}
			return true;
		}

		/// <summary>
		/// The label is always required, and the file name is required only for BinaryFile. Errors
		/// from every check are reported.
		/// </summary>
		public bool OnValidate(ICustomActionValidateContext Context)
		{
			bool isValid = true;
			if (FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("MessageLabel")))
			{
				Context.SendValidationErrorMessage("Message Label", "The label of the message must be specified");
				isValid = false;
			}
			if ((MessageBodyType)Context.Properties.get_PropertyAsInteger("MessageBodyType") == MessageBodyType.BinaryFile && FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("MessageBodyBinaryFilename")))
			{
				Context.SendValidationErrorMessage("Binary Filename", "The binary file to send must be specified");
				isValid = false;
			}
			// ValidateCommonOptions comes first in the expression, so its errors are sent even
			// when isValid is already false.
			isValid = FBMSMQCommon.ValidateCommonOptions(Context) && isValid;
			return isValid;
		}

		public bool SupportsAbort()
		{
			return true;
		}
	}
}
