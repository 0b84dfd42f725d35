using System;
using System.Messaging;
using System.Reflection;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FBMSMQActions
{
	/// <summary>
	/// Opens the queue, then builds an instance of the named type from an assembly, sets each
	/// public property and field to an empty string and sends it with the queue's formatter.
	/// </summary>
	public class FBMSMQSendXmlMessage : ICustomAction
	{
		public FBMSMQSendXmlMessage()
		{
		}

		public void AbortAction(ICustomActionExecuteContext Context)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool OnExecute(ICustomActionExecuteContext Context)
		{
			MessageQueue messageQueue = null;
			string assemblyPath = FBMSMQCommon.ExpandProperty(Context, "AssemblyPath");
			string typeName = FBMSMQCommon.ExpandProperty(Context, "Type");
			// The Values property is read but its result is not used.
			Context.Properties.get_PropertyAsStrings("Values");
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
				try
				{
					// Load, type lookup, member assignment and send failures are logged, and the step
					// returns false.
					Assembly assemblyFile = Assembly.LoadFile(assemblyPath);
					Type type = assemblyFile.GetType(typeName, true);
					object body = Activator.CreateInstance(type);
					PropertyInfo[] properties = type.GetProperties();
					for (int i = 0; i < properties.Length; i++)
					{
						PropertyInfo propertyInfo = properties[i];
						propertyInfo.SetValue(body, "", null);
					}
					FieldInfo[] fields = type.GetFields();
					for (int j = 0; j < fields.Length; j++)
					{
						FieldInfo fieldInfo = fields[j];
						fieldInfo.SetValue(body, "");
					}
					messageQueue.Send(body);
				}
				catch (Exception exception)
				{
					Context.SendLogMessage(string.Concat("An error occured while sending the message: ", exception.Message), StatusType.Error);
					return false;
				}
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
