/*
 * Deletes an existing queue as a custom action step. The queue is located with the shared options,
 * its resolved path is passed to MessageQueue.Delete, and either success or the exception message
 * is logged.
 */
using System;
using System.Messaging;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FBMSMQActions
{
	public class FBMSMQDeleteQueue : ICustomAction
	{
		public FBMSMQDeleteQueue()
		{
		}

		public void AbortAction(ICustomActionExecuteContext Context)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool OnExecute(ICustomActionExecuteContext Context)
		{
			MessageQueue messageQueue = null;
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
				// Deletes by the found queue's path, so a lookup by name through public or private
				// queues first resolves to the full path.
				MessageQueue.Delete(messageQueue.Path);
				Context.SendLogMessage(string.Format("Queue '{0}' has been deleted", messageQueue.Path), StatusType.Success);
			}
			catch (Exception exception)
			{
				Context.SendLogMessage(exception.Message, StatusType.Error);
				return false;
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
