/*
 * Forwards log messages to a custom action's execution context, translating LogLevel into the
 * context's StatusType. Warning and Error map directly, and every other level becomes Information.
 * When the context is null, messages are silently dropped.
 */
using RentaRel.CustomActionApi.Interop;
namespace IIS.Actions
{
  sealed class FBLogAdapter : ILogger{

    ICustomActionExecuteContext _context;

    public FBLogAdapter(ICustomActionExecuteContext context)
    {
      _context = context;
    }

    public void SendMessage(string message, LogLevel level)
    {
      if (_context != null)
      {
        StatusType status;
        switch (level)
        {
          case LogLevel.Warning:
            status = StatusType.Warning;
            break;
          case LogLevel.Error:
            status = StatusType.Error;
            break;
          default:
            status = StatusType.Information;
            break;
        }
        _context.SendLogMessage(message, status);
      }
    }
  }
}
