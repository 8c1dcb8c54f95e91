/*
 * Stand-in for the AsterNET library, written for this project (no registry here serves it): the
 * delegates of the ManagerConnection events, one per event type.
 */
using AsterNET.Manager.Event;

namespace AsterNET.Manager
{
    /// <summary>Handles a Cdr event.</summary>
    public delegate void CdrEventHandler(object sender, CdrEvent e);

    /// <summary>Handles an ExtensionStatus event.</summary>
    public delegate void ExtensionStatusEventHandler(object sender, ExtensionStatusEvent e);

    /// <summary>Handles a Newchannel event.</summary>
    public delegate void NewChannelEventHandler(object sender, NewChannelEvent e);

    /// <summary>Handles an OriginateResponse event.</summary>
    public delegate void OriginateResponseEventHandler(object sender, OriginateResponseEvent e);

    /// <summary>Handles a Hangup event.</summary>
    public delegate void HangupEventHandler(object sender, HangupEvent e);

    /// <summary>Handles a Newstate event.</summary>
    public delegate void NewStateEventHandler(object sender, NewStateEvent e);

    /// <summary>Handles a Link event.</summary>
    public delegate void LinkEventHandler(object sender, LinkEvent e);

    /// <summary>Handles a DialBegin event.</summary>
    public delegate void DialBeginEventHandler(object sender, DialBeginEvent e);

    /// <summary>Handles a DialEnd event.</summary>
    public delegate void DialEndEventHandler(object sender, DialEndEvent e);

    /// <summary>Handles a BridgeEnter event.</summary>
    public delegate void BridgeEnterEventHandler(object sender, BridgeEnterEvent e);

    /// <summary>Handles a BridgeLeave event.</summary>
    public delegate void BridgeLeaveEventHandler(object sender, BridgeLeaveEvent e);

    /// <summary>Handles a change of the connection's state.</summary>
    public delegate void ConnectionStateEventHandler(object sender, ConnectionStateEvent e);
}
