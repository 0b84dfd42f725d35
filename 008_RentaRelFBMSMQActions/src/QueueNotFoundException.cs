/*
 * Signals that CreateQueueObject found no queue; each action logs it and fails.
 */
using System;

namespace RentaRel.FBMSMQActions
{
	public class QueueNotFoundException : ApplicationException
	{
		public QueueNotFoundException()
		{
		}
	}
}
