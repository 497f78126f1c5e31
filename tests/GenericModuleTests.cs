/*
 * Drives GenericModule end to end through the calls its host makes. Each test writes a JSON
 * configuration and two manifests into a fresh temp folder, constructs ModuleMain with that folder
 * as the current directory, then calls Init and PostInit to get the application wrapper and the
 * web methods. The launched server is /bin/sh running server.sh from the base folder, so its
 * console output, user join and leave events, exit command and args.txt show what the module did.
 * Web methods are reached by reflection, and sleep is exercised with real UDP sockets on loopback.
 * xUnit creates one instance per test, so Dispose kills that test's server and deletes its folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GenericModule;
using GSMyAdmin;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

using static Tests.TestHelpers;

namespace Tests
{
    // GenericModule as the host joins it (ModuleMain, Init, PostInit, WebMethods called by name), on a configuration and manifests
    // each test writes (JSON, ' for "), with a stand-in server script run by /bin/sh and UDP packets to 127.0.0.1.
    public class GenericModuleTests : IDisposable
    {
        // Notes its arguments, prints a ready line, answers "join X"/"leave X" with user lines, "stop" with its exit, echoes the rest.
        const string Server = "# stand-in game server\necho \"$@\" >> args.txt\necho 'Server ready'\n" +
            "while read -r line; do case \"$line\" in\n  stop) echo 'Shutting down'; exit 0 ;;\n" +
            "  join\\ *) echo \"Player ${line#join } joined\" ;;\n  leave\\ *) echo \"Player ${line#leave } left\" ;;\n  *) echo \"echo: $line\" ;;\nesac; done\n";
        // Appended to PATH (a steamcmd found earlier is used instead).
        const string Steamcmd = "#!/bin/sh\n# stand-in for Valve's steamcmd\necho ' Update state (0x61) downloading, progress: 50.00 (1 / 2)'\necho \"Success! App '$6' fully installed.\"\n";

        /// <summary>
        /// Static, so every instance of this class takes the same lock around the process-wide
        /// current-directory swap in Load.
        /// </summary>
        static readonly object CurrentDirectoryLock = new object();
        /// <summary>
        /// One folder for the steamcmd script, shared by every run; the script is written only if
        /// missing and never deleted.
        /// </summary>
        static readonly string Bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "generic-tests-bin")).FullName;
        /// <summary>
        /// A new temp folder per test instance; Dispose deletes it recursively, with base, root and
        /// the manifests inside.
        /// </summary>
        readonly string Dir = Directory.CreateTempSubdirectory("generic-").FullName;
        readonly Log Logger = new Log();
        readonly RunningTasksManager Tasks = new RunningTasksManager();
        /// <summary>
        /// UpdateAndPreStartStagesRunSteamcmd registers the steamcmd helper here before Load; this
        /// same manager is handed to ModuleMain.
        /// </summary>
        readonly FeatureManager Features = new FeatureManager();
        /// <summary>
        /// The server's working folder (BaseDirectory in the config); Put, Read and the server.sh
        /// written by Load all resolve against it.
        /// </summary>
        string Base => Path.Combine(Dir, "base");
        string ConfigFile => Path.Combine(Dir, "GenericModuleConfig.json");
        ModuleMain Module;
        IApplicationWrapper App;
        WebMethodsBase Api;

        /// <summary>
        /// Kills the server before deleting the folder it writes args.txt into; App is still null
        /// if the test never reached Load.
        /// </summary>
        public void Dispose()
        {
            App?.Kill();
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Uses ' for every quote, and Write turns them back into ". The app text is spliced in
        /// just before the App section closes, so it must start with a comma. A repeated key there
        /// wins over the earlier one, which SleepConfig relies on to override ApplicationPort1. The
        /// {{$ApplicationPort1}} in CommandLineArgs is why args.txt reads -port 27015.
        /// </summary>
        string Config(string app = "") => "{'App':{'BaseDirectory':'" + Base + "','RootDir':'" + Dir + "/root','ApplicationPort1':27015,'ApplicationIPBinding':'127.0.0.1'," +
            "'Executable':{'Linux':'/bin/sh'},'CommandLineArgs':'server.sh -port {{$ApplicationPort1}}','ExitString':'stop'" + app + "}," +
            "'Console':{'AppReadyRegex':'^Server ready$','UserJoinRegex':'^Player (?<username>.+) joined$','UserLeaveRegex':'^Player (?<username>.+) left$','UserActions':{'say hi':'Greet'}}}";

        /// <summary>
        /// Every single quote becomes a double quote, so text written this way can't hold a literal
        /// apostrophe.
        /// </summary>
        static void Write(string file, string text) => File.WriteAllText(file, text.Replace('\'', '"'));

        /// <summary>
        /// Can run twice in one test, as the start/stop test does. Each call replaces Module, App
        /// and Api with a module built on the newly written files.
        /// </summary>
        void Load(string config, string manifest = "[]", string metaconfig = "[]")
        {
            Directory.CreateDirectory(Base);
            Put("server.sh", Server);
            Write(ConfigFile, config);
            Write(Path.Combine(Dir, "configmanifest.json"), manifest);
            Write(Path.Combine(Dir, "metaconfig.json"), metaconfig);
            lock (CurrentDirectoryLock)
            {
                // AMP runs a module in its instance folder, where the manifests are
                var cwd = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(Dir);
                // The directory is restored in finally even if construction throws, so later code
                // never keeps Dir (deleted in Dispose) as its working folder.
                try { Module = new ModuleMain(Logger, new Serializer(ConfigFile), new PlatformInfo(), Tasks, Features, new AMPInstanceInfo()); }
                finally { Directory.SetCurrentDirectory(cwd); }
            }
            // Init hands out the wrapper and web-method object that every helper below casts;
            // PostInit follows, in the host's order.
            Module.Init(out App, out Api);
            Module.PostInit();
        }

        GenericModuleConfig.AppSettingsSection Settings => Module.settings.App;
        /// <summary>
        /// Reads the console entries again on each access, so Until can poll it as it grows.
        /// </summary>
        IEnumerable<string> Console => ((IHasReadableConsole)App).GetEntries().Select(e => e.Contents);
        List<SimpleUser> Users => ((IHasSimpleUserList)App).Users;
        string Read(string file) => File.ReadAllText(Path.Combine(Base, file));
        void Put(string file, string text) => File.WriteAllText(Path.Combine(Base, file), text);
        void Send(string line) => ((IHasWriteableConsole)App).WriteLine(line);
        /// <summary>
        /// Finds the web method by name with reflection and invokes it. A lone null argument must
        /// be passed as new object[] { null }, or C# takes it as the params array itself.
        /// </summary>
        object Call(string method, params object[] args) => Api.GetType().GetMethod(method).Invoke(Api, args);

        async Task StartRunning()
        {
            // Start reports Status false when the server is already running, so this also checks
            // that it was stopped.
            Assert.True(App.Start().Status);
            await StateIs(ApplicationState.Running);
        }

        Task StateIs(ApplicationState state) => Until(() => App.State == state);

        /// <summary>
        /// Every wait in this class passes 15 to TestHelpers.Until as its limit.
        /// </summary>
        static Task Until(Func<bool> condition) => TestHelpers.Until(condition, 15);

        /// <summary>
        /// Binding port 0 lets the OS pick an unused UDP port, which is released when the client is
        /// disposed at return.
        /// </summary>
        static int FreeUdpPort()
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        [Fact]
        public void LoadReadsSettingsManifestsAndMigratesLegacyPorts()
        {
            // RemoteAdminPort is a legacy top-level port to be migrated. Of the update sources,
            // only the one without a platform filter is expected to remain, and the ARM-only
            // pre-start stage is expected to be dropped.
            Load(Config(",'RemoteAdminPort':27020,'AppSettings':{'$MaxUsers':'25'},'UpdateSources':[{'UpdateStageName':'all'},{'UpdateSourcePlatform':'Windows'}]," +
                    "'PreStartStages':[{'UpdateSourceArch':'ARM'}]"),
                "[{'FieldName':'Id','DefaultValue':'{{newGuid()}}'},{'FieldName':'Pin','DefaultValue':'{{randomDigits(5)}}'},{'FieldName':'$MaxUsers','DefaultValue':''}," +
                    "{'FieldName':'PvP','InputType':'checkbox','DefaultValue':'True','ParamFieldName':'game.pvp','Special':'port {{$ApplicationPort1}}'}]",
                "[{'ConfigFile':'a.properties'},{'ConfigFile':'b.json','Importable':true},{'ConfigFile':'c.ini','Importable':true},{'ConfigFile':'d.xml'},{'ConfigFile':'noext'}]");

            // Both ports end up in Ports under their Ref names, in this order, and the log reports
            // the count 2.
            Assert.Equal(new[] { ("ApplicationPort1", 27015), ("RemoteAdminPort", 27020) }, Settings.Ports.Select(p => (p.Ref, p.Port)));
            Assert.Contains("Info: 2 Legacy ports migrated.", Logger.Lines);
            Assert.Equal("all", Assert.Single(Settings.UpdateSources).UpdateStageName);
            Assert.Empty(Settings.PreStartStages);

            // Manifest defaults are expanded when Backing is filled: {{newGuid()}} gives a
            // parseable GUID and {{randomDigits(5)}} gives five digits.
            var specs = Module.DynamicSettingSpecs.ToDictionary(s => s.FieldName);
            Assert.True(Guid.TryParse(Module.Backing["Id"], out _));
            Assert.Matches("^[0-9]{5}$", Module.Backing["Pin"]);
            // A checkbox field gets True/False enum values, and {{$ApplicationPort1}} in Special
            // is replaced with 27015.
            Assert.Equal(new[] { "True", "False" }, specs["PvP"].EnumValues.Keys);
            Assert.Equal("port 27015", specs["PvP"].Special);
            // With no ParamFieldName in the manifest, it falls back to the FieldName.
            Assert.Equal("Pin", specs["Pin"].ParamFieldName);
            // The '25' stored for $MaxUsers in AppSettings reaches Settings.MaxUsers as a number,
            // even though the manifest default is empty.
            Assert.Equal(25, Settings.MaxUsers);

            // The config type comes from the extension: .properties kvp, .json jsonkvp, .ini ini,
            // .xml xml, and an empty type when there is none.
            Assert.Equal(new[] { "kvp", "jsonkvp", "ini", "xml", "" }, Module.MetaConfigFiles.Select(f => f.ConfigType));
            // Only the importable files' extensions are listed, in manifest order.
            Assert.Equal(new[] { ".json", ".ini" }, Module.settings.Meta.ImportableExtensions);
            Assert.True(Directory.Exists(Path.Combine(Dir, "root")));
        }

        [Fact]
        public async Task SaveChangesWritesAndMergesConfigFilesAndSendsLiveChanges()
        {
            // The merged files exist before Load, so AutoMap has content to merge into. Unmapped
            // keys (other, Other, the # comment) must survive the save.
            Directory.CreateDirectory(Base);
            Write(Path.Combine(Base, "merged.json"), "{'Server':{'Name':'old'},'slots':4,'motd':'old','other':true}");
            Put("merged.ini", "# comment\n[Server]\nName=old\nOther=1\n");
            Put("merged.xml", "<motd>old</motd>");
            Put("merged.properties", "motd=old\nslots=1\nother=2\n");
            // The template sits in Dir, not Base. {{unknown}} has no mapping, so it is left as
            // written.
            File.WriteAllText(Path.Combine(Dir, "template.txt"), "name {{Server.Name}} slots {{slots}} {{unknown}}");
            // With live changes on, SaveChanges also writes 'set <FieldName> <value>' to a running
            // server, following LiveSettingChangeCommandFormat.
            Load(Config(",'SupportsLiveSettingsChanges':true,'LiveSettingChangeCommandFormat':'set {0} {1}'"),
                "[{'FieldName':'ServerName','ParamFieldName':'Server.Name','DefaultValue':'Mine'},{'FieldName':'Motd','ParamFieldName':'motd','DefaultValue':'hello'}," +
                    "{'FieldName':'Slots','ParamFieldName':'slots','DefaultValue':'8'}]",
                "[{'ConfigFile':'written.ini','Subsections':[{'Heading':'Server','SettingMappings':{'Name':'ServerName','Port':'$ApplicationPort1'}}]}," +
                    "{'ConfigFile':'written.cfg','ConfigType':'kvp','ConfigFormat':'{0} = {1}','Subsections':[{'SettingMappings':{'motd':'Motd'}}]}," +
                    "{'ConfigFile':'written.json','Subsections':[{'SettingMappings':{'slots':'Slots','name':'ServerName'}}]},{'ConfigFile':'merged.json','ConfigType':'json','AutoMap':true}," +
                    "{'ConfigFile':'merged.ini','AutoMap':true},{'ConfigFile':'merged.xml','AutoMap':true},{'ConfigFile':'merged.properties','AutoMap':true}," +
                    "{'ConfigFile':'templated.cfg','ConfigType':'template','ConfigFileTemplate':'" + Dir + "/template.txt','AutoMap':true}]");

            Module.Backing["ServerName"] = "New Name";
            Module.SaveChanges("ServerName", "New Name");
            // The saved module configuration holds the new value under App.AppSettings.
            Assert.Equal("New Name", JObject.Parse(File.ReadAllText(ConfigFile))["App"]["AppSettings"]["ServerName"]);
            // Every mapped file is written, not just those using ServerName, so written.cfg and
            // written.json carry the manifest defaults hello and 8.
            Assert.Equal("[Server]\nName=New Name\nPort=27015\n", Read("written.ini"));
            Assert.Equal("motd = hello\n", Read("written.cfg"));
            // Generated JSON is tab-indented and stores slots as the string "8". merged.json
            // instead keeps slots as the number 8, the type it already had in the file.
            Assert.Equal("{\n\t\"slots\":\"8\",\n\t\"name\":\"New Name\"\n}\n", Read("written.json"));
            Assert.True(JToken.DeepEquals(JObject.Parse("{'Server':{'Name':'New Name'},'slots':8,'motd':'hello','other':true}"), JObject.Parse(Read("merged.json"))));
            Assert.Equal("# comment\n[Server]\nName=New Name\nOther=1\n", Read("merged.ini"));
            Assert.Equal("<motd>hello</motd>", Read("merged.xml"));
            Assert.Equal("motd=hello\nslots=8\nother=2\n", Read("merged.properties"));
            Assert.Equal("name New Name slots 8 {{unknown}}", Read("templated.cfg"));

            // while the server runs, the change is also sent to it
            await StartRunning();
            Module.Backing["Motd"] = "welcome";
            Module.SaveChanges("Motd", "welcome");
            // The server echoes unknown lines as 'echo: …', which shows the live command reached
            // its stdin.
            await Until(() => Console.Contains("echo: set Motd welcome"));
            // The file is rewritten as well while the server runs.
            Assert.Equal("motd = welcome\n", Read("written.cfg"));
        }

        [Fact]
        public async Task ImportConfigReloadAndUserActions()
        {
            // Motd maps to the XML path /config/motd. other.ini is not importable, so its Name
            // must never be read.
            Load(Config(),
                "[{'FieldName':'ServerName','ParamFieldName':'Server.Name','DefaultValue':'Mine'},{'FieldName':'Motd','ParamFieldName':'/config/motd'}]",
                "[{'ConfigFile':'server.ini','Importable':true},{'ConfigFile':'sub/config.xml','Importable':true},{'ConfigFile':'other.ini'}]");
            Put("server.ini", "[Server]\nName=From File\n");
            Put("other.ini", "[Server]\nName=Not Importable\n");
            Directory.CreateDirectory(Path.Combine(Base, "sub"));
            Put("sub/config.xml", "<config><motd>From XML</motd></config>");

            // Importing a named file returns the settings it set, keyed
            // Meta.GenericModule.<FieldName>, and stores them in Backing.
            var imported = (IDictionary<string, string>)Call("ImportConfig", "server.ini");
            Assert.Equal(new Dictionary<string, string> { { "Meta.GenericModule.ServerName", "From File" } }, imported);
            // With null, the importable files are searched; only Motd from sub/config.xml is
            // reported, and ServerName keeps 'From File' rather than other.ini's value.
            imported = (IDictionary<string, string>)Call("ImportConfig", new object[] { null });
            Assert.Equal(new Dictionary<string, string> { { "Meta.GenericModule.Motd", "From XML" } }, imported);
            Assert.Equal("From File", Module.Backing["ServerName"]);

            // custom user actions: name => command sent to the server
            await StartRunning();
            // CustomActions is keyed by action name, so Greet gives the 'say hi' command from
            // UserActions.
            var actions = ((ICustomUserActions)Api).CustomActions;
            Send(actions["Greet"]);
            await Until(() => Console.Contains("echo: say hi"));

            // reload: changed handlers apply to the running server's output
            Write(ConfigFile, File.ReadAllText(ConfigFile).Replace("^Player (?<username>.+) joined$", "^echo: arrive (?<username>.+)$"));
            Call("ReloadGenericConfig");
            Send("arrive Carol");
            Send("join Dave");
            // Dave's line comes after Carol's, so once it appears both have been handled and Carol
            // is the single user.
            await Until(() => Console.Contains("Player Dave joined"));
            Assert.Equal("Carol", Assert.Single(Users).Name);
        }

        [Fact]
        public async Task ServerStartsShowsUsersTakesCommandsStopsRestartsAndIsKilled()
        {
            // IncludeInCommandLine appends -name and the default 'My Server' after -port. Motd has
            // no ParamFieldName or default.
            Load(Config(), "[{'FieldName':'ServerName','ParamFieldName':'name','DefaultValue':'My Server','IncludeInCommandLine':true},{'FieldName':'Motd'}]");
            var events = new ConcurrentQueue<string>();
            ((IHasSimpleUserList)App).UserJoins += (s, e) => events.Enqueue("+" + e.User.Name);
            ((IHasSimpleUserList)App).UserLeaves += (s, e) => events.Enqueue("-" + e.User.Name);

            await StartRunning();
            Assert.Equal("-port 27015 -name My Server\n", Read("args.txt"));
            // A second Start while running is refused.
            Assert.False(App.Start().Status);
            Send("join Alice");
            Send("join Bob");
            Send("leave Bob");
            Send("hello");
            // 'hello' goes last and is echoed, so once it shows up the join and leave lines have
            // been processed.
            await Until(() => Console.Contains("echo: hello"));
            Assert.Equal("Alice", Assert.Single(Users).Name);
            Assert.Equal(new[] { "+Alice", "+Bob", "-Bob" }, events);

            // stop: the exit command; restart: stopped and started again; kill; stop without an exit command: killed
            App.Stop();
            await StateIs(ApplicationState.Offline);
            Assert.Contains("Shutting down", Console);
            // Stopping clears the user list.
            Assert.Empty(Users);
            // Restart on a stopped server starts nothing: the state stays Offline.
            App.Restart();
            Assert.Equal(ApplicationState.Offline, App.State);
            await StartRunning();
            App.Restart();
            // Restarting a running server stops it and launches it again. Three launches so far,
            // plus the empty part after the final newline, split into 4 parts.
            await Until(() => Read("args.txt").Split('\n').Length == 4 && App.State == ApplicationState.Running);
            App.Kill();
            await StateIs(ApplicationState.Offline);
            // With no exit string, Stop has to kill the process, so the 'Shutting down' count
            // stays at 2: the first Stop and the Restart.
            Settings.ExitString = "";
            await StartRunning();
            App.Stop();
            await StateIs(ApplicationState.Offline);
            Assert.Equal(2, Console.Count(l => l == "Shutting down"));

            // an unreadable settings manifest: the server starts with no settings on its command line
            Load(Config(), "[{broken");
            await StartRunning();
            Assert.EndsWith("\n-port 27015\n", Read("args.txt"));
        }

        [Fact]
        public async Task UpdateAndPreStartStagesRunSteamcmd()
        {
            // Update runs a SteamCMD stage for 1007; each Start first runs a pre-start stage for
            // 1008.
            var config = Config(",'UpdateSources':[{'UpdateSource':'SteamCMD','UpdateSourceData':'1007'}],'PreStartStages':[{'UpdateSource':'SteamCMD','UpdateSourceData':'1008'}]");
            // steamcmd is looked up on PATH. The script is written into the shared Bin once, and
            // Bin is appended to PATH at most once per process.
            if (!File.Exists(Path.Combine(Bin, "steamcmd")))
            {
                WriteScript(Path.Combine(Bin, "steamcmd"), Steamcmd);
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!path.Contains(Bin))
            {
                Environment.SetEnvironmentVariable("PATH", path + ":" + Bin);
            }
            // Registered in the same FeatureManager given to ModuleMain, and before Load.
            Features.RegisterFeature(new steamcmdplugin.Steamcmdhelper(Logger, Tasks));
            Load(config);
            var task = App.Update();
            // WaitAsync limits the wait to 20 seconds and throws TimeoutException past that.
            await task.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(TaskState.Completed, task.State);
            // The script's progress line gives a nonzero percentage.
            Assert.True(task.ProgressPercent > 0);
            await StateIs(ApplicationState.Offline);
            // SteamCMD lines are tagged with Source 'SteamCMD'. The script's sixth argument
            // carries the UpdateSourceData, so the message names 1007.
            Assert.Contains(((IHasReadableConsole)App).GetEntries(), e => e.Source == "SteamCMD" && e.Contents == "Success! App '1007' fully installed.");

            // a stage that throws (its install folder can't be made) fails the update
            File.WriteAllText(Path.Combine(Dir, "root", "1009"), "");
            // Editing the loaded settings takes effect on the next Update without reloading.
            Settings.UpdateSources[0].UpdateSourceData = "1009";
            task = App.Update();
            await task.WaitForCompletionAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(TaskState.Failed, task.State);
            // A failed update leaves the application Failed.
            await StateIs(ApplicationState.Failed);
            Settings.PreStartStages[0].UpdateSourceData = "1009";
            // Start itself reports success; the failing pre-start stage then moves the state to
            // Failed instead of Running.
            Assert.True(App.Start().Status);
            await StateIs(ApplicationState.Failed);
            Settings.PreStartStages[0].UpdateSourceData = "1008";

            await StartRunning();
            Assert.Contains("Success! App '1008' fully installed.", Console);
            // A successful stage installs into root/<UpdateSourceData>, here root/1008.
            Assert.True(Directory.Exists(Path.Combine(Dir, "root", "1008")));
        }

        /// <summary>
        /// Turns on universal sleep in the given wake-up mode and moves ApplicationPort1 to
        /// udpPort. The UDP wake port refers to it through {{$ApplicationPort1}}, where the doubled
        /// braces of the interpolated string emit {{ and }}.
        /// </summary>
        string SleepConfig(string mode, int udpPort, int queryPort) => Config($",'SupportsUniversalSleep':true,'WakeupMode':'{mode}','ApplicationPort1':{udpPort}," +
            $"'UniversalSleepApplicationUDPPort':'{{{{$ApplicationPort1}}}}','UniversalSleepSteamQueryPort':'{queryPort}'");

        [Fact]
        public async Task SleepStopsTheServerAndAUdpPacketWakesItUnlessThePortIsTaken()
        {
            int port = FreeUdpPort();
            Load(SleepConfig("OnUDPPacket", port, 0));
            // Sleep is refused while the server isn't running.
            Assert.False(App.Sleep().Status);
            await StartRunning();
            Assert.True(App.Sleep().Status);
            await StateIs(ApplicationState.Sleeping);
            // Going to sleep stops the server with its exit command.
            Assert.Contains("Shutting down", Console);

            using var client = new UdpClient();
            // In OnUDPPacket mode, any packet to the application port wakes the server.
            await client.SendAsync(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, port));
            await StateIs(ApplicationState.Running);
            // Two launches, both with the overridden port.
            Assert.Equal($"-port {port}\n-port {port}\n", Read("args.txt"));

            // a wake-up port that can't be listened on: the server stays stopped
            using var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            // Sleep still reports success. The failure shows only as the Offline state and the
            // logged warning.
            Assert.True(App.Sleep().Status);
            await StateIs(ApplicationState.Offline);
            Assert.Contains(Logger.Lines, l => l.StartsWith("Warning: Unable to sleep"));

            // a sleep already listening is not started again
            var sleep = new UniversalSleep(IPAddress.Loopback, 0, FreeUdpPort(), GenericModuleConfig.SleepWakeupModes.OnUDPPacket, Logger);
            Assert.True(sleep.Sleep().Status);
            Assert.Equal("Sleep is already running.", sleep.Sleep().Reason);
            sleep.Stop();
        }

        [Fact]
        public async Task SteamQuerySleepNeedsTheServersAnswerGivesItAndAQueryWakes()
        {
            // the game server's query port while it runs: asks for a challenge, then answers A2S_INFO once
            var info = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, (byte)'G', 0, (byte)'m', 0 };
            // Listens where the module will look for the game's query port. Its first reply
            // carries the challenge bytes 1, 2, 3, 4, and the repeated request is recorded and
            // answered with info.
            var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int queryPort = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
            byte[] challenged = null;
            // Handles exactly two requests and then disposes the socket, so later queries to this
            // port reach the module's sleep listener or nothing.
            var answered = Task.Run(async () => {
                var request = await peer.ReceiveAsync();
                await peer.SendAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 1, 2, 3, 4 }, 9, request.RemoteEndPoint);
                request = await peer.ReceiveAsync();
                challenged = request.Buffer;
                await peer.SendAsync(info, info.Length, request.RemoteEndPoint);
                peer.Dispose();
            });
            Load(SleepConfig("OnSteamQuery", FreeUdpPort(), queryPort));
            Settings.UniversalSleepApplicationUDPPort = ""; // the query port alone
            await StartRunning();
            // The module queries while starting. Waiting for the peer task shows both exchanges
            // took place.
            await answered.WaitAsync(TimeSpan.FromSeconds(15));
            // 4 + 1 + 20 + 4 = 29 bytes: the query string with its terminating zero, then the
            // challenge from the reply appended.
            byte[] withChallenge = [0xFF, 0xFF, 0xFF, 0xFF, 0x54, .. "Source Engine Query\0"u8, 1, 2, 3, 4];
            Assert.Equal(withChallenge, challenged);
            // Sleep is offered only after the server has answered the query.
            await Until(() => Logger.Lines.Contains("Info: Sleep is available for Generic Server."));

            Assert.True(App.Sleep().Status);
            await StateIs(ApplicationState.Sleeping);
            using var client = new UdpClient();
            // Sending only 25 of the 29 bytes drops the challenge, so the sleeping listener gets
            // the bare query.
            await client.SendAsync(withChallenge, 25, new IPEndPoint(IPAddress.Loopback, queryPort));
            var answer = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // While sleeping, the module answers with the info packet the server gave, byte for
            // byte, and the query itself wakes the server.
            Assert.Equal(info, answer.Buffer);
            await StateIs(ApplicationState.Running);
            // no answer to the query now: no sleep
            Assert.Equal("Sleep is not available for this server.", App.Sleep().Reason);
        }

        /// <summary>
        /// Keeps the module's settings in one JSON file. Load fills Existing, or a new store, from
        /// that file; ObjectCreationHandling.Replace makes lists and objects from the file replace
        /// the defaults instead of adding to them. Save overwrites the file, which lets the tests
        /// read saved values back.
        /// </summary>
        class Serializer : IConfigSerializer
        {
            readonly string file;
            public Serializer(string file) { this.file = file; }
            public T Load<T>(string Name = "", bool CreateIfMissing = true, T Existing = null) where T : SettingStore, new()
            {
                var store = Existing ?? new T();
                JsonConvert.PopulateObject(File.ReadAllText(file), store, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                return store;
            }
            public void Save(SettingStore Store, string Name = "") => File.WriteAllText(file, JsonConvert.SerializeObject(Store));
        }

        /// <summary>
        /// Records each log call as 'Level: message' in a thread-safe queue, so tests can look for
        /// exact lines; ConsoleOutput is discarded.
        /// </summary>
        class Log : ILogger
        {
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            void Add(string level, string message) => Lines.Enqueue($"{level}: {message}");
            public void Debug(string message) => Add("Debug", message);
            public void Developer(string message) => Add("Developer", message);
            public void Info(string message) => Add("Info", message);
            public void Notice(string message) => Add("Notice", message);
            public void Activity(string message) => Add("Activity", message);
            public void Warning(string message) => Add("Warning", message);
            public void Error(string message) => Add("Error", message);
            public void ConsoleOutput(string message) { }
            /// <summary>
            /// Exceptions are logged as Error with their full ToString text.
            /// </summary>
            public void WriteException(Exception ex) => Add("Error", ex.ToString());
        }
    }
}
