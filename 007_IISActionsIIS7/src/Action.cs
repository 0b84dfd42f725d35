/*
 * Start, stop or recycle choices read by the application pool action.
 */
namespace IIS.Actions.IIS7
{
    public enum Action
    {
        Start,
        Stop,
        Recycle,
    }
}
