/*
 * Stand-in for the AsterNET library, written for this project (no registry here serves it): the
 * Originate action, which makes the exchange ring a channel and connect it to an extension.
 */
using System.Collections.Generic;

namespace AsterNET.Manager.Action
{
    /// <summary>
    /// Rings Channel and, once it answers, sends it to Exten at Priority in Context.
    /// </summary>
    public class OriginateAction : ManagerAction
    {
        /// <inheritdoc />
        public override string Action => "Originate";

        /// <summary>The channel to ring first, e.g. SIP/101.</summary>
        public string Channel { get; set; }

        /// <summary>The dialplan context of Exten.</summary>
        public string Context { get; set; }

        /// <summary>The extension (number) to connect the channel to.</summary>
        public string Exten { get; set; }

        /// <summary>The dialplan priority, e.g. "1".</summary>
        public string Priority { get; set; }

        /// <summary>The caller id for the call, e.g. "101" or "Name &lt;101&gt;".</summary>
        public string CallerId { get; set; }

        /// <summary>True to get the response at once and the result as an OriginateResponse event.</summary>
        public bool Async { get; set; }

        /// <summary>How long to ring Channel, in milliseconds; 0 leaves the exchange's default.</summary>
        public long Timeout { get; set; }

        internal override IEnumerable<KeyValuePair<string, string>> Headers()
        {
            yield return new KeyValuePair<string, string>("Channel", Channel);
            yield return new KeyValuePair<string, string>("Context", Context);
            yield return new KeyValuePair<string, string>("Exten", Exten);
            yield return new KeyValuePair<string, string>("Priority", Priority);
            yield return new KeyValuePair<string, string>("CallerID", CallerId);
            yield return new KeyValuePair<string, string>("Async", Async ? "true" : "false");
            yield return new KeyValuePair<string, string>("Timeout", Timeout > 0 ? Timeout.ToString() : null);
        }
    }
}
