/*
 * Places calls through the exchange and decides which manager events belong to the user. DialNumber
 * checks the number, records the attempt as the pending outgoing call and sends an asynchronous
 * Originate from the active extension's channel (astPeerType/astPeerID, for example "SIP/101") into
 * astExtenContext, with astExten as caller ID. The extensions the handlers compare against are
 * cached by RefreshAsteriskEventConfigCache as digit strings, together with the peer type, so the
 * reader thread never reads the settings file. A value matches when its digits equal a cached
 * extension, and a channel matches when its technology is the peer type and its peer name, the part
 * between "/" and the last "-", is a cached extension. A pending outgoing call is written to the
 * history once: by a non-answered DialEnd of its dial, or by the hangup of its own channel. Either
 * path then clears the tracking fields, so the Hangup handler logs nothing more for that call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AsterNET.Manager;
using AsterNET.Manager.Action;
using AsterNET.Manager.Event;
using AsterNET.Manager.Response;

namespace Copy2Call
{
    public partial class Copy2Call : Form
    {
        /// <summary>
        /// The user's own outgoing channel, set by NewChannel when the caller number is a
        /// configured extension; Hangup logs only the hangup of this channel.
        /// </summary>
        private NewChannelEvent currChannel;

        /// <summary>
        /// The originate response whose caller number matches currChannel; when set, Hangup logs
        /// the call as outgoing to its Exten.
        /// </summary>
        private OriginateResponseEvent currOriginate;

        /// <summary>
        /// The last ringing state event for a configured extension.
        /// </summary>
        private NewStateEvent currRinging;

        /// <summary>
        /// Unique id of currChannel, empty when no call is tracked.
        /// </summary>
        private string currRingUID = string.Empty;

        /// <summary>
        /// Digits of the configured extensions. The list is replaced, never changed, so the
        /// manager reader thread can read it while the UI or the reconnect worker refreshes it.
        /// </summary>
        private static List<string> cachedExtensionDigits = new List<string>();

        /// <summary>
        /// Channel technology of the extensions ("SIP" or "PJSIP"); empty accepts any technology.
        /// </summary>
        private static string cachedExtensionPeerType = string.Empty;

        /// <summary>
        /// Reason of the last cache refresh, shown in the summary for diagnostics.
        /// </summary>
        private static string cachedExtensionRefreshReason = string.Empty;

        /// <summary>
        /// Dials the number from the active extension. The number passes VerifyPhoneNum first, so
        /// text with letters or fewer than three digits is refused with a balloon, as is a dial
        /// without extension or connection. The attempt is recorded, the tray and the Octopus
        /// show calling, and the Originate, which rings the extension for up to 30 seconds, goes
        /// out on a pool thread with Async set, so the window does not wait and the exchange
        /// reports the outcome as an OriginateResponse event. A refused Originate is logged as an unanswered outgoing call, like a failed
        /// OriginateResponse.
        /// </summary>
        private void DialNumber(string number, string source)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, string>(DialNumber), number, source);
                return;
            }

            string dialSource = string.IsNullOrWhiteSpace(source) ? DialSourceProgram : source;
            string numberToDial = VerifyPhoneNum(number);
            if (numberToDial == "-1")
            {
                StartupDiagnostic.Log("dial_rejected", "source=" + dialSource + "; reason=invalidNumber");
                astTrayNotify.ShowBalloonTip(3000, "Copy2Call", "Not a valid phone number. The call was not started.", ToolTipIcon.Warning);
                return;
            }

            string peerType = (ConfigurationManager.AppSettings["astPeerType"] ?? string.Empty).Trim();
            string peerId = (ConfigurationManager.AppSettings["astPeerID"] ?? string.Empty).Trim();
            string context = (ConfigurationManager.AppSettings["astExtenContext"] ?? string.Empty).Trim();
            string callerId = (ConfigurationManager.AppSettings["astExten"] ?? string.Empty).Trim();
            if (peerId.Length == 0)
            {
                StartupDiagnostic.Log("dial_rejected", "source=" + dialSource + "; reason=noExtension");
                astTrayNotify.ShowBalloonTip(3000, "Copy2Call", "No extension configured. The call was not started.", ToolTipIcon.Error);
                return;
            }

            ManagerConnection connection = AstCon;
            if (connection == null || !connection.IsConnected())
            {
                StartupDiagnostic.Log("dial_rejected", "source=" + dialSource + "; reason=notConnected");
                astTrayNotify.ShowBalloonTip(3000, "Copy2Call", "Asterisk is not connected. The call was not started.", ToolTipIcon.Error);
                return;
            }

            BeginPendingOutgoingCall(number, numberToDial, dialSource);
            SetTrayCallIndicatorState(TrayCallIndicatorState.Outgoing);
            SetOctopusState(OctopusState.Calling);

            OriginateAction originate = new OriginateAction
            {
                Channel = peerType + "/" + peerId,
                Context = context,
                Exten = numberToDial,
                Priority = "1",
                CallerId = callerId,
                Async = true,
                Timeout = 30000
            };
            StartupDiagnostic.Log("dial_originate_send", "source=" + dialSource + "; channel=" + originate.Channel + "; context=" + context + "; digitCount=" + DigitsOnly(numberToDial).Length.ToString());

            Task.Run(delegate()
            {
                string failure;
                try
                {
                    ManagerResponse response = connection.SendAction(originate);
                    failure = response.IsSuccess() ? null : response.Message ?? response.Response;
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                    StartupDiagnostic.Log("dial_originate_error", "type=" + ex.GetType().Name);
                }

                if (failure == null)
                {
                    StartupDiagnostic.Log("dial_originate_queued", "source=" + dialSource);
                    return;
                }

                StartupDiagnostic.Log("dial_originate_refused", "source=" + dialSource);
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                BeginInvoke(new Action(delegate()
                {
                    LogPendingOutgoingAttempt(false);
                    ClearPendingOutgoingCall();
                    SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                    SetOctopusState(OctopusState.Idle);
                    astTrayNotify.ShowBalloonTip(3000, "Copy2Call", "Asterisk did not start the call. " + failure, ToolTipIcon.Error);
                }));
            });
        }

        /// <summary>
        /// Follows the manager link of the current connection: isAsteriskConnected, which the
        /// watchdog timer reads to decide whether to log in again, the tray icon and the window
        /// title. A dropped link also ends the tracked call and returns the call indicator and
        /// the Octopus to idle, because its remaining events are lost. Events of a connection
        /// that has since been replaced are ignored. Runs on the UI thread.
        /// </summary>
        private void astCon_ConnectionState(object sender, ConnectionStateEvent e)
        {
            if (InvokeRequired)
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(new ConnectionStateEventHandler(astCon_ConnectionState), sender, e);
                }
                return;
            }

            ManagerConnection source = sender as ManagerConnection;
            if (IsDisposed || (source != null && !ReferenceEquals(source, AstCon)))
            {
                StartupDiagnostic.Log("asterisk_connection_state_ignored", "reason=staleConnection");
                return;
            }

            isAsteriskConnected = e.IsConnected;
            StartupDiagnostic.Log("asterisk_connection_state", "connected=" + isAsteriskConnected.ToString() + "; extensions=" + BuildConfiguredExtensionSummary());
            if (!isAsteriskConnected)
            {
                ResetCurrentAsteriskCallTracking();
                SetTrayCallIndicatorState(TrayCallIndicatorState.Idle);
                SetOctopusState(OctopusState.Idle);
            }

            UpdateTrayIconState(isAsteriskConnected);
            UpdateAsteriskTitle();
        }

        /// <summary>
        /// Caches the extensions and protocol of the runtime settings; null settings empty the
        /// cache.
        /// </summary>
        private void RefreshAsteriskEventConfigCache(AsteriskRuntimeSettings settings, string reason)
        {
            RefreshAsteriskEventConfigCache(settings == null ? null : settings.Extensions, settings == null ? null : settings.Protocol, reason);
        }

        /// <summary>
        /// Reads the active extensions and the astPeerType app setting afresh. A read failure is
        /// logged and keeps the previous cache, because the reconnect worker calls this on its own
        /// thread.
        /// </summary>
        private void RefreshAsteriskEventConfigCache(string reason)
        {
            List<string> extensions;
            try
            {
                extensions = AsteriskSettingsService.GetActiveExtensionValues();
            }
            catch (Exception ex)
            {
                StartupDiagnostic.Log("asterisk_event_config_cache_refresh_failed", "reason=" + reason + "; type=" + ex.GetType().Name);
                return;
            }

            RefreshAsteriskEventConfigCache(extensions, ConfigurationManager.AppSettings["astPeerType"], reason);
        }

        /// <summary>
        /// Keeps the digits of each non-blank extension once, in order, so [" 101", "", "101",
        /// "102"] caches 101 and 102.
        /// </summary>
        private void RefreshAsteriskEventConfigCache(List<string> extensions, string peerType, string reason)
        {
            List<string> digits = (extensions ?? new List<string>())
                .Select(value => DigitsOnly(value))
                .Where(value => value.Length > 0)
                .Distinct()
                .ToList();
            cachedExtensionPeerType = (peerType ?? string.Empty).Trim();
            cachedExtensionRefreshReason = reason ?? string.Empty;
            cachedExtensionDigits = digits;
            StartupDiagnostic.Log("asterisk_event_config_cache_refreshed", "extensions=" + BuildConfiguredExtensionSummary());
        }

        /// <summary>
        /// A copy of the cached extension digits; empty when no extension is configured.
        /// </summary>
        private static List<string> GetConfiguredExtensionDigits()
        {
            return new List<string>(cachedExtensionDigits);
        }

        /// <summary>
        /// For logs, for example "[101,102] peerType=SIP refresh=create-connection", or "[none]
        /// ..." without extensions.
        /// </summary>
        private string BuildConfiguredExtensionSummary()
        {
            List<string> digits = cachedExtensionDigits;
            return "[" + (digits.Count == 0 ? "none" : string.Join(",", digits)) + "] peerType=" + cachedExtensionPeerType + " refresh=" + cachedExtensionRefreshReason;
        }

        /// <summary>
        /// True for a number, such as a caller ID or exten, whose digits equal a configured
        /// extension: "101" and "+101" match 101, "1010" and "&lt;unknown&gt;" do not. Channel
        /// names (anything with "/") never match here; IsConfiguredPeerChannel checks them.
        /// </summary>
        private bool IsConfiguredExtensionValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Contains("/"))
            {
                return false;
            }

            string digits = DigitsOnly(value);
            return digits.Length > 0 && cachedExtensionDigits.Contains(digits);
        }

        /// <summary>
        /// True when any value is a configured extension number or a channel of one.
        /// </summary>
        private bool IsConfiguredExtensionEvent(params string[] values)
        {
            return values != null && values.Any(value => IsConfiguredExtensionValue(value) || IsConfiguredPeerChannel(value));
        }

        /// <summary>
        /// True for a channel of a configured extension: "SIP/101-0000002a" and "SIP/101" belong
        /// to 101 when the peer type is SIP, while "PJSIP/101-00000001" then does not, nor does
        /// "SIP/trunk101-00000003".
        /// </summary>
        private bool IsConfiguredPeerChannel(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel))
            {
                return false;
            }

            string value = channel.Trim();
            int slash = value.IndexOf('/');
            if (slash <= 0)
            {
                return false;
            }

            string technology = value.Substring(0, slash);
            string peer = value.Substring(slash + 1);
            int dash = peer.LastIndexOf('-');
            if (dash > 0)
            {
                peer = peer.Substring(0, dash);
            }

            string peerType = cachedExtensionPeerType;
            if (peerType.Length > 0 && !string.Equals(technology, peerType, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return cachedExtensionDigits.Contains(peer);
        }

        /// <summary>
        /// True for the channel states "Ring" (the calling side waits) and "Ringing" (the called
        /// phone rings), in any case.
        /// </summary>
        private bool IsRingingState(string channelStateDesc)
        {
            string state = (channelStateDesc ?? string.Empty).Trim();
            return string.Equals(state, "Ringing", StringComparison.OrdinalIgnoreCase) || string.Equals(state, "Ring", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for the response "Success" in any case; "Failure", empty or null is false.
        /// </summary>
        private bool IsSuccessResponse(string response)
        {
            return string.Equals((response ?? string.Empty).Trim(), "Success", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Notes an event dropped because it concerns no configured extension. Only the number of
        /// fields is written, since they can hold callers' numbers.
        /// </summary>
        private void LogIgnoredAsteriskEvent(string eventName, params string[] values)
        {
            StartupDiagnostic.Log("asterisk_event_ignored", "event=" + eventName + "; fields=" + (values == null ? 0 : values.Length).ToString() + "; extensions=" + BuildConfiguredExtensionSummary());
        }

        /// <summary>
        /// Forgets the tracked channel, originate and ringing event, so the next hangup is not
        /// matched to a finished call. The pending outgoing call is kept.
        /// </summary>
        private void ResetCurrentAsteriskCallTracking()
        {
            currChannel = null;
            currOriginate = null;
            currRinging = null;
            currRingUID = string.Empty;
        }

        /// <summary>
        /// Writes the pending outgoing call when its own channel, the one NewChannel tied to it,
        /// hangs up. It counts as answered under the rule of the Hangup handler: the connected
        /// number differs from the caller number and the channel ends as "Up" with "Normal
        /// Clearing". Returns true when it wrote the entry; the pending call and the tracking
        /// fields are then cleared.
        /// </summary>
        private bool TryFinalizePendingOutgoingFromHangup(HangupEvent e)
        {
            if (e == null || !HasActivePendingOutgoingCall())
            {
                return false;
            }

            string channelUniqueId = pendingOutgoingCall.ChannelUniqueId;
            if (string.IsNullOrWhiteSpace(channelUniqueId) || !string.Equals(e.UniqueId, channelUniqueId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool connected = !string.Equals(DigitsOnly(e.Connectedlinenum), DigitsOnly(e.CallerIdNum), StringComparison.Ordinal);
            bool answered = connected && (e.ChannelStateDesc ?? string.Empty).Trim().ToLower() + "-" + (e.CauseTxt ?? string.Empty).Trim().ToLower() == "up-normal clearing";
            StartupDiagnostic.Log("pending_outgoing_finalized", "trigger=hangup; answered=" + answered.ToString() + "; source=" + pendingOutgoingCall.Source);
            LogPendingOutgoingAttempt(answered);
            ClearPendingOutgoingCall();
            ResetCurrentAsteriskCallTracking();
            return true;
        }

        /// <summary>
        /// Writes the pending outgoing call as not answered when a dial of it ends with any status
        /// other than ANSWER (BUSY, NOANSWER, CANCEL, CONGESTION, CHANUNAVAIL). The dial is the
        /// pending call's when the event's Uniqueid or DestUniqueid is the pending channel, or
        /// when a configured extension dials a string ending in the dialed digits. Returns true
        /// when it wrote the entry; the pending call and the tracking fields are then cleared.
        /// </summary>
        private bool TryFinalizePendingOutgoingFromDialEnd(DialEndEvent e)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.DialStatus) || string.Equals(e.DialStatus.Trim(), "ANSWER", StringComparison.OrdinalIgnoreCase) || !HasActivePendingOutgoingCall())
            {
                return false;
            }

            string channelUniqueId = pendingOutgoingCall.ChannelUniqueId;
            string destUniqueId;
            if (e.Attributes == null || !e.Attributes.TryGetValue("destuniqueid", out destUniqueId))
            {
                destUniqueId = string.Empty;
            }

            bool sameChannel = !string.IsNullOrWhiteSpace(channelUniqueId)
                && (string.Equals(e.UniqueId, channelUniqueId, StringComparison.OrdinalIgnoreCase) || string.Equals(destUniqueId, channelUniqueId, StringComparison.OrdinalIgnoreCase));
            string dialedDigits = pendingOutgoingCall.DialedNumber ?? string.Empty;
            bool sameNumber = dialedDigits.Length > 0
                && IsConfiguredExtensionEvent(e.Channel, e.Src, e.CallerIdNum)
                && DigitsOnly(e.DialString).EndsWith(dialedDigits, StringComparison.Ordinal);
            if (!sameChannel && !sameNumber)
            {
                return false;
            }

            StartupDiagnostic.Log("pending_outgoing_finalized", "trigger=dialEnd; dialStatus=" + e.DialStatus.Trim() + "; source=" + pendingOutgoingCall.Source);
            LogPendingOutgoingAttempt(false);
            ClearPendingOutgoingCall();
            ResetCurrentAsteriskCallTracking();
            return true;
        }
    }
}
