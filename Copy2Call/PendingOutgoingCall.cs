/*
 * A dial this program started and has not yet written to the call history. BeginPendingOutgoingCall
 * fills it with the numbers and the contact found for them; NewChannel ties it to the channel's
 * unique id, and it counts as active for 60 seconds after StartedAt.
 */
using System;

namespace Copy2Call
{
    internal class PendingOutgoingCall
    {
        public string DialedNumber { get; set; }
        public string OriginalNumber { get; set; }
        public string DisplayName { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Where the dial came from, one of the DialSource tags of the main form.
        /// </summary>
        public string Source { get; set; }
        public DateTime StartedAt { get; set; }
        public string ChannelUniqueId { get; set; }
    }
}
