/*
 * Creates a new queue as a custom action step. OnExecute builds the path from Computer, QueueName
 * and the Private flag and creates the queue with the chosen transactional setting. It then logs
 * the queue's details and stores its path and ID in workflow variables. OnValidate requires the
 * computer and the queue name.
 */
using System;
using System.Messaging;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FBMSMQActions
{
	public class FBMSMQCreateQueue : ICustomAction
	{
		public FBMSMQCreateQueue()
		{
		}

		public void AbortAction(ICustomActionExecuteContext Context)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool OnExecute(ICustomActionExecuteContext Context)
		{
			string computer = FBMSMQCommon.ExpandProperty(Context, "Computer");
			string queueName = FBMSMQCommon.ExpandProperty(Context, "QueueName");
			bool isPrivate = Context.Properties.get_PropertyAsBoolean("Private");
			bool transactional = Context.Properties.get_PropertyAsBoolean("Transactional");
			string queuePath = FBMSMQCommon.CreateQueuePath(computer, queueName, isPrivate);
			try
			{
				// Only MessageQueueException is caught here. The queue already exists once Create
				// returns, so an error from the logging or variable steps that follow still leaves
				// it created.
				MessageQueue messageQueue = MessageQueue.Create(queuePath, transactional);
				this.LogQueueInfo(Context, messageQueue);
				this.UpdateVariables(Context, messageQueue);
				messageQueue.Close();
			}
			catch (MessageQueueException messageQueueException)
			{
				Context.SendLogMessage(messageQueueException.Message, StatusType.Error);
				return false;
			}
			return true;
		}

		private void LogQueueInfo(ICustomActionExecuteContext Context, MessageQueue newQueue)
		{
			Context.SendLogMessage(string.Format("Successfully created '{0}' queue on '{1}'", newQueue.QueueName, newQueue.MachineName), StatusType.Information);
			Context.SendLogMessage(string.Empty, StatusType.Information);
			Context.SendLogMessage(string.Concat("Name: ", newQueue.QueueName), StatusType.Information);
			Context.SendLogMessage(string.Concat("Machine: ", newQueue.MachineName), StatusType.Information);
			// Reading Transactional can fail with UnsupportedFormatNameOperation; that code is
			// swallowed so only that line is skipped, and any other code is rethrown to OnExecute.
			try
			{
				Context.SendLogMessage(string.Concat("Transactional: ", newQueue.Transactional.ToString()), StatusType.Information);
			}
			catch (MessageQueueException messageQueueException)
			{
				if (messageQueueException.MessageQueueErrorCode != MessageQueueErrorCode.UnsupportedFormatNameOperation)
				{
					throw;
				}
			}
			Context.SendLogMessage(string.Concat("Path: ", newQueue.Path), StatusType.Information);
			Context.SendLogMessage(string.Concat("Unique ID: ", newQueue.Id.ToString()), StatusType.Information);
		}

		public bool OnValidate(ICustomActionValidateContext Context)
		{
			bool isValid = true;
			if (FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("Computer")))
			{
				Context.SendValidationErrorMessage("Computer", "The computer to create the queue on must be specified");
				isValid = false;
			}
			if (FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("QueueName")))
			{
				Context.SendValidationErrorMessage("Queue Name", "A name for the Queue must be specified");
				isValid = false;
			}
			return isValid;
		}

		public bool SupportsAbort()
		{
			return false;
		}

		/// <summary>
		/// Each variable is set only when its property names one. The raw property is tested, and
		/// then the expanded name is used.
		/// </summary>
		private void UpdateVariables(ICustomActionExecuteContext Context, MessageQueue newQueue)
		{
			if (!FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("VariablePath")))
			{
				string pathVariable = FBMSMQCommon.ExpandProperty(Context, "VariablePath");
				Context.SetVariable(pathVariable, newQueue.Path);
			}
			// The unique ID is stored only for non-private queues.
			if (!Context.Properties.get_PropertyAsBoolean("Private") && !FBMSMQCommon.StringIsNullOrEmpty(Context.Properties.get_PropertyAsString("VariableUniqueID")))
			{
				string uniqueIdVariable = FBMSMQCommon.ExpandProperty(Context, "VariableUniqueID");
				Context.SetVariable(uniqueIdVariable, newQueue.Id.ToString());
			}
		}
	}
}
