/*
 * The stand-in for the Asterisk exchange, for runs and tests on this machine: its manager sessions
 * and its calls. Each Originate and each "incoming" control command plays the call as the events
 * an Asterisk 13+ exchange sends for it, with the same header names, to every logged-in session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AsteriskStandIn
{
    /// <summary>
    /// The exchange: checks logins, answers actions and plays calls.
    /// </summary>
    internal sealed class Exchange
    {
        private static readonly string Epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        private readonly string user;
        private readonly string secret;
        private readonly int delay;
        private readonly List<Session> sessions = new List<Session>();
        private int lastChannel;
        private string outcome = "answered";

        public Exchange(string user, string secret, int delay)
        {
            this.user = user;
            this.secret = secret;
            this.delay = delay;
        }

        /// <summary>Serves one manager client until it logs off, fails to log in or goes away.</summary>
        public void Serve(TcpClient tcp)
        {
            var session = new Session(tcp);
            lock (sessions)
            {
                sessions.Add(session);
            }

            try
            {
                session.Write("Asterisk Call Manager/2.10.6\r\n");
                var reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
                var packet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        packet[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    else if (line.Length == 0 && packet.Count > 0)
                    {
                        if (!Handle(session, packet))
                        {
                            break;
                        }

                        packet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                lock (sessions)
                {
                    sessions.Remove(session);
                }

                tcp.Close();
            }
        }

        /// <summary>Runs one control command; returns "OK" or "ERROR ...".</summary>
        public string Control(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0].ToLowerInvariant() : string.Empty;
            string last = words.Length > 0 ? words[words.Length - 1].ToLowerInvariant() : string.Empty;
            int status;
            if (command == "outcome" && words.Length == 2 && (last == "answered" || last == "busy" || last == "noanswer"))
            {
                outcome = last;
            }
            else if (command == "incoming" && words.Length >= 4 && (last == "answered" || last == "missed"))
            {
                string name = words.Length > 4 ? string.Join(" ", words, 3, words.Length - 4) : "<unknown>";
                Program.Background(() => Incoming(words[1], words[2], name, last == "answered"));
            }
            else if (command == "status" && words.Length == 3 && int.TryParse(words[2], out status))
            {
                Emit("ExtensionStatus", new[] { "Exten", words[1], "Context", "default", "Hint", "SIP/" + words[1], "Status", words[2], "StatusText", StatusText(status) });
            }
            else if (command == "drop" && words.Length == 1)
            {
                lock (sessions)
                {
                    sessions.ForEach(s => s.Close());
                }
            }
            else
            {
                return "ERROR unknown command; use: outcome answered|busy|noanswer, incoming EXT NUMBER [NAME] answered|missed, status EXT N, drop";
            }

            return "OK";
        }

        private bool Handle(Session session, Dictionary<string, string> packet)
        {
            string action = Header(packet, "Action") ?? string.Empty;
            string id = Header(packet, "ActionID");
            Program.Log("action " + action + " from " + session.Peer + ": " + string.Join(", ", packet.Where(h => !h.Key.Equals("Action", StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Key + "=" + (h.Key.Equals("Secret", StringComparison.OrdinalIgnoreCase) ? "***" : h.Value))));
            switch (action.ToLowerInvariant())
            {
                case "login":
                    bool accepted = string.Equals(Header(packet, "Username"), user, StringComparison.OrdinalIgnoreCase) && Header(packet, "Secret") == secret;
                    session.Send("Response", accepted ? "Success" : "Error", "ActionID", id, "Message", accepted ? "Authentication accepted" : "Authentication failed");
                    session.LoggedIn = accepted;
                    if (accepted)
                    {
                        session.Send("Event", "FullyBooted", "Privilege", "system,all", "Status", "Fully Booted");
                    }
                    return accepted;
                case "logoff":
                    session.Send("Response", "Goodbye", "ActionID", id, "Message", "Thanks for all the fish.");
                    return false;
            }

            // Only Login and Logoff are handled before a login here. Asterisk also answers a
            // Challenge action beforehand for MD5 logins; this exchange treats Challenge like any
            // other action and denies it.
            if (!session.LoggedIn)
            {
                session.Send("Response", "Error", "ActionID", id, "Message", "Permission denied");
            }
            else if (action.Equals("Ping", StringComparison.OrdinalIgnoreCase))
            {
                session.Send("Response", "Success", "ActionID", id, "Ping", "Pong", "Timestamp", (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0.000000"));
            }
            else if (action.Equals("Originate", StringComparison.OrdinalIgnoreCase))
            {
                Originate(session, id, packet);
            }
            else
            {
                // Every action other than Login, Logoff, Ping and Originate gets this error from
                // this exchange. Asterisk implements many more manager actions, so a client that
                // sends another action sees it fail only here.
                session.Send("Response", "Error", "ActionID", id, "Message", "Invalid/unknown command");
            }

            return true;
        }

        private void Originate(Session session, string id, Dictionary<string, string> packet)
        {
            string channel = Header(packet, "Channel"), exten = Header(packet, "Exten"), context = Header(packet, "Context") ?? "default";
            if (string.IsNullOrEmpty(channel) || string.IsNullOrEmpty(exten))
            {
                session.Send("Response", "Error", "ActionID", id, "Message", string.IsNullOrEmpty(channel) ? "Channel not specified" : "Exten not specified");
                return;
            }

            // CallerID is "Name <number>" or just the number.
            string callerId = Header(packet, "CallerID") ?? string.Empty, cidName = "<unknown>", cidNum = callerId.Trim();
            int open = callerId.IndexOf('<'), close = callerId.IndexOf('>');
            if (open >= 0 && close > open)
            {
                cidNum = callerId.Substring(open + 1, close - open - 1).Trim();
                cidName = open > 0 ? callerId.Substring(0, open).Trim().Trim('"') : cidName;
            }

            bool async = new[] { "true", "yes", "1", "on", "y", "t" }.Contains((Header(packet, "Async") ?? string.Empty).ToLowerInvariant());
            if (async)
            {
                session.Send("Response", "Success", "ActionID", id, "Message", "Originate successfully queued");
            }

            string result = outcome;
            Program.Background(() => PlayOriginate(session, id, async, channel, context, exten, cidNum == string.Empty ? "<unknown>" : cidNum, cidName, result));
        }

        /// <summary>
        /// The originated call: the caller's phone rings and answers, then the number is dialled and
        /// answers, is busy or does not answer, then both hang up. A channel without a technology
        /// ("SIP/101") can't be rung, so the originate fails at once.
        /// </summary>
        private void PlayOriginate(Session session, string id, bool async, string channel, string context, string exten, string cidNum, string cidName, string result)
        {
            Pause(1);
            // An originate is refused only when the channel has no technology prefix. Asterisk
            // also fails it for an unknown technology or a device it can't reach, both of which
            // this exchange plays as an ordinary call.
            if (channel.IndexOf('/') <= 0)
            {
                OriginateResult(session, id, async, false, channel, context, exten, "<null>", cidNum, cidName);
                return;
            }

            var caller = NewChannel(channel, null, "Down", cidNum, cidName, cidNum, cidName, context, exten);
            Pause(1);
            State(caller, "Ringing");
            // The caller's phone always answers after a fixed two steps. The Originate's Timeout
            // header is never read here, while Asterisk gives up ringing the channel after that
            // many milliseconds.
            Pause(2);
            State(caller, "Up");
            OriginateResult(session, id, async, true, caller.Name, context, exten, caller.Uid, cidNum, cidName);
            Pause(1);
            var called = NewChannel("SIP/trunk", caller.Uid, "Down", "<unknown>", "<unknown>", "<unknown>", "<unknown>", "from-trunk", "s");
            called.CidNum = exten;
            called.ConNum = cidNum;
            called.ConName = cidName;
            Emit("DialBegin", Snapshot(caller, ""), Snapshot(called, "Dest"), new[] { "DialString", exten });
            if (result == "answered")
            {
                Pause(2);
                State(called, "Up");
                caller.ConNum = exten;
                caller.ConName = called.CidName;
                Emit("DialEnd", Snapshot(caller, ""), Snapshot(called, "Dest"), new[] { "DialStatus", "ANSWER" });
                Talk(caller, called, "16", "Normal Clearing");
            }
            else
            {
                Pause(result == "busy" ? 1 : 5);
                Emit("DialEnd", Snapshot(caller, ""), Snapshot(called, "Dest"), new[] { "DialStatus", result == "busy" ? "BUSY" : "NOANSWER" });
                string cause = result == "busy" ? "17" : "19", text = result == "busy" ? "User busy" : "User alerting, no answer";
                if (result == "busy")
                {
                    State(called, "Busy");
                }

                Hangup(called, cause, text);
                Pause(1);
                Hangup(caller, cause, text);
            }
        }

        /// <summary>
        /// An outside call from number to extension ext: the trunk channel comes in, ext rings, then
        /// either answers and talks, or the caller gives up; both hang up.
        /// </summary>
        private void Incoming(string ext, string number, string name, bool answered)
        {
            var outside = NewChannel("SIP/trunk", null, "Ring", number, name, "<unknown>", "<unknown>", "from-trunk", ext);
            Pause(1);
            var phone = NewChannel("SIP/" + ext, outside.Uid, "Down", ext, "<unknown>", number, name, "from-internal", "s");
            Emit("DialBegin", Snapshot(outside, ""), Snapshot(phone, "Dest"), new[] { "DialString", ext });
            State(phone, "Ringing");
            Pause(3);
            if (answered)
            {
                State(phone, "Up");
                State(outside, "Up");
                outside.ConNum = ext;
                outside.ConName = phone.CidName;
                Emit("DialEnd", Snapshot(outside, ""), Snapshot(phone, "Dest"), new[] { "DialStatus", "ANSWER" });
                Talk(phone, outside, "16", "Normal Clearing");
            }
            else
            {
                Emit("DialEnd", Snapshot(outside, ""), Snapshot(phone, "Dest"), new[] { "DialStatus", "CANCEL" });
                Hangup(phone, "16", "Normal Clearing");
                Hangup(outside, "16", "Normal Clearing");
            }
        }

        /// <summary>Both channels enter a bridge, talk a while, and leave it one by one, the second first.</summary>
        private void Talk(Chan first, Chan second, string cause, string text)
        {
            string bridge = Guid.NewGuid().ToString();
            Bridge("BridgeEnter", bridge, first, "1");
            Bridge("BridgeEnter", bridge, second, "2");
            Pause(4);
            Bridge("BridgeLeave", bridge, second, "1");
            Hangup(second, cause, text);
            Bridge("BridgeLeave", bridge, first, "0");
            Hangup(first, cause, text);
        }

        private void OriginateResult(Session session, string id, bool async, bool success, string channel, string context, string exten, string uid, string cidNum, string cidName)
        {
            if (!async)
            {
                session.Send("Response", success ? "Success" : "Error", "ActionID", id, "Message", success ? "Originate successfully queued" : "Originate failed");
                return;
            }

            Emit("OriginateResponse", new[] { "ActionID", id, "Response", success ? "Success" : "Failure", "Channel", channel, "Context", context, "Exten", exten,
                "Reason", success ? "4" : "0", "Uniqueid", uid, "CallerIDNum", cidNum, "CallerIDName", cidName });
        }

        private Chan NewChannel(string device, string linkedId, string state, string cidNum, string cidName, string conNum, string conName, string context, string exten)
        {
            int n = Interlocked.Increment(ref lastChannel);
            var chan = new Chan { Name = device + "-" + n.ToString("x8"), Uid = Epoch + "." + n, State = state, CidNum = cidNum, CidName = cidName, ConNum = conNum, ConName = conName, Context = context, Exten = exten };
            chan.Linked = linkedId ?? chan.Uid;
            Emit("Newchannel", Snapshot(chan, ""));
            return chan;
        }

        private void State(Chan chan, string state)
        {
            chan.State = state;
            Emit("Newstate", Snapshot(chan, ""));
        }

        private void Hangup(Chan chan, string cause, string text)
        {
            Emit("Hangup", Snapshot(chan, ""), new[] { "Cause", cause, "Cause-txt", text });
        }

        private void Bridge(string name, string bridge, Chan chan, string count)
        {
            Emit(name, new[] { "BridgeUniqueid", bridge, "BridgeType", "basic", "BridgeTechnology", "simple_bridge", "BridgeCreator", "<unknown>", "BridgeName", "<unknown>", "BridgeNumChannels", count }, Snapshot(chan, ""));
        }

        /// <summary>The channel's headers as Asterisk sends them, each name after the prefix ("" or "Dest").</summary>
        private static string[] Snapshot(Chan c, string prefix)
        {
            string[] states = { "Down", "Rsrvd", "OffHook", "Dialing", "Ring", "Ringing", "Up", "Busy" };
            string[] fields =
            {
                "Channel", c.Name, "ChannelState", Array.IndexOf(states, c.State).ToString(), "ChannelStateDesc", c.State,
                "CallerIDNum", c.CidNum, "CallerIDName", c.CidName, "ConnectedLineNum", c.ConNum, "ConnectedLineName", c.ConName,
                "Language", "en", "AccountCode", string.Empty, "Context", c.Context, "Exten", c.Exten, "Priority", "1", "Uniqueid", c.Uid, "Linkedid", c.Linked,
            };
            return fields.Select((f, i) => i % 2 == 0 ? prefix + f : f).ToArray();
        }

        /// <summary>Sends an event, its headers made of the given name/value lists, to every logged-in session.</summary>
        private void Emit(string name, params string[][] parts)
        {
            string[] headers = new[] { "Event", name, "Privilege", "call,all" }.Concat(parts.SelectMany(p => p)).ToArray();
            List<Session> loggedIn;
            lock (sessions)
            {
                // Events go to each logged-in session whatever the session asked for. Asterisk
                // filters them by the manager user's read privileges and by the Events header sent
                // with the login, which this exchange ignores.
                loggedIn = sessions.Where(s => s.LoggedIn).ToList();
            }

            loggedIn.ForEach(s => s.Send(headers));
        }

        private void Pause(int steps)
        {
            Thread.Sleep(steps * delay);
        }

        private static string StatusText(int status)
        {
            switch (status)
            {
                case 0: return "Idle";
                case 1: return "InUse";
                case 2: return "Busy";
                case 4: return "Unavailable";
                case 8: return "Ringing";
                case 9: return "InUse&Ringing";
                case 16: return "Hold";
                case 17: return "InUse&Hold";
                default: return "Unknown";
            }
        }

        private static string Header(Dictionary<string, string> packet, string name)
        {
            string value;
            return packet.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>One channel of a call as its events show it.</summary>
        private sealed class Chan
        {
            public string Name, Uid, Linked, State, CidNum, CidName, ConNum, ConName, Context, Exten;
        }

        /// <summary>One manager client's link.</summary>
        private sealed class Session
        {
            private readonly TcpClient tcp;

            public Session(TcpClient tcp)
            {
                this.tcp = tcp;
                Peer = tcp.Client.RemoteEndPoint.ToString();
            }

            public string Peer { get; }

            public bool LoggedIn { get; set; }

            /// <summary>Sends one packet of name/value pairs; a null value leaves its header out.</summary>
            public void Send(params string[] headers)
            {
                var packet = new StringBuilder();
                for (int i = 0; i + 1 < headers.Length; i += 2)
                {
                    if (headers[i + 1] != null)
                    {
                        packet.Append(headers[i]).Append(": ").Append(headers[i + 1]).Append("\r\n");
                    }
                }

                Write(packet.Append("\r\n").ToString());
            }

            public void Write(string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                try
                {
                    lock (tcp)
                    {
                        tcp.GetStream().Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                }
            }

            public void Close()
            {
                tcp.Close();
            }
        }
    }
}
