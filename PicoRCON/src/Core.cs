/*
 * Runs a console RCON client that either sends one command from the command line and exits, or
 * reads lines interactively until input ends or the user quits. Run first handles the "version"
 * and "send" arguments, both of which end the process, then selects the Source protocol so that
 * Client is set before any line is read. ProcessMessage sends each line to the server while
 * connected, unless it starts with '/', and otherwise treats it as a local command. ChangeProtocol
 * replaces Client and moves the data handler onto the new client, and that handler prints every
 * reply, with a hex dump when debug is on. The Client, debug, getresponses, username and running
 * fields are shared state that the commands toggle and ConnectClient and SendToRCON read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;
using RCONPlugin;

namespace PicoRCON
{
    class Core
    {
        /// <summary>
        /// Flags are handled before the banner, so "version" and "send" exit without showing the
        /// prompt. ChangeProtocol("source") must run before the loop, because ProcessMessage reads
        /// Client.Connected without a null check.
        /// </summary>
        public async Task Run()
        {
            await HandleCommandLineFlags();

            PrintBanner();
            WriteLine("Type 'help' for command list.");

            ChangeProtocol("source");

            while (running)
            {
                PrintNewInput();

                string messageReceived = Console.ReadLine();
                // ReadLine returns null when redirected input ends, and that ends the session just
                // as "quit" does.
                if (messageReceived == null) break; // end of input
                await ProcessMessage(messageReceived);
            }
        }

        private async Task HandleCommandLineFlags()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Index 0 of GetCommandLineArgs is the executable path, so the scan starts there
            // harmlessly. The first "version" or "send" found ends the process.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "version":
                        PrintBanner();
                        Environment.Exit(0);
                        return;

                    case "send":
                        // send [PROTOCOL] [HOST] [PASSWORD] [COMMAND]
                        if (args.Length < i + 5)
                        {
                            WriteLine("Insufficient arguments for 'send'");
                            WriteLine("picorcon send [PROTOCOL] [HOST] [PASSWORD]");
                            Environment.Exit(1);
                        }

                        // Every word after the password is joined back with spaces to form the
                        // command, and SendAndExit's result becomes the process exit code.
                        Environment.Exit(await SendAndExit(args[i + 1], args[i + 2], args[i + 3], string.Join(" ", args.Skip(i + 4))));
                        break;
                }
            }
        }

        /// <summary>
        /// Returns 0 only if the client is still connected after sending. An unknown protocol here
        /// leaves Client null, because no client exists yet when flags are handled, so it returns
        /// 1.
        /// </summary>
        private async Task<int> SendAndExit(string protocol, string host, string password, string command)
        {
            ChangeProtocol(protocol);
            if (Client == null) return 1;
            await ConnectClient(host, password);
            SendToRCON(command);

            return Client.Connected ? 0 : 1;
        }

        /// <summary>
        /// ChangeProtocol attaches this as the event handler, and SendToRCON also calls it directly
        /// for replies it waited for.
        /// </summary>
        private void Client_DataReceived(object sender, IRconPacket e)
        {
            if (debug)
            {
                WriteLine(Dump(e.GetBytes()));
            }

            WriteLine(e.Body);
        }

        private void PrintNewInput()
        {
            Console.WriteLine();
            Console.Write("> ");
        }

        private void PrintBanner()
        {
            WriteLine($"PicoRCON v{Assembly.GetExecutingAssembly().GetName().Version} (C)2014-{DateTime.UtcNow.Year} CaldaNix Limited");
        }

        private void WriteLine(string message = "")
        {
            Console.WriteLine(message);
        }

        private void PrintHelp()
        { 
            WriteLine("PicoRCON Help:");
            WriteLine("");
            WriteLine("help");
            WriteLine("protocol [source|telnet|battleye|webrcon|quake|amp|ampsecure]");
            WriteLine("connect [host:port] [password]");
            WriteLine("username [username]");
            WriteLine("disconnect");
            WriteLine("debug");
            WriteLine("quit");
            WriteLine("waitresponse");
            WriteLine("");
            WriteLine("When connected, enter RCON commands as normal.");
        }

        /// <summary>
        /// Replaced by ChangeProtocol. debug turns on hex dumps of received packets, and
        /// getresponses turns on the Source-only wait-for-reply mode.
        /// </summary>
        private IRconClient Client;
        private bool debug;
        private bool getresponses;

        private async Task ConnectClient(string host, string password)
        {
            // The host must split into exactly two parts on ':', so any address that itself
            // contains colons is rejected here.
            string[] split = host.Split(':');
            if (split.Length != 2)
            {
                WriteLine("Invalid syntax for connect. See 'help'.");
                return;
            }

            // TryParse rejects text that is not a number, and the range check keeps only ports 1
            // to 65535.
            if (!int.TryParse(split[1], out int port) || port < 1 || port > 65535)
            {
                WriteLine($"'{split[1]}' is not a valid port number.");
                return;
            }

            try
            {
                WriteLine($"Connecting to {split[0]}:{port}...");

                CancellationTokenSource currentStartupCancel = new CancellationTokenSource();
                // IPAddress.Parse accepts only a literal IP address. A hostname makes it throw,
                // and the catch below reports the failure.
                await Client.Connect(IPAddress.Parse(split[0]), port, password, currentStartupCancel.Token, username);

                int connectionChecks = 0;
                // Polls every 5 seconds until the client reports that startup is done. 1440 checks
                // at 5000 ms each is 7200 s, or two hours.
                while (!Client.StartupCheck && connectionChecks < 1440) //2 hours worth of checks
                {
                    await Task.Delay(5000);
                    if (currentStartupCancel.IsCancellationRequested)
                    {
                        WriteLine("Cancelled RCON setup due to cancellation.");
                        return;
                    }
                    connectionChecks++;
                }

                // The counter reaches 1440 only when the loop gave up before StartupCheck became
                // true.
                if (connectionChecks >= 1440)
                {
                    WriteLine("Unable to connect to the specified host.");
                    return;
                }

                // Startup finished but the client is not connected, so the server is taken to have
                // rejected the login, and the client is disconnected.
                if (Client.Connected) return;
                WriteLine("Login to " + host + " Failed (bad password)");
                Client.Disconnect();
            }
            catch (Exception ex)
            {
                WriteLine("Failed to connect.");
                WriteLine(ex.Message);
            }
        }

        private void SendToRCON(string message)
        {
            if (Client.Connected)
            {
                // With waitresponse on and a Source client, the reply is fetched and printed
                // through the same handler as event data. Other protocols send without waiting,
                // and their replies arrive through RConDataReceived.
                if (getresponses && Client is SourceRconClient) // only source waits for its answer
                {
                    var source = Client as SourceRconClient;
                    if (source != null)
                    {
                        var response = source.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.ServerResponse, message), false).UnwrapTask();
                        Client_DataReceived(this, response);
                    }
                }
                else
                {
                    Client.SendMessage(message);
                }
            }
            else
            {
                WriteLine("You must connect before sending RCON commands.");
            }
        }

        private async Task ProcessMessage(string message)
        {
            // Empty lines are ignored, so pressing Enter only reprints the prompt.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // Splits on single spaces, so tokens[0] is the command word and doubled spaces produce
            // empty tokens.
            var tokens = message.Split(' ');
            var command = tokens[0];

            // While connected, a leading '/' turns a line into a local command, for example
            // "/disconnect" becomes "disconnect". An unknown one such as "/foo" reaches the
            // default case and is sent whole, including the '/'.
            if (Client.Connected)
            {
                if (command.StartsWith("/"))
                {
                    command = command.Substring(1);
                }
                else
                {
                    SendToRCON(message);
                    return;
                }
            }

            // ToLower makes local command names case-insensitive.
            switch (command.ToLower())
            {
                case "help":
                    PrintHelp();
                    break;
                case "connect":
                    // Only the first word after the host is used as the password, and extra tokens
                    // are ignored.
                    if (tokens.Length < 3)
                    {
                        WriteLine("Insufficient arguments for connect. See 'help'.");
                        break;
                    }

                    await ConnectClient(tokens[1], tokens[2]);
                    break;
                case "disconnect":
                    if (Client.Connected)
                    {
                        Client.Disconnect();
                        WriteLine("Disconnnected.");
                    }
                    else
                    {
                        WriteLine("Not Connected.");
                    }

                    break;
                case "protocol":
                    // Switching is refused while connected, so a live client is not replaced out
                    // from under its connection.
                    if (Client != null && Client.Connected)
                    {
                        WriteLine("Cannot switch protocol while connected.");
                        break;
                    }

                    if (tokens.Length != 2)
                    {
                        WriteLine("Insufficient arguments for protocol. See 'help'.");
                        break;
                    }

                    ChangeProtocol(tokens[1]);
                    break;
                case "debug":
                    debug = !debug;
                    Console.WriteLine("Debugging is now " + (debug ? "enabled" : "disabled") + ".");
                    break;
                case "waitresponse":
                    getresponses = !getresponses;
                    Console.WriteLine("Waiting for responses is now " + (getresponses ? "enabled" : "disabled") + ".");
                    break;
                case "username":
                    if (tokens.Length < 2)
                    {
                        WriteLine("Insufficient arguments for username. See 'help'.");
                        break;
                    }

                    // Stored here and passed to Client.Connect on the next connect.
                    username = tokens[1];
                    break;
                case "exit":
                case "quit":
                    // "exit" and "quit" both disconnect and clear running, so Run's loop stops
                    // once this call returns.
                    Client.Disconnect();
                    WriteLine("Quitting...");
                    running = false;
                    break;
                default:
                    // When not connected, an unknown word reaches SendToRCON, which prints the
                    // must-connect message.
                    SendToRCON(message);
                    break;
            }
        }

        private void ChangeProtocol(string protocol)
        {
            if (Client != null)
            {
                // The handler is detached first so that a replaced client no longer prints through
                // this class.
                Client.RConDataReceived -= Client_DataReceived;
            }

            switch (protocol.ToLower())
            {
                case "source":
                    Client = new SourceRconClient(null);
                    break;
                case "telnet":
                    Client = new TelnetClient(null);
                    break;
                case "battleye":
                    Client = new BattlEyeClient(null);
                    break;
                case "webrcon":
                    Client = new WebRconClient(null);
                    break;
                case "quake":
                    Client = new QuakeRconClient(null);
                    break;
                case "amp":
                    Client = new AMPRconClient { SecureMode = false };
                    break;
                case "ampsecure":
                    Client = new AMPRconClient { SecureMode = true };
                    break;

                default:
                    WriteLine("Unrecognised protocol '" + protocol + "' - Valid options are source, telnet, battleye, webrcon, quake, amp and ampsecure.");
                    // An unknown name keeps the previous client, so its handler is reattached.
                    if (Client != null) Client.RConDataReceived += Client_DataReceived;
                    return;
            }

            WriteLine("Using '" + protocol.ToLower() + "' protocol.");
            Client.RConDataReceived += Client_DataReceived;
        }

        /// <summary>
        /// Builds a hex dump with 16 bytes per row: a 7-digit hex offset, hex grouped two bytes per
        /// group, then printable ASCII. For example, bytes 48 69 21 give "0000000: 4869 21" padded
        /// to 39 columns, then two spaces and "Hi!".
        /// </summary>
        public static string Dump(byte[] toDump)
        {
            using (var m = new MemoryStream(toDump))
            {
                var builder = new StringBuilder();

                byte[] data = new byte[16];

                int read = 0;
                int i = 0;
                do
                {
                    read = m.Read(data, 0, 16);

                    StringBuilder hex = new StringBuilder();
                    StringBuilder chars = new StringBuilder();

                    // A space follows every second byte, so a full row is 32 hex digits plus 8
                    // spaces, 40 characters in all.
                    bool addSpace = false;
                    for (int j = 0; j < read; j++)
                    {
                        var chr = (char)data[j];
                        hex.Append(data[j].ToString("x2"));

                        if (addSpace)
                        {
                            hex.Append(" ");
                        }

                        // Bytes outside printable ASCII (32 to 126) show as '.' in the character
                        // column.
                        if (chr < 32 || chr > 126)
                        {
                            chr = '.';
                        }

                        chars.Append(chr);

                        addSpace = !addSpace;
                    }

                    builder.Append(i.ToString("x7"));
                    builder.Append(": ");

                    if (hex.Length < 38)
                    {
                        hex.Append(new string(' ', 39 - hex.Length));
                    }

                    builder.Append(hex);
                    builder.Append("  ");
                    builder.Append(chars);
                    builder.AppendLine();

                    i += read;
                } while (read == 16);

                return builder.ToString();
            }
        }

        /// <summary>
        /// Read by Run's loop. username starts empty and is passed to every Connect until the
        /// "username" command sets it.
        /// </summary>
        private bool running = true;
        private string username = "";
    }
}
