/*
 * Empties a queue as a custom action step. OnValidate checks the shared queue options, and
 * OnExecute resolves the queue with CreateQueueObject, purges every message and closes it. It
 * returns false with a logged error when the queue isn't found or the purge fails.
 */
namespace RentaRel.FBMSMQActions
{
	using System;
	using System.Messaging;
	using RentaRel.CustomActionApi.Interop;

	public class FBMSMQClearQueue : ICustomAction
	{
		public FBMSMQClearQueue()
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
				messageQueue.Purge();
			}
			catch (Exception exception)
			{
				Context.SendLogMessage(string.Concat("An error occured while clearing the queue: ", exception.Message), StatusType.Error);
				return false;
			}
			finally
			{
				// Runs on success and on failure, so the queue is closed on every path once it was
				// found.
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
