// Stand-in for the 7 Days to Die dedicated server: reads its serverconfig.xml, prints log lines, lets two players join and serves its telnet console on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SevenDaysServer
{
    public static class Program
    {
        static readonly Stopwatch Uptime = Stopwatch.StartNew();
        static readonly ConcurrentDictionary<string, string> Players = new ConcurrentDictionary<string, string>();

        static void Log(string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-ddTHH:mm:ss} {Uptime.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)} INF {message}");
        }

        static string Ids(string entityId, string name) => $"EntityID={entityId}, PltfmId='Steam_76561198000000{entityId}', CrossId='EOS_{entityId}', OwnerID='Steam_76561198000000{entityId}', PlayerName='{name}'";

        public static async Task Main(string[] args)
        {
            var configFile = args.Where(a => a.StartsWith("-configfile=")).Select(a => a.Substring("-configfile=".Length)).FirstOrDefault() ?? "serverconfig.xml";
            var config = XDocument.Load(configFile).Root.Elements("property").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
            Console.WriteLine("Fallback handler could not load library");
            Log($"Loaded {configFile}: {config["ServerName"]}, {config["GameWorld"]}, up to {config["ServerMaxPlayerCount"]} players");

            var telnet = new TcpListener(IPAddress.Loopback, int.Parse(config["TelnetPort"]));
            telnet.Start();
            Log($"Started Telnet on {config["TelnetPort"]}");
            _ = Task.Run(async () => {
                while (true)
                {
                    var client = await telnet.AcceptTcpClientAsync();
                    _ = Serve(client, config["TelnetPassword"]);
                }
            });

            await Task.Delay(2000);
            foreach (var (entityId, name) in new[] { ("171", "Bob"), ("172", "Ann") })
            {
                Players[entityId] = name;
                Log($"PlayerSpawnedInWorld (reason: JoinMultiplayer, position: 1, 2, 3): {Ids(entityId, name)}");
            }
            await Task.Delay(-1);
        }

        // The console: a password prompt, then one command a line: lp, kick <entity id>, ban <entity id>, shutdown.
        static async Task Serve(TcpClient client, string password)
        {
            try
            {
                using var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                string line;
                do
                {
                    await writer.WriteLineAsync("Please enter password:");
                    if ((line = await reader.ReadLineAsync()) == null)
                    {
                        return;
                    }
                } while (line != password);
                await writer.WriteLineAsync("Logon successful.");

                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var words = line.Split(' ', 2);
                    switch (words[0])
                    {
                        case "lp":
                            await writer.WriteLineAsync(string.Join("\r\n", Players.Select(p => $"{Ids(p.Key, p.Value)}")) + $"\r\nTotal of {Players.Count} in the game");
                            break;
                        case "kick":
                        // Only an entity id is looked up here, unlike the game's console, whose
                        // kick also accepts a player name.
                        case "ban":
                            var id = words.Length > 1 ? words[1] : "";
                            if (Players.TryRemove(id, out var name))
                            {
                                await writer.WriteLineAsync($"{(words[0] == "ban" ? "Banning" : "Kicking")} player {name}");
                                Log($"Player disconnected: {Ids(id, name)}");
                            }
                            else
                            {
                                await writer.WriteLineAsync($"Playername or entity id not found: '{id}'");
                            }
                            break;
                        case "shutdown":
                            await writer.WriteLineAsync("Shutting server down...");
                            Log("Disconnect");
                            Environment.Exit(0);
                            break;
                        default:
                            await writer.WriteLineAsync($"*** ERROR: unknown command '{words[0]}'");
                            break;
                    }
                }
            }
            catch (IOException) { }
        }
    }
}
