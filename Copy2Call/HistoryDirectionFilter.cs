/*
 * Direction filter of the call history. None is the state the toggle buttons return to; Incoming
 * and Outgoing keep only the rows whose CallType is "In" or "Out".
 */
namespace Copy2Call
{
    internal enum HistoryDirectionFilter
    {
        None,
        All,
        Incoming,
        Outgoing
    }
}
