/*
 * Runtime states numbered zero to four, with Unknown as the last value.
 */
namespace IIS.Actions.IIS7.API
{
    internal enum RuntimeState : uint
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }
}
