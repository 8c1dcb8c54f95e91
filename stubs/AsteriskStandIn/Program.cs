/*
 * The stand-in for the Asterisk exchange, for runs and tests on this machine (no Asterisk package
 * here). It serves the Asterisk Manager Interface on 127.0.0.1 only:
 *
 *   mono AsteriskStandIn.exe --user NAME --secret SECRET [--port 5038] [--control-port N] [--delay MS]
 *
 * It checks the user and secret it is given, answers Login, Ping, Logoff and Originate, and plays
 * each originated call as the exchange's events. Control commands, one a line, come from the
 * control port (loopback, each answered "OK" or "ERROR ...") and from stdin until it ends (start it
 * with "< /dev/null" when it runs in the background of a terminal):
 *
 *   outcome answered|busy|noanswer                      how the next dialled numbers answer
 *   incoming EXT NUMBER [NAME] answered|missed          an outside call rings extension EXT
 *   status EXT N                                        an ExtensionStatus event (0 idle, 8 ringing ...)
 *   drop                                                closes every client's link
 *
 * Every action received and every control command is logged to stdout, one line each.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AsteriskStandIn
{
    /// <summary>
    /// Reads the command line and starts the listeners.
    /// </summary>
    internal static class Program
    {
        private static readonly object logLock = new object();

        private static int Main(string[] args)
        {
            int port = 5038, controlPort = 0, delay = 300;
            string user = null, secret = null;
            try
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    string value = args[i + 1];
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(value); break;
                        case "--control-port": controlPort = int.Parse(value); break;
                        case "--delay": delay = int.Parse(value); break;
                        case "--user": user = value; break;
                        case "--secret": secret = value; break;
                        default: throw new ArgumentException(args[i]);
                    }
                }

                if (user == null || secret == null)
                {
                    throw new ArgumentException("--user and --secret are required");
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("usage: AsteriskStandIn --user NAME --secret SECRET [--port 5038] [--control-port N] [--delay MS] (" + ex.Message + ")");
                return 2;
            }

            var exchange = new Exchange(user, secret, delay);
            var ami = new TcpListener(IPAddress.Loopback, port);
            ami.Start();
            if (controlPort > 0)
            {
                var control = new TcpListener(IPAddress.Loopback, controlPort);
                control.Start();
                Background(() => AcceptControl(control, exchange));
            }

            Background(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    Log("stdin: " + line + " -> " + exchange.Control(line));
                }
            });

            Log("listening on 127.0.0.1:" + port + (controlPort > 0 ? ", control on 127.0.0.1:" + controlPort : string.Empty));
            while (true)
            {
                TcpClient client = ami.AcceptTcpClient();
                Background(() => exchange.Serve(client));
            }
        }

        /// <summary>Writes one line to stdout with the time, and flushes it.</summary>
        internal static void Log(string line)
        {
            lock (logLock)
            {
                Console.Out.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
                Console.Out.Flush();
            }
        }

        /// <summary>Runs work on a background thread.</summary>
        internal static void Background(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private static void AcceptControl(TcpListener listener, Exchange exchange)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Background(() =>
                {
                    try
                    {
                        using (client)
                        using (var reader = new StreamReader(client.GetStream()))
                        using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                string reply = exchange.Control(line);
                                Log("control: " + line + " -> " + reply);
                                writer.WriteLine(reply);
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                });
            }
        }
    }
}
