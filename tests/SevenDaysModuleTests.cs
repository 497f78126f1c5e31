/*
 * Runs SevenDaysModule end to end through install, config writing, start, telnet control, player
 * tracking and restarts, using shell scripts for steamcmd and the game server and a telnet console
 * server in this process. The constructor writes the steamcmd script into a shared bin directory
 * placed first on PATH, writes the server script into a fresh root used as SteamCMDPath, starts
 * the telnet listener and its Serve loop, and sets the module to that listener's port before Init
 * and PostInit. The scripts and the telnet server report back through files and queues:
 * steamcmd.txt and starts.txt record arguments, a stop file ends the running server, and Commands
 * and Passwords record the telnet traffic.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using GSMyAdmin;
using ModuleShared;
using SevenDaysModule;
using Xunit;

using static Tests.TestHelpers;

namespace Tests
{
    // Runs after the parallel test classes: it puts its own stand-in steamcmd first on PATH.
    [CollectionDefinition("SevenDaysModule", DisableParallelization = true)]
    public class SevenDaysModuleCollection { }

    // SevenDaysModule as the host joins it (ModuleMain with the host services, a Steamcmdhelper feature, Init, PostInit),
    // with a stand-in steamcmd on PATH, a stand-in server script and a telnet console peer on 127.0.0.1.
    [Collection("SevenDaysModule")]
    public class SevenDaysModuleTests : IDisposable
    {
        // Notes its arguments in its working directory (SteamCMDPath) and installs server.sh from there.
        const string Steamcmd = "#!/bin/sh\n# stand-in for Valve's steamcmd: +force_install_dir DIR +login anonymous +app_update ID [-beta BRANCH] validate +quit\n" +
            "echo \"$@\" > steamcmd.txt\n" +
            "echo ' Update state (0x61) downloading, progress: 50.00 (1 / 2)'\n" +
            "cp server.sh \"$2/7DaysToDieServer.x86_64\"\n" +
            "echo \"Success! App '$6' fully installed.\"\n";

        // Notes its arguments, prints a line that is no log line, two joins, a respawn and a leave, then runs until a "stop" file appears.
        const string Server = "#!/bin/sh\n# stand-in for the 7 Days to Die server\necho \"$@\" >> starts.txt\n" +
            "L='2024-01-01T12:00:00 12.345 INF'\n" +
            "p() { echo \"$L PlayerSpawnedInWorld (reason: $1, position: 1, 2, 3): EntityID=$2, PltfmId='Steam_$2', CrossId='EOS_$2', OwnerID='Steam_$2', PlayerName='$3'\"; }\n" +
            "echo 'Fallback handler could not load library'\necho \"$L Loading serverconfig.xml\"\n" +
            "p JoinMultiplayer 171 Bob\np JoinMultiplayer 172 Ann\np Died 171 Bob\n" +
            "echo \"$L Player disconnected: EntityID=172, PltfmId='Steam_172', CrossId='EOS_172', OwnerID='Steam_172', PlayerName='Ann'\"\n" +
            "while [ ! -f stop ]; do sleep 0.1; done\nrm stop\n";

        /// <summary>
        /// Static, so all instances share one bin directory; each constructor rewrites the script
        /// inside it.
        /// </summary>
        static readonly string Bin = Directory.CreateTempSubdirectory("sevendays-bin-").FullName;
        readonly string Root = Directory.CreateTempSubdirectory("sevendays-").FullName;
        readonly string Dir;
        readonly TcpListener Telnet = new TcpListener(IPAddress.Loopback, 0);
        readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
        readonly ConcurrentQueue<string> Passwords = new ConcurrentQueue<string>();
        readonly ModuleMain Module;
        readonly SevenDaysApp App;
        readonly WebMethods Api;

        public SevenDaysModuleTests()
        {
            WriteScript(Path.Combine(Bin, "steamcmd"), Steamcmd);
            var path = Environment.GetEnvironmentVariable("PATH");
            // PATH is extended only on the first construction in the process, so repeated
            // instances do not keep prepending.
            if (!path.StartsWith(Bin))
            {
                Environment.SetEnvironmentVariable("PATH", Bin + ":" + path);
            }
            // The steamcmd script copies server.sh from its working directory into the install
            // directory as 7DaysToDieServer.x86_64; StartInstalled copies it directly.
            WriteScript(Path.Combine(Root, "server.sh"), Server);
            // 294420 is the id in the expected app_update arguments, and the install goes to
            // root/294420.
            Dir = Path.Combine(Root, "294420");
            Telnet.Start();
            // Not awaited; it runs until Dispose stops the listener.
            _ = Serve();

            var log = new ConsoleLogger();
            var tasks = new RunningTasksManager();
            var features = new FeatureManager();
            features.RegisterFeature(new steamcmdplugin.Steamcmdhelper(log, tasks));
            Module = new ModuleMain(log, new JsonConfigSerializer(), new PlatformInfo(), tasks, features);
            // Both set before Init and PostInit run; steamcmd.txt then appears in root because the
            // steamcmd script runs there.
            Module.settings.Server.SteamCMDPath = Root;
            Module.settings.Server.TelnetPort = ((IPEndPoint)Telnet.LocalEndpoint).Port;
            Module.Init(out var app, out var api);
            Module.PostInit();
            App = (SevenDaysApp)app;
            Api = (WebMethods)api;
        }

        public void Dispose()
        {
            // Kill ends any running server script; stopping the listener ends Serve's accept loop.
            App.Kill();
            Telnet.Stop();
        }

        [Fact]
        public async Task UpdateInstallsExperimentalBranchAndUMod()
        {
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing
            // writes the zip's central directory, so ToArray afterwards gives a complete archive.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using var entry = new StreamWriter(archive.CreateEntry("Mods/uMod/uMod.dll").Open());
                entry.Write("umod");
            }
            var http = new TcpListener(IPAddress.Loopback, 0);
            http.Start();
            _ = ServeHttp(http, zip.ToArray());
            var url = $"http://127.0.0.1:{((IPEndPoint)http.LocalEndpoint).Port}";
            Module.settings.Updates.UseExperimentalBeta = true;
            Module.settings.Updates.InstallUMod = true;
            // ServeHttp tells the two URLs apart only by "Compiler" in the request line.
            Module.settings.Updates.UModDownloadURL = url + "/games/7-days-to-die/download";
            Module.settings.Updates.UModCompilerURL = url + "/Compiler.x86_x64";

            var task = App.Update();
            // Update returns a running task at once, with the state already Updating before it is
            // awaited.
            Assert.Equal(ApplicationState.Updating, App.State);
            // Throws TimeoutException if the update takes more than 20 s.
            await task.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(20));
            http.Stop();
            Assert.Equal(TaskState.Completed, task.State);
            Assert.Equal(ApplicationState.Offline, App.State);
            // Traced through the script: $2 is Dir, so the server binary is copied there, $6 is
            // 294420, and -beta latest_experimental comes from UseExperimentalBeta.
            Assert.Equal($"+force_install_dir {Dir} +login anonymous +app_update 294420 -beta latest_experimental validate +quit\n", File.ReadAllText(Path.Combine(Root, "steamcmd.txt")));
            Assert.True(App.IsGameServerInstalled());
            // The uMod archive is unpacked into the install directory with its paths kept.
            Assert.Equal("umod", File.ReadAllText(Path.Combine(Dir, "Mods", "uMod", "uMod.dll")));
            Assert.Equal("compiler", File.ReadAllText(Path.Combine(Dir, "Compiler.x86_x64")));
            Assert.True(File.GetUnixFileMode(Path.Combine(Dir, "Compiler.x86_x64")).HasFlag(UnixFileMode.UserExecute));
            // The downloaded archive is removed after unpacking.
            Assert.False(File.Exists(Path.Combine(Dir, "UMod.zip")));
            // steamcmd's output lines become log entries with source SteamCMD.
            Assert.Contains(App.GetEntries(), e => e.Source == "SteamCMD" && e.Contents == "Success! App '294420' fully installed.");
        }

        [Fact]
        public async Task StartWhenNotInstalledUpdatesAndReportsNotInstalled()
        {
            // With no server binary in Dir, Start returns a failure and begins an update instead.
            var result = App.Start();
            Assert.False(result.Status);
            Assert.Equal("Application not installed", result.Reason);
            Assert.Equal(ApplicationState.Updating, App.State);
            await Until(() => App.State == ApplicationState.Offline && App.IsGameServerInstalled());
            // UseExperimentalBeta is not set in this test, and steamcmd gets no -beta argument.
            Assert.DoesNotContain("-beta", File.ReadAllText(Path.Combine(Root, "steamcmd.txt")));
        }

        [Fact]
        public async Task StartWritesConfigRunsHeadlessConnectsTelnetAndStopShutsDown()
        {
            var server = Module.settings.Server;
            // &, ', < and > test XML escaping: parsing the file back must return the name
            // unchanged.
            server.ServerName = "Bob & Ann's <server>";
            server.Region = SevenDaysConfig.ServerConfig.ServerRegion.Europe;
            server.GameDifficulty = SevenDaysConfig.ServerConfig.GameDifficultySetting.Hard;

            await StartInstalled();
            var configFile = Path.Combine(Dir, "serverconfig.xml");
            Assert.StartsWith("<?xml version=\"1.0\"?>", File.ReadAllText(configFile));
            var config = XDocument.Load(configFile).Root.Elements("property").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
            Assert.Equal("Bob & Ann's <server>", config["ServerName"]);
            Assert.Equal("Europe", config["Region"]);
            Assert.Equal("GameModeSurvival", config["GameMode"]);
            // Hard is written as 3.
            Assert.Equal("3", config["GameDifficulty"]);
            Assert.Equal("1", config["ServerVisibility"]);
            Assert.Equal("true", config["EACEnabled"]);
            Assert.Equal("8", config["ServerMaxPlayerCount"]);
            Assert.Equal(server.TelnetPort.ToString(), config["TelnetPort"]);
            // Without a custom password the module makes 32 lowercase hex characters, and the same
            // value is sent at telnet login; Single also proves there was exactly one login.
            Assert.Matches("^[0-9a-f]{32}$", config["TelnetPassword"]);
            Assert.Equal(config["TelnetPassword"], Assert.Single(Passwords));
            Assert.DoesNotContain("SteamCMDPath", config.Keys);
            Assert.DoesNotContain("CustomTelnetPassword", config.Keys);
            // One launch with these arguments; starts.txt lands in Dir, so the server runs there.
            Assert.Equal("-configfile=serverconfig.xml -quit -batchmode -nographics -dedicated\n", File.ReadAllText(Path.Combine(Dir, "starts.txt")));
            // The script prints this line with a time and level prefix, and the entry keeps only
            // the message.
            Assert.Contains(App.GetEntries(), e => e.Contents == "Loading serverconfig.xml");
            Assert.Contains(App.GetEntries(), e => e.Contents == "Logon successful.");
            // By default the line that is not a log line is left out of the entries.
            Assert.DoesNotContain(App.GetEntries(), e => e.Contents.StartsWith("Fallback"));

            // Stop: "shutdown" over telnet, the server exits and is not started again
            App.Stop();
            await Until(() => App.State == ApplicationState.Offline);
            // Stop sends only "shutdown"; the telnet server then writes the stop file and the
            // script exits.
            Assert.Equal(new[] { "shutdown" }, Commands);
            // The pause gives a wrongful restart time to appear in starts.txt.
            await Task.Delay(500);
            Assert.Single(File.ReadAllLines(Path.Combine(Dir, "starts.txt")));
        }

        [Fact]
        public async Task CustomTelnetPasswordAndGarbageShownWhenNotSuppressed()
        {
            Module.settings.Server.CustomTelnetPassword = "secret";
            Module.settings.Server.SuppressGarbage = false;
            await StartInstalled();
            Assert.Equal("secret", Assert.Single(Passwords));
            Assert.Contains("<property name=\"TelnetPassword\" value=\"secret\" />", File.ReadAllText(Path.Combine(Dir, "serverconfig.xml")));
            Assert.Contains(App.GetEntries(), e => e.Contents == "Fallback handler could not load library");
        }

        [Fact]
        public async Task PlayersAreListedAndKickBanAndCommandsGoOverTelnet()
        {
            var joins = new ConcurrentQueue<string>();
            var leaves = new ConcurrentQueue<string>();
            App.UserJoins += (s, e) => joins.Enqueue(e.User.Name);
            App.UserLeaves += (s, e) => leaves.Enqueue(e.User.Name);
            await StartInstalled();
            // Ann's leave is the script's last log line, so once it is seen every join line has
            // been handled.
            await Until(() => leaves.Contains("Ann"));
            var bob = Assert.Single(App.Users);
            // SessionID comes from EntityID and Id from PltfmId.
            Assert.Equal(("171", "Steam_171", "Bob"), (bob.SessionID, bob.Id, bob.Name));
            // Bob's respawn line (reason Died) raises no second join.
            Assert.Equal(new[] { "Bob", "Ann" }, joins);
            Assert.Equal(8, App.MaxUsers);

            Api.KickUserByID("Steam_171");
            Api.BanUserByID("Steam_171");
            // Steam_999 matches no listed user and sends nothing, so three commands are expected.
            Api.KickUserByID("Steam_999");
            App.WriteLine("say hello");
            await Until(() => Commands.Count == 3 && App.GetEntries().Any(e => e.Contents == "Executing command 'say hello'"));
            // Order() sorts, because the three commands may arrive in any order.
            Assert.Equal(new[] { "ban 171", "kick 171", "say hello" }, Commands.Order());
        }

        [Fact]
        public async Task RestartRestartOnFailureKillAndSleep()
        {
            await StartInstalled();
            // Restart shuts the server down over telnet and launches it again, seen as a second
            // line in starts.txt.
            App.Restart();
            await Until(() => Starts() == 2 && App.State == ApplicationState.Running);
            Assert.Contains("shutdown", Commands);

            // An unexpected exit starts it again, unless RestartOnFailure is off
            File.WriteAllText(Path.Combine(Dir, "stop"), "");
            await Until(() => Starts() == 3 && App.State == ApplicationState.Running);
            Module.settings.Server.RestartOnFailure = false;
            File.WriteAllText(Path.Combine(Dir, "stop"), "");
            await Until(() => App.State == ApplicationState.Offline);

            // Kill is no failure: not started again
            Module.settings.Server.RestartOnFailure = true;
            Assert.True(App.Start().Status);
            await Until(() => App.State == ApplicationState.Running);
            App.Kill();
            await Until(() => App.State == ApplicationState.Offline);
            Assert.Empty(App.Users);
            await Task.Delay(500);
            // Four launches: the first, the restart, the restart after the failure and the manual
            // Start.
            Assert.Equal(4, Starts());
            Assert.Throws<NotSupportedException>(() => App.Sleep());
        }

        /// <summary>
        /// The server script appends one line per launch.
        /// </summary>
        int Starts() => File.ReadAllLines(Path.Combine(Dir, "starts.txt")).Length;

        async Task StartInstalled()
        {
            Directory.CreateDirectory(Dir);
            // With the binary already in place, Start skips the install.
            File.Copy(Path.Combine(Root, "server.sh"), Path.Combine(Dir, "7DaysToDieServer.x86_64"));
            Assert.True(App.Start().Status);
            await Until(() => App.State == ApplicationState.Running);
        }

        // The server's telnet console: password prompt, then each command is noted and answered; "shutdown" makes the server exit.
        async Task Serve()
        {
            try
            {
                while (true)
                {
                    // Each connection gets its own task, so a console reconnect after a restart is
                    // accepted while an old session is still ending.
                    var client = await Telnet.AcceptTcpClientAsync();
                    _ = Task.Run(async () => {
                        try
                        {
                            using var stream = client.GetStream();
                            var reader = new StreamReader(stream);
                            var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                            await writer.WriteLineAsync("Please enter password:");
                            // The first line is recorded as the password and never checked.
                            Passwords.Enqueue(await reader.ReadLineAsync());
                            await writer.WriteLineAsync("Logon successful.");
                            string line;
                            while ((line = await reader.ReadLineAsync()) != null)
                            {
                                Commands.Enqueue(line);
                                await writer.WriteLineAsync($"Executing command '{line}'");
                                if (line == "shutdown")
                                {
                                    // The script deletes this file when it exits, so the next
                                    // launch runs until the file is written again.
                                    File.WriteAllText(Path.Combine(Dir, "stop"), "");
                                }
                            }
                        }
                        catch (IOException) { }
                    });
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException) { }
        }

        // Answers each GET with the zip, or "compiler" for the compiler's URL.
        static async Task ServeHttp(TcpListener http, byte[] zip)
        {
            try
            {
                while (true)
                {
                    // One request per connection: the client is disposed after each response.
                    using var client = await http.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    var request = await reader.ReadLineAsync();
                    // Skips header lines up to the blank line that ends them.
                    while (await reader.ReadLineAsync() != "") { }
                    var body = request.Contains("Compiler") ? Encoding.ASCII.GetBytes("compiler") : zip;
                    // Content-Length and Connection: close tell the client where the body ends.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(body);
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException) { }
        }


    }
}
