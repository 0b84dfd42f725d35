/*
 * Takes the first message off a queue and reports it, following the same path as the peek action
 * but with BeginReceive and EndReceive. The binary output file is checked before the receive. The
 * message's label, body and priority are then logged and copied to a variable or written to a file
 * according to the body type. Failures and stop requests return false, with the queue closed in
 * the finally block.
 */
using System;
using System.IO;
using System.Messaging;
using System.Threading;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FBMSMQActions
{
	public class FBMSMQReceiveMessage : ICustomAction
	{
		public FBMSMQReceiveMessage()
		{
		}

		public void AbortAction(ICustomActionExecuteContext Context)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool OnExecute(ICustomActionExecuteContext Context)
		{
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
				messageQueue.MessageReadPropertyFilter.Priority = true;
				// An existing file is never overwritten, so it is checked before a message is taken
				// off the queue.
				if ((MessageBodyType)bodyType == MessageBodyType.BinaryFile && !FBMSMQCommon.StringIsNullOrEmpty(bodyFilename) && File.Exists(bodyFilename))
				{
					throw new IOException("File to write body to already exists");
				}
				// Waits up to timeOut minutes; the loop below checks for completion each second
				// and gives up early on a stop request.
				IAsyncResult asyncResult = messageQueue.BeginReceive(new TimeSpan(0, timeOut, 0));
				while (!asyncResult.IsCompleted)
				{
					Thread.Sleep(1000);
					if (Context.IsStopSignalled)
					{
						return false;
					}
				}
				// From here on the message is off the queue. A later error is logged and the step
				// returns false without putting the message back.
				Message message = messageQueue.EndReceive(asyncResult);
				message.Formatter = messageFormatter;
				MessageBodyType messageBodyType = (MessageBodyType)bodyType;
				object messageBody = messageBodyType == MessageBodyType.BinaryFile ? FBMSMQCommon.ReadBinaryBody(message) : message.Body;
				Context.SendLogMessage("Message:", StatusType.Information);
				Context.SendLogMessage(string.Concat("Message Label: ", message.Label), StatusType.Information);
				// The object overload of Concat is used here, so a byte array body logs its type
				// name.
				Context.SendLogMessage(string.Concat("Message Body: ", messageBody), StatusType.Information);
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
					File.WriteAllBytes(bodyFilename, (byte[])messageBody);
				}
			}
			catch (MessageQueueException)
			{
				// Any MessageQueueException, including a receive timeout, is reported as an empty
				// queue.
				Context.SendLogMessage("No messages in the queue", StatusType.Error);
				return false;
			}
			catch (Exception exception)
			{
				Context.SendLogMessage(string.Concat("An error occured receiving messages: ", exception.Message), StatusType.Error);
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
