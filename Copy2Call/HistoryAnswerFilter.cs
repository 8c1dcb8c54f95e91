/*
 * Answer filter of the call history. None is the state the toggle buttons return to; Answered
 * and Missed keep only the rows whose IsAnswered is "True" or "False".
 */
namespace Copy2Call
{
    internal enum HistoryAnswerFilter
    {
        None,
        All,
        Answered,
        Missed
    }
}
