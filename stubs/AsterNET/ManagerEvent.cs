/*
 * Stand-in for the AsterNET library, written for this project (no registry here serves it): the
 * events of the Asterisk Manager Interface. Each keeps every header of its packet in Attributes
 * (lower-case keys) and reads its properties from there; a header that did not come is null.
 */
using System.Collections.Generic;

namespace AsterNET.Manager.Event
{
    /// <summary>
    /// An event packet from the exchange.
    /// </summary>
    public abstract class ManagerEvent
    {
        /// <summary>Every header of the packet, keyed by its lower-case name.</summary>
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        /// <summary>The channel the event is about (Channel header).</summary>
        public string Channel => Get("channel");

        /// <summary>The unique id of that channel (Uniqueid header).</summary>
        public string UniqueId => Get("uniqueid");

        /// <summary>The value of a header by its lower-case name, or null.</summary>
        protected string Get(string key)
        {
            string value;
            return Attributes.TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>A call detail record.</summary>
    public class CdrEvent : ManagerEvent
    {
    }

    /// <summary>A change of an extension's hint state.</summary>
    public class ExtensionStatusEvent : ManagerEvent
    {
        /// <summary>The extension.</summary>
        public string Exten => Get("exten");

        /// <summary>The state: 0 idle, 1 in use, 2 busy, 4 unavailable, 8 ringing, 16 on hold; -1 unknown.</summary>
        public int Status
        {
            get
            {
                int status;
                return int.TryParse(Get("status"), out status) ? status : -1;
            }
        }
    }

    /// <summary>An event that carries a channel's state and the parties on it.</summary>
    public abstract class ChannelEvent : ManagerEvent
    {
        /// <summary>The caller number of the channel.</summary>
        public string CallerIdNum => Get("calleridnum");

        /// <summary>The number of the party the channel is connected to.</summary>
        public string Connectedlinenum => Get("connectedlinenum");

        /// <summary>The name of the party the channel is connected to.</summary>
        public string ConnectedLineName => Get("connectedlinename");

        /// <summary>The channel's state, e.g. Down, Ringing, Up or Busy.</summary>
        public string ChannelStateDesc => Get("channelstatedesc");
    }

    /// <summary>A channel was created.</summary>
    public class NewChannelEvent : ChannelEvent
    {
    }

    /// <summary>A channel changed its state.</summary>
    public class NewStateEvent : ChannelEvent
    {
    }

    /// <summary>A channel was hung up.</summary>
    public class HangupEvent : ChannelEvent
    {
        /// <summary>The text of the hangup cause, e.g. Normal Clearing.</summary>
        public string CauseTxt => Get("cause-txt");
    }

    /// <summary>The result of an asynchronous Originate action.</summary>
    public class OriginateResponseEvent : ManagerEvent
    {
        /// <summary>Success or Failure.</summary>
        public string Response => Get("response");

        /// <summary>The extension the originate was sent to.</summary>
        public string Exten => Get("exten");

        /// <summary>The caller number the originate was given.</summary>
        public string CallerIdNum => Get("calleridnum");
    }

    /// <summary>Two channels were linked (older exchanges).</summary>
    public class LinkEvent : ManagerEvent
    {
        /// <summary>The first channel.</summary>
        public string Channel1 => Get("channel1");

        /// <summary>The second channel.</summary>
        public string Channel2 => Get("channel2");

        /// <summary>The caller id of the first channel.</summary>
        public string CallerId1 => Get("callerid1");

        /// <summary>The caller id of the second channel.</summary>
        public string CallerId2 => Get("callerid2");
    }

    /// <summary>A dial from one channel to another; DialBegin and DialEnd share its fields.</summary>
    public abstract class DialEvent : ManagerEvent
    {
        /// <summary>The dialling channel (Src header, else Channel).</summary>
        public string Src => Get("src") ?? Channel;

        /// <summary>The dialled channel (Destination header, else DestChannel).</summary>
        public string Destination => Get("destination") ?? Get("destchannel");

        /// <summary>What was dialled, e.g. the number.</summary>
        public string DialString => Get("dialstring");

        /// <summary>The result on DialEnd: ANSWER, BUSY, NOANSWER, CANCEL ...</summary>
        public string DialStatus => Get("dialstatus");

        /// <summary>The caller number of the dialling channel.</summary>
        public string CallerIdNum => Get("calleridnum");
    }

    /// <summary>A dial started.</summary>
    public class DialBeginEvent : DialEvent
    {
    }

    /// <summary>A dial ended with DialStatus.</summary>
    public class DialEndEvent : DialEvent
    {
    }

    /// <summary>A channel entered or left a bridge.</summary>
    public abstract class BridgeEvent : ManagerEvent
    {
        /// <summary>The number of channels in the bridge after the change, as sent.</summary>
        public string BridgeNumChannels => Get("bridgenumchannels");
    }

    /// <summary>A channel entered a bridge.</summary>
    public class BridgeEnterEvent : BridgeEvent
    {
    }

    /// <summary>A channel left a bridge.</summary>
    public class BridgeLeaveEvent : BridgeEvent
    {
    }

    /// <summary>The connection logged in, or it was lost.</summary>
    public class ConnectionStateEvent : ManagerEvent
    {
        /// <summary>Makes the event for the given state.</summary>
        public ConnectionStateEvent(bool isConnected)
        {
            IsConnected = isConnected;
        }

        /// <summary>True after a login, false when the link was lost.</summary>
        public bool IsConnected { get; }
    }
}
