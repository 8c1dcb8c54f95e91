/*
 * Stand-in for the AsterNET library, written for this project (no registry here serves it): the
 * exchange's response to an action.
 */
using System;
using System.Collections.Generic;

namespace AsterNET.Manager.Response
{
    /// <summary>
    /// A response packet, paired with its action by ActionID.
    /// </summary>
    public class ManagerResponse
    {
        /// <summary>Makes the response from the headers of its packet (lower-case keys).</summary>
        public ManagerResponse(Dictionary<string, string> attributes)
        {
            Attributes = attributes;
        }

        /// <summary>Every header of the packet, keyed by its lower-case name.</summary>
        public Dictionary<string, string> Attributes { get; }

        /// <summary>Success, Error, Goodbye ...</summary>
        public string Response => Get("response");

        /// <summary>The exchange's message, e.g. Authentication failed.</summary>
        public string Message => Get("message");

        /// <summary>The ActionID of the action this answers.</summary>
        public string ActionId => Get("actionid");

        /// <summary>True when Response is Success.</summary>
        public bool IsSuccess()
        {
            return string.Equals(Response, "Success", StringComparison.OrdinalIgnoreCase);
        }

        private string Get(string key)
        {
            string value;
            return Attributes.TryGetValue(key, out value) ? value : null;
        }
    }
}
