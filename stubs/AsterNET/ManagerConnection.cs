/*
 * Stand-in for the AsterNET library, written for this project (no registry here serves it): a small
 * Asterisk Manager Interface client over TCP. It speaks the AMI wire protocol ("Key: Value" lines,
 * a blank line ends a packet), pairs each response with its action by ActionID, pings the exchange
 * while KeepAlive is on and raises the exchange's events. Events go out in arrival order on a pool
 * thread, so a slow or throwing handler holds up neither the reader nor a waiting action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AsterNET.Manager.Action;
using AsterNET.Manager.Event;
using AsterNET.Manager.Response;

namespace AsterNET.Manager
{
    /// <summary>
    /// A connection to the manager interface of one exchange.
    /// </summary>
    public class ManagerConnection
    {
        private const int ConnectTimeoutMs = 3000;
        private const int LoginTimeoutMs = 5000;
        private const int ResponseTimeoutMs = 10000;
        private const int PingIntervalMs = 10000;
        private const int PingTimeoutMs = 5000;

        private readonly string host;
        private readonly int port;
        private readonly string user;
        private readonly string secret;
        private readonly object sync = new object();
        private readonly Dictionary<string, TaskCompletionSource<ManagerResponse>> pending = new Dictionary<string, TaskCompletionSource<ManagerResponse>>();
        private readonly Queue<System.Action> eventQueue = new Queue<System.Action>();
        private bool draining;
        private TcpClient client;
        private bool loggedIn;
        private Timer pingTimer;
        private int lastActionId;

        /// <summary>
        /// Keeps the address and the AMI user and secret; nothing connects until Login.
        /// </summary>
        public ManagerConnection(string host, int port, string user, string secret)
        {
            this.host = host;
            this.port = port;
            this.user = user;
            this.secret = secret;
        }

        /// <summary>Pings the exchange every 10 seconds after Login; a ping that fails drops the link.</summary>
        public bool KeepAlive { get; set; }

        public event CdrEventHandler Cdr;
        public event ExtensionStatusEventHandler ExtensionStatus;
        public event NewChannelEventHandler NewChannel;
        public event OriginateResponseEventHandler OriginateResponse;
        public event HangupEventHandler Hangup;
        public event NewStateEventHandler NewState;
        public event LinkEventHandler Link;
        public event DialBeginEventHandler DialBegin;
        public event DialEndEventHandler DialEnd;
        public event BridgeEnterEventHandler BridgeEnter;
        public event BridgeLeaveEventHandler BridgeLeave;

        /// <summary>Raised after a login (IsConnected true) and when the link is lost (false).</summary>
        public event ConnectionStateEventHandler ConnectionState;

        /// <summary>
        /// Connects, reads the AMI banner and logs in, then raises ConnectionState. Does nothing when
        /// already logged in. Throws when the exchange can't be reached in a few seconds, is not an
        /// AMI server, or refuses the user and secret (AuthenticationException).
        /// </summary>
        public void Login()
        {
            if (IsConnected())
            {
                return;
            }

            lock (sync)
            {
                Detach(client);
            }

            TcpClient tcp = new TcpClient();
            StreamReader reader;
            try
            {
                if (!tcp.ConnectAsync(host, port).Wait(ConnectTimeoutMs))
                {
                    throw new TimeoutException("No connection to " + host + ":" + port + " within " + ConnectTimeoutMs + " ms.");
                }

                tcp.ReceiveTimeout = ConnectTimeoutMs;
                reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                string banner = reader.ReadLine();
                if (banner == null || !banner.StartsWith("Asterisk Call Manager", StringComparison.Ordinal))
                {
                    throw new IOException("No Asterisk Manager Interface at " + host + ":" + port + ".");
                }

                tcp.ReceiveTimeout = 0;
            }
            catch (AggregateException ex)
            {
                tcp.Close();
                throw ex.InnerException;
            }
            catch
            {
                tcp.Close();
                throw;
            }

            lock (sync)
            {
                client = tcp;
            }

            new Thread(() => ReadLoop(tcp, reader)) { IsBackground = true, Name = "AMI reader" }.Start();
            ManagerResponse response;
            try
            {
                response = Send(tcp, "Login", new[] { Pair("Username", user), Pair("Secret", secret) }, LoginTimeoutMs);
            }
            catch
            {
                lock (sync)
                {
                    Detach(tcp);
                }
                throw;
            }

            lock (sync)
            {
                if (!response.IsSuccess() || client != tcp)
                {
                    Detach(tcp);
                    throw new AuthenticationException("Login to " + host + ":" + port + " failed: " + (response.Message ?? response.Response));
                }

                loggedIn = true;
                if (KeepAlive)
                {
                    pingTimer = new Timer(Ping, tcp, PingIntervalMs, PingIntervalMs);
                }
            }

            Raise(ConnectionState, new ConnectionStateEvent(true));
        }

        /// <summary>
        /// Sends Logoff (waiting briefly for its answer) and closes the link. Raises no event.
        /// </summary>
        public void Logoff()
        {
            TcpClient tcp;
            lock (sync)
            {
                tcp = client;
                loggedIn = false;
            }

            if (tcp == null)
            {
                return;
            }

            try
            {
                Send(tcp, "Logoff", new KeyValuePair<string, string>[0], 2000);
            }
            catch (Exception)
            {
            }

            lock (sync)
            {
                Detach(tcp);
            }
        }

        /// <summary>True while logged in over a link that has not been lost.</summary>
        public bool IsConnected()
        {
            lock (sync)
            {
                return loggedIn && client != null;
            }
        }

        /// <summary>Sends an action and waits up to 10 seconds for its response.</summary>
        public ManagerResponse SendAction(ManagerAction action)
        {
            return SendAction(action, ResponseTimeoutMs);
        }

        /// <summary>
        /// Sends an action with a fresh ActionID and waits for the response with that ActionID.
        /// Throws InvalidOperationException when not logged in, TimeoutException when no response
        /// comes in time and IOException when the link is lost meanwhile.
        /// </summary>
        public ManagerResponse SendAction(ManagerAction action, int timeoutMs)
        {
            TcpClient tcp;
            lock (sync)
            {
                tcp = loggedIn ? client : null;
            }

            return Send(tcp, action.Action, action.Headers(), timeoutMs, id => action.ActionId = id);
        }

        private ManagerResponse Send(TcpClient tcp, string action, IEnumerable<KeyValuePair<string, string>> headers, int timeoutMs, System.Action<string> onActionId = null)
        {
            if (tcp == null)
            {
                throw new InvalidOperationException("Not logged in to the exchange.");
            }

            var answer = new TaskCompletionSource<ManagerResponse>();
            string actionId;
            lock (sync)
            {
                actionId = (++lastActionId).ToString();
                pending[actionId] = answer;
            }

            onActionId?.Invoke(actionId);
            var packet = new StringBuilder("Action: " + action + "\r\nActionID: " + actionId + "\r\n");
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (header.Value != null)
                {
                    packet.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
                }
            }

            byte[] bytes = Encoding.UTF8.GetBytes(packet.Append("\r\n").ToString());
            try
            {
                lock (tcp)
                {
                    tcp.GetStream().Write(bytes, 0, bytes.Length);
                }

                if (!answer.Task.Wait(timeoutMs))
                {
                    throw new TimeoutException("No response to " + action + " within " + timeoutMs + " ms.");
                }

                return answer.Task.Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
            finally
            {
                lock (sync)
                {
                    pending.Remove(actionId);
                }
            }
        }

        private void ReadLoop(TcpClient tcp, StreamReader reader)
        {
            var packet = new Dictionary<string, string>();
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        packet[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
                    }
                    else if (line.Length == 0 && packet.Count > 0)
                    {
                        Dispatch(packet);
                        packet = new Dictionary<string, string>();
                    }
                }
            }
            catch (Exception)
            {
                // The link broke or was closed; handled below.
            }

            Lost(tcp);
        }

        private void Dispatch(Dictionary<string, string> packet)
        {
            string name;
            if (!packet.TryGetValue("event", out name))
            {
                string actionId;
                TaskCompletionSource<ManagerResponse> answer = null;
                lock (sync)
                {
                    if (packet.TryGetValue("actionid", out actionId))
                    {
                        pending.TryGetValue(actionId, out answer);
                    }
                }

                answer?.TrySetResult(new ManagerResponse(packet));
                return;
            }

            switch (name.ToLowerInvariant())
            {
                case "cdr": Post(Cdr, Fill(new CdrEvent(), packet)); break;
                case "extensionstatus": Post(ExtensionStatus, Fill(new ExtensionStatusEvent(), packet)); break;
                case "newchannel": Post(NewChannel, Fill(new NewChannelEvent(), packet)); break;
                case "originateresponse": Post(OriginateResponse, Fill(new OriginateResponseEvent(), packet)); break;
                case "hangup": Post(Hangup, Fill(new HangupEvent(), packet)); break;
                case "newstate": Post(NewState, Fill(new NewStateEvent(), packet)); break;
                case "link": Post(Link, Fill(new LinkEvent(), packet)); break;
                case "dialbegin": Post(DialBegin, Fill(new DialBeginEvent(), packet)); break;
                case "dialend": Post(DialEnd, Fill(new DialEndEvent(), packet)); break;
                case "bridgeenter": Post(BridgeEnter, Fill(new BridgeEnterEvent(), packet)); break;
                case "bridgeleave": Post(BridgeLeave, Fill(new BridgeLeaveEvent(), packet)); break;
            }
        }

        private static ManagerEvent Fill(ManagerEvent e, Dictionary<string, string> packet)
        {
            foreach (KeyValuePair<string, string> header in packet)
            {
                e.Attributes[header.Key] = header.Value;
            }

            return e;
        }

        private void Ping(object state)
        {
            var tcp = (TcpClient)state;
            try
            {
                Send(tcp, "Ping", new KeyValuePair<string, string>[0], PingTimeoutMs);
            }
            catch (Exception)
            {
                Lost(tcp);
            }
        }

        /// <summary>Closes a link that broke; raises ConnectionState when it was the logged-in one.</summary>
        private void Lost(TcpClient tcp)
        {
            bool wasLoggedIn;
            lock (sync)
            {
                wasLoggedIn = client == tcp && loggedIn;
                Detach(tcp);
            }

            if (wasLoggedIn)
            {
                Post(ConnectionState, new ConnectionStateEvent(false));
            }
        }

        /// <summary>Closes the link when it is the current one and fails the actions waiting on it. Call under sync.</summary>
        private void Detach(TcpClient tcp)
        {
            if (tcp == null || client != tcp)
            {
                return;
            }

            client = null;
            loggedIn = false;
            pingTimer?.Dispose();
            pingTimer = null;
            foreach (TaskCompletionSource<ManagerResponse> answer in pending.Values)
            {
                answer.TrySetException(new IOException("The link to the exchange was lost."));
            }

            tcp.Close();
        }

        /// <summary>Queues an event; one pool thread at a time raises the queued events in order.</summary>
        private void Post(Delegate handlers, ManagerEvent e)
        {
            if (handlers == null)
            {
                return;
            }

            lock (eventQueue)
            {
                eventQueue.Enqueue(() => Raise(handlers, e));
                if (draining)
                {
                    return;
                }

                draining = true;
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                while (true)
                {
                    System.Action next;
                    lock (eventQueue)
                    {
                        if (eventQueue.Count == 0)
                        {
                            draining = false;
                            return;
                        }

                        next = eventQueue.Dequeue();
                    }

                    next();
                }
            });
        }

        /// <summary>Calls each handler in turn; one that throws does not stop the others.</summary>
        private void Raise(Delegate handlers, ManagerEvent e)
        {
            if (handlers == null)
            {
                return;
            }

            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(this, e);
                }
                catch (Exception)
                {
                }
            }
        }

        private static KeyValuePair<string, string> Pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }
    }
}
