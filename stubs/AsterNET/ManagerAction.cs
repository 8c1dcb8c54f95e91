/*
 * Stand-in for the AsterNET library, written for this project (no registry here serves it): the
 * base of the actions sent to the exchange.
 */
using System.Collections.Generic;

namespace AsterNET.Manager.Action
{
    /// <summary>
    /// An action packet: its name, its ActionID and its own headers.
    /// </summary>
    public abstract class ManagerAction
    {
        /// <summary>The action's name, sent as the Action header.</summary>
        public abstract string Action { get; }

        /// <summary>The ActionID; SendAction gives each sent action a fresh one.</summary>
        public string ActionId { get; set; }

        /// <summary>The action's own headers in sending order; null values are left out.</summary>
        internal abstract IEnumerable<KeyValuePair<string, string>> Headers();
    }
}
