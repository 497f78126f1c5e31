/*
 * Runs Arma3Module end to end, with each test on its own temporary root. The constructor registers
 * a real Steamcmdhelper as a feature, points the module's SteamCMD path at Root and runs Init and
 * PostInit, so App.Update runs the steamcmd script that the static constructor put first on PATH.
 * Tests that start the server write the arma3server script into Root/233780 and run Serve, a UDP
 * loop that answers BattlEye RCON, records each command and sets LoggedIn, with Send framing its
 * replies. Until, from TestHelpers, polls the states the tests wait for, and Dispose kills the
 * application and closes the UDP peer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Arma3Module;
using GSMyAdmin;
using ModuleShared;
using Xunit;

using static Tests.TestHelpers;

namespace Tests
{
    // Arma3Module as the host joins it (ModuleMain with the host services, a Steamcmdhelper feature, Init, PostInit),
    // with a stand-in steamcmd on PATH, a stand-in arma3server script and a BattlEye RCON peer on 127.0.0.1.
    public class Arma3ModuleTests : IDisposable
    {
        // Installs a server that waits, after half a second (so the update is seen under way); markers in its working directory make it fail or take long.
        const string Steamcmd = "#!/bin/sh\n# stand-in for Valve's steamcmd: +force_install_dir DIR +login anonymous +app_update ID validate +quit\n" +
            "echo 'Steam Console Client (stand-in)'\n" +
            "if [ -f fail ]; then echo \"ERROR! Failed to install app '$6' (No subscription)\"; exit 8; fi\n" +
            "if [ -f slow ]; then sleep 30; else sleep 0.5; fi\n" +
            "echo ' Update state (0x61) downloading, progress: 42.00 (420 / 1000)'\n" +
            "printf '#!/bin/sh\\nexec sleep 60\\n' > \"$2/arma3server\"; chmod +x \"$2/arma3server\"\n" +
            "echo \"Success! App '$6' fully installed.\"\n";

        // Notes its arguments, prints two joins (one verified), then runs until the RCON peer leaves a "stop" file.
        const string Server = "#!/bin/sh\n# stand-in for arma3server\necho \"$@\" >> starts.txt\n" +
            "echo 'Player #0 Bob (127.0.0.1:2304) connected'\necho 'Verified GUID (0123abcd) of player #0 Bob'\necho 'Player #1 Ann (2) (127.0.0.1:2305) connected'\n" +
            "while [ ! -f stop ]; do sleep 0.1; done\nrm stop\n";

        /// <summary>
        /// Static and made once per process, because the PATH entry that points at it is also added
        /// only once.
        /// </summary>
        static readonly string Bin = Directory.CreateTempSubdirectory("arma3-bin-").FullName;

        // Written once: other test classes may run a steamcmd from PATH meanwhile.
        static Arma3ModuleTests()
        {
            WriteScript(Path.Combine(Bin, "steamcmd"), Steamcmd);
            // Prepends Bin so this script is found before any installed steamcmd: Steamcmdhelper
            // starts the bare name steamcmd, and Process resolves it through PATH. The colon
            // separator is the Unix one, matching the sh scripts.
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own install root; the
        /// tests put the fail and slow markers here, and the server folder 233780 lives under it.
        /// </summary>
        readonly string Root = Directory.CreateTempSubdirectory("arma3-").FullName;
        /// <summary>
        /// Bound to port 0 on loopback so the system picks a free port; tests read it back and give
        /// it to the module as RConPort.
        /// </summary>
        readonly UdpClient Peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Filled by Serve's receive loop while the tests read it, hence a concurrent queue.
        /// </summary>
        readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
        /// <summary>
        /// Set by Serve on every login packet, so it reflects the most recent login attempt.
        /// </summary>
        bool LoggedIn;
        ModuleMain Module;
        Arma3App App;
        WebMethodsBase Api;

        public Arma3ModuleTests()
        {
            var log = new ConsoleLogger();
            var tasks = new RunningTasksManager();
            var features = new FeatureManager();
            // Registered before the module is built and initialised, since the module takes its
            // steamcmd driver from these features (reached later as Module.steamcmd).
            features.RegisterFeature(new steamcmdplugin.Steamcmdhelper(log, tasks));
            Module = new ModuleMain(log, new JsonConfigSerializer(), new PlatformInfo(), tasks, features);
            // Must be set before Init; the steamcmd script then installs into Root/233780, the
            // folder the start tests write into directly.
            Module.settings.Arma3.SteamCMDPath = Root;
            Module.Init(out var app, out Api);
            Module.PostInit();
            // Init hands back the wrapper as its base interface; the cast gives the Arma3App
            // members the tests use, such as Users and UserJoins.
            App = (Arma3App)app;
        }

        public void Dispose()
        {
            // Kill comes first so a running server script or steamcmd is stopped before the socket
            // is closed; closing Peer is what ends Serve's receive loop.
            App.Kill();
            Peer.Dispose();
        }

        [Fact]
        public async Task UpdateInstallsThroughSteamcmdAndKillAbortsIt()
        {
            var progress = new ConcurrentQueue<double>();
            // Subscribed before Update so the progress line the script prints after half a second
            // is caught: the helper parses "progress: 42.00" to 42.0 and raises this event.
            Module.steamcmd.UpdateProgressChange += (s, e) => progress.Enqueue(e.Progress);
            var task = App.Update();
            // The state is already Updating when Update returns, before steamcmd has printed
            // anything.
            Assert.Equal(ApplicationState.Updating, App.State);
            await task.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(TaskState.Completed, task.State);
            // Polled rather than asserted at once, because the state need not have changed at the
            // moment the task completes.
            await Until(() => App.State == ApplicationState.Offline);
            Assert.Contains(42.0, progress);
            // Each steamcmd output line reaches the console entries with Source SteamCMD,
            // including the script's final success line.
            Assert.Contains(App.GetEntries(), e => e.Source == "SteamCMD" && e.Contents == "Success! App '233780' fully installed.");
            // The script's only install step is writing an executable arma3server into the install
            // folder, which is what makes this check pass.
            Assert.True(App.IsGameServerInstalled());

            // The slow marker makes the script sleep 30 s before printing anything, so Kill lands
            // while steamcmd is still running. A killed process exits with a non-zero code, so the
            // helper ends the task as Failed.
            File.WriteAllText(Path.Combine(Root, "slow"), "");
            task = App.Update();
            App.Kill();
            await task.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(TaskState.Failed, task.State);
            await Until(() => App.State == ApplicationState.Failed);
        }

        [Fact]
        public async Task StartWhenNotInstalledUpdatesAndFails()
        {
            // With the fail marker the script prints an ERROR! line and exits with 8, so the
            // install that Start sets off fails.
            File.WriteAllText(Path.Combine(Root, "fail"), "");
            // Start refuses at once because arma3server is missing, and the update it sets off in
            // the background is what the two waits below observe.
            var result = App.Start();
            Assert.False(result.Status);
            Assert.Equal("Application not installed", result.Reason);
            await Until(() => App.GetEntries().Any(e => e.Source == "SteamCMD" && e.Contents.StartsWith("ERROR!")));
            await Until(() => App.State == ApplicationState.Failed);
        }

        [Fact]
        public async Task StartRunsServerWithRconPlayersKickRestartAndKill()
        {
            var dir = Path.Combine(Root, "233780");
            // Puts the server script where an install would, so Start runs it without updating
            // first.
            WriteScript(Path.Combine(dir, "arma3server"), Server);
            // The returned task is discarded; the loop runs until Dispose closes Peer.
            _ = Serve(dir);
            var settings = Module.settings.Arma3;
            settings.RConPort = ((IPEndPoint)Peer.Client.LocalEndPoint).Port;
            // A short delay lets the module's RCON login follow soon after the server starts.
            settings.RCONConnectionDelay = 100;
            settings.ServerName = "Test Server";
            settings.Mods = new List<string> { "@CBA", "@ACE" };
            settings.ServerMods = new List<string> { "@srv" };
            // AutoInit turns into -autoinit and CustomOpts is appended as it stands; both are
            // checked below in the argument line the script records.
            settings.AutoInit = true;
            settings.CustomOpts = "-loadMissionToMemory";
            var joins = new ConcurrentQueue<string>();
            var leaves = new ConcurrentQueue<string>();
            App.UserJoins += (s, e) => joins.Enqueue(e.User.Id);
            App.UserLeaves += (s, e) => leaves.Enqueue(e.User.Name);

            Assert.True(App.Start().Status);
            // Start returns while the server is still being prepared, but the config files are
            // already written by then.
            Assert.Equal(ApplicationState.PreparingForLaunch, App.State);
            var config = File.ReadAllText(Path.Combine(dir, "CONFIG_server.cfg"));
            Assert.Contains("hostname = \"Test Server\";", config);
            // The test never sets 40, so this value comes from the module's defaults.
            Assert.Contains("maxPlayers = 40;", config);
            // The port goes into beserver.cfg, while Serve checks the password against
            // beserver_x64.cfg.
            Assert.Contains($"RConPort {settings.RConPort}\n", File.ReadAllText(Path.Combine(dir, "A3Master", "battleye", "beserver.cfg")));
            // A join carries the user's Id, which for Bob becomes the GUID from the Verified line;
            // Ann's name keeps its "(2)", which the check after the kick confirms.
            await Until(() => App.Users.Count == 2 && joins.Contains("0123abcd"));
            var args = File.ReadAllText(Path.Combine(dir, "starts.txt"));
            // The profiles folder is the absolute install path plus A3Master, the same folder the
            // BattlEye configs are written under.
            Assert.Contains($"-profiles={dir}/A3Master ", args);
            Assert.Contains("-port=2302 -ip=0.0.0.0 -config=CONFIG_server.cfg", args);
            Assert.Contains("-servermod=@srv -mod=@CBA;@ACE -autoinit -loadMissionToMemory", args);

            // BattlEye RCON after the delay and the client's own fixed 15 s wait
            await Until(() => App.State == ApplicationState.Running, 40);
            Assert.True(LoggedIn);
            // Tick is called directly so the module's periodic work runs now; the say command is
            // expected to reach Serve after it.
            App.WriteLine("say -1 hello");
            Module.Tick(null, EventArgs.Empty);
            // The web methods are reached by reflection because the test holds only the base
            // WebMethodsBase. The GUID maps to player number 0, so the commands sent are "ban 0"
            // and "kick 0".
            Api.GetType().GetMethod("BanUserById").Invoke(Api, new object[] { "0123abcd" });
            Api.GetType().GetMethod("KickUserById").Invoke(Api, new object[] { "0123abcd" });
            await Until(() => Commands.Count == 4 && leaves.Contains("Bob"));
            // Order sorts the strings, so the arrival order of the four commands does not matter;
            // the empty command is one the module sends on its own.
            Assert.Equal(new[] { "", "ban 0", "kick 0", "say -1 hello" }, Commands.Order());
            // Bob is gone because Serve answers "kick 0" with his disconnect message.
            Assert.Equal("Ann (2)", Assert.Single(App.Users).Name);

            // Restart: #shutdown over RCON, the server exits and is started again; Kill stops it and the exit clears the users
            settings.RCONConnectionDelay = 3000;
            App.Restart();
            // starts.txt gains one line per start, so two lines mean the server ran again, and a
            // count of two users shows the new run's joins refilled the list, which held only Ann
            // before.
            await Until(() => File.ReadAllLines(Path.Combine(dir, "starts.txt")).Length == 2 && App.Users.Count == 2);
            Assert.Contains("#shutdown", Commands);
            App.Kill();
            await Until(() => App.State == ApplicationState.Offline);
            Assert.Empty(App.Users);
        }

        [Fact]
        public async Task StopBeforeRconIsUpEndsTheServerAndItStaysOffline()
        {
            var dir = Path.Combine(Root, "233780");
            WriteScript(Path.Combine(dir, "arma3server"), Server);
            _ = Serve(dir);
            Module.settings.Arma3.RConPort = ((IPEndPoint)Peer.Client.LocalEndPoint).Port;
            Module.settings.Arma3.RCONConnectionDelay = 100;
            Assert.True(App.Start().Status);

            // no RCON connection yet to send #shutdown over: the server is ended
            await Task.Delay(1000);
            App.Stop();
            await Until(() => App.State == ApplicationState.Offline);
            // the RCON setup still under way when the server went does not report it running
            await Until(() => LoggedIn, 40);
            // The extra half second gives a late state change from the RCON setup time to appear
            // before the state is checked.
            await Task.Delay(500);
            Assert.Equal(ApplicationState.Offline, App.State);
        }

        // The server's side of BattlEye RCON: checks the password against the written BattlEye config, acknowledges
        // commands, answers "kick 0" with the leave message and "#shutdown" with the server's exit.
        async Task Serve(string dir)
        {
            try
            {
                while (true)
                {
                    // Each datagram is one BattlEye packet: 'B', 'E', a four-byte CRC, 0xFF, then
                    // the type byte at index 7 that the branches test.
                    var received = await Peer.ReceiveAsync();
                    var data = received.Buffer;
                    if (data[7] == 0x00)
                    {
                        var cfg = File.ReadAllText(Path.Combine(dir, "A3Master", "battleye", "beserver_x64.cfg"));
                        // The password is everything after the type byte. The trailing newline
                        // stops a password that is only the start of the written one from
                        // matching.
                        LoggedIn = cfg.StartsWith($"RConPassword {Encoding.UTF8.GetString(data, 8, data.Length - 8)}\n");
                        // Login reply: type 0x00, then 1 for success or 0 for failure.
                        Send(received.RemoteEndPoint, [0x00, (byte)(LoggedIn ? 1 : 0)]);
                    }
                    else if (data[7] == 0x01)
                    {
                        // Command packets carry a sequence byte at index 8 and the text from index
                        // 9; the acknowledgement echoes that byte so the client can pair it with
                        // its request.
                        var command = Encoding.UTF8.GetString(data, 9, data.Length - 9);
                        Commands.Enqueue(command);
                        Send(received.RemoteEndPoint, [0x01, data[8]]);
                        if (command == "kick 0")
                        {
                            // Type 0x02 is a server message with sequence 0, followed by the text
                            // the module reads as Bob leaving.
                            Send(received.RemoteEndPoint, [0x02, 0, .. "Player #0 Bob disconnected"u8]);
                        }
                        else if (command == "#shutdown")
                        {
                            File.WriteAllText(Path.Combine(dir, "stop"), "");
                        }
                    }
                }
            }
            catch (ObjectDisposedException) { }
        }

        void Send(IPEndPoint to, byte[] payload)
        {
            // Header with four zero bytes reserved for the checksum, then 0xFF and the payload.
            var data = new byte[] { (byte)'B', (byte)'E', 0, 0, 0, 0, 0xFF }.Concat(payload).ToArray();
            // Standard CRC-32 (reflected polynomial 0xEDB88320, start value all ones, final
            // inversion), computed over every byte from the 0xFF onward.
            uint crc = 0xFFFFFFFF;
            for (int i = 6; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            // BitConverter writes the checksum in the host's byte order into bytes 2 to 5.
            BitConverter.GetBytes(~crc).CopyTo(data, 2);
            Peer.Send(data, data.Length, to);
        }


    }
}
