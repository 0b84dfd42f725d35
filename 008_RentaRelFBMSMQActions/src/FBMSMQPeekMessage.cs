/*
 * Reads the first message of a queue without removing it. OnExecute reads the timeout and output
 * settings, resolves the queue and starts an asynchronous peek. It polls the peek once a second so
 * a stop request can end the wait. It then logs the label, body and priority and copies them to a
 * variable or a file depending on the body type.
 */
using System;
using System.IO;
using System.Messaging;
using System.Threading;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FBMSMQActions
{
	public class FBMSMQPeekMessage : ICustomAction
	{
		public FBMSMQPeekMessage()
		{
		}

		public void AbortAction(ICustomActionExecuteContext Context)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool OnExecute(ICustomActionExecuteContext Context)
		{
			// TimeOut is in minutes because it becomes new TimeSpan(0, timeOut, 0); for example, a
			// value of 5 waits up to five minutes for a message.
			int timeOut = Context.Properties.get_PropertyAsInteger("TimeOut");
			string labelVariable = FBMSMQCommon.ExpandProperty(Context, "LabelVariable");
			string bodyVariable = FBMSMQCommon.ExpandProperty(Context, "BodyVariable");
			string bodyFilename = FBMSMQCommon.ExpandProperty(Context, "MessageBodyBinaryFilename");
			int bodyType = Context.Properties.get_PropertyAsInteger("MessageBodyType");
			MessageQueue messageQueue = null;
			IMessageFormatter messageFormatter = FBMSMQCommon.CreateFormatter(bodyType);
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
				// Enables Priority in the read filter so that message.Priority is filled in for
				// logging.
				messageQueue.MessageReadPropertyFilter.Priority = true;
				IAsyncResult asyncResult = messageQueue.BeginPeek(new TimeSpan(0, timeOut, 0));
				while (!asyncResult.IsCompleted)
				{
					Thread.Sleep(1000);
					// A stop request returns false at once, and the finally block still closes the
					// queue.
					if (Context.IsStopSignalled)
					{
						return false;
					}
				}
				Message message = messageQueue.EndPeek(asyncResult);
				message.Formatter = messageFormatter;
				MessageBodyType messageBodyType = (MessageBodyType)bodyType;
				// A BinaryFile body becomes a byte array through ReadBinaryBody, while other types
				// are decoded by the formatter.
				object messageBody = messageBodyType == MessageBodyType.BinaryFile ? FBMSMQCommon.ReadBinaryBody(message) : message.Body;
				Context.SendLogMessage("Message:", StatusType.Information);
				Context.SendLogMessage(string.Concat("Message Label: ", message.Label), StatusType.Information);
				// For a byte array, ToString gives the type name, so the log shows the type rather
				// than the bytes.
				Context.SendLogMessage(string.Concat("Message Body: ", messageBody.ToString()), StatusType.Information);
				Context.SendLogMessage(string.Concat("Message Priority: ", message.Priority.ToString()), StatusType.Information);
				if (!FBMSMQCommon.StringIsNullOrEmpty(labelVariable))
				{
					Context.SetVariable(labelVariable, message.Label);
				}
				if (messageBodyType == MessageBodyType.PlainText)
				{
					if (!FBMSMQCommon.StringIsNullOrEmpty(bodyVariable))
					{
						Context.SetVariable(bodyVariable, messageBody);
					}
				}
				else if (messageBodyType == MessageBodyType.BinaryFile && !FBMSMQCommon.StringIsNullOrEmpty(bodyFilename))
				{
					// An existing file is never overwritten; the IOException is logged by the
					// general catch.
					if (File.Exists(bodyFilename))
					{
						throw new IOException("File to write body to already exists");
					}
					File.WriteAllBytes(bodyFilename, (byte[])messageBody);
				}
			}
			catch (MessageQueueException)
			{
				// Every MessageQueueException, including a peek timeout, is reported with this
				// text.
				Context.SendLogMessage("No messages in the queue", StatusType.Error);
				return false;
			}
			catch (Exception exception)
			{
				Context.SendLogMessage(string.Concat("An error occured while peeking at messages: ", exception.Message), StatusType.Error);
				return false;
			}
			finally
			{
				messageQueue.Close();
			}
			return true;
		}

        public bool OnValidate(ICustomActionValidateContext Context)
        {
            return FBMSMQCommon.ValidateCommonOptions(Context);
        }

        public bool SupportsAbort()
        {
            return false;
        }
    }
}
