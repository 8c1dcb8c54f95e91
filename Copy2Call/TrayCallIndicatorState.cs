/*
 * State of the tray icon's call indicator: Incoming and Outgoing blink while a call rings, InCall
 * shows the call alert icon while both parties are connected.
 */
namespace Copy2Call
{
    internal enum TrayCallIndicatorState
    {
        Idle,
        Incoming,
        Outgoing,
        InCall
    }
}
