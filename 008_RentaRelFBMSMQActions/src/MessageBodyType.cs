/*
 * Body kinds as stored in integer properties: PlainText is 0 and BinaryFile is 1.
 */
namespace RentaRel.FBMSMQActions
{
	public enum MessageBodyType
	{
		PlainText,
		BinaryFile
	}
}
