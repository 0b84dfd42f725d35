/*
 * Waits for a message whose label matches the MessageLabel property. OnExecute scans the queue
 * with a message enumerator and re-scans once a second until a match, a timeout or a stop request.
 * On a match it logs the message, writes the body to a file or a variable, optionally removes the
 * message and returns true. A timeout raises TimeoutException, which is logged as an error and
 * makes the step return false.
 */
using System;
using System.IO;
using System.Messaging;
using System.Threading;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FBMSMQActions
{
	public class FBMSMQWaitforMessage : ICustomAction
	{
		public FBMSMQWaitforMessage()
		{
		}

		public void AbortAction(ICustomActionExecuteContext Context)
		{
		}

		/// <summary>
		/// Compares labels ignoring case. An empty expanded MessageLabel matches nothing, so the
		/// step then waits until timeout or stop.
		/// </summary>
		private bool CompareMessage(ICustomActionExecuteContext Context, Message Msg)
		{
			bool matches = false;
			string messageLabel = FBMSMQCommon.ExpandProperty(Context, "MessageLabel");
			if (!FBMSMQCommon.StringIsNullOrEmpty(messageLabel))
			{
				matches = string.Compare(Msg.Label, messageLabel, true) == 0;
			}
			return matches;
		}

		/// <summary>
		/// Returns true once TimeoutPeriod minutes have passed since startTime; for example, a
		/// period of 2 returns true from two minutes after startTime onward.
		/// </summary>
		private bool IsTimeOut(DateTime startTime, int TimeoutPeriod)
		{
			return DateTime.Now.CompareTo(startTime.AddMinutes(TimeoutPeriod)) >= 0;
		}

		public bool OnExecute(ICustomActionExecuteContext Context)
		{
			MessageQueue messageQueue = null;
			int timeout = Context.Properties.get_PropertyAsInteger("Timeout");
			bool removeMessage = Context.Properties.get_PropertyAsBoolean("RemoveMessage");
			FBMSMQCommon.ExpandProperty(Context, "MessageLabel");
			FBMSMQCommon.ExpandProperty(Context, "MessageBodyVariable");
			int bodyType = Context.Properties.get_PropertyAsInteger("MessageBodyType");
			try
			{
				messageQueue = FBMSMQCommon.CreateQueueObject(Context);
			}
			catch (QueueNotFoundException)
			{
				Context.SendLogMessage("Could not find message queue", StatusType.Error);
				return false;
			}
			try
			{
				DateTime startTime = DateTime.Now;
				IMessageFormatter messageFormatter = FBMSMQCommon.CreateFormatter(bodyType);
				messageQueue.Formatter = messageFormatter;
				// The enumerator is dynamic, so messages that arrive between scans are seen after
				// Reset.
				MessageEnumerator enumerator = messageQueue.GetMessageEnumerator2();
				while (!Context.IsStopSignalled)
				{
					while (enumerator.MoveNext())
					{
						Message current = enumerator.Current;
						current.Formatter = messageFormatter;
						if (this.CompareMessage(Context, current))
						{
							object currentBody = (MessageBodyType)bodyType == MessageBodyType.BinaryFile ? FBMSMQCommon.ReadBinaryBody(current) : current.Body;
							Context.SendLogMessage("Message Received", StatusType.Information);
							Context.SendLogMessage(string.Concat("Message Label: ", current.Label), StatusType.Information);
							Context.SendLogMessage(string.Concat("Message Body: ", currentBody.ToString()), StatusType.Information);
							if ((MessageBodyType)bodyType == MessageBodyType.BinaryFile)
							{
								if (!FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("MessageBodyFilename")))
								{
									string bodyFilename = FBMSMQCommon.ExpandProperty(Context, "MessageBodyFilename");
									if (File.Exists(bodyFilename))
									{
										// An existing file stops the step before the message is
										// removed.
										throw new IOException("File to write body to already exists");
									}
									File.WriteAllBytes(bodyFilename, (byte[])currentBody);
								}
							}
							else if (!FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("MessageBodyVariable")))
							{
								Context.SetVariable(FBMSMQCommon.ExpandProperty(Context, "MessageBodyVariable"), currentBody.ToString());
							}
							if (removeMessage)
							{
								// Without RemoveMessage, the matched message stays in the queue.
								enumerator.RemoveCurrent();
							}
							return true;
						}
					}
					// Each pass starts again at the front of the queue, so every message is
					// checked again after the one-second pause.
					enumerator.Reset();
					Thread.Sleep(1000);
					if (this.IsTimeOut(startTime, timeout))
					{
						throw new TimeoutException("Time out");
					}
				}
			}
			catch (Exception exception)
			{
				Context.SendLogMessage(string.Concat("An error occured waiting for messages: ", exception.Message), StatusType.Error);
				return false;
			}
			finally
			{
				messageQueue.Close();
			}
			// Reached only when a stop request ends the outer loop.
			return false;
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
