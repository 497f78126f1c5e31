/*
 * Runs an Arma 3 dedicated server for the host: it installs it through the steamcmd helper, writes
 * a BattlEye RCON config with a new random password on every launch, builds the command line,
 * starts the process and then logs in over RCON after two delays. Console lines come either from
 * RCON packets or, on Linux, from redirected stdout/stderr, and both paths go through
 * ProcessRconOutput. The regex handlers there keep Users up to date and raise the join and leave
 * events. On a launch the state goes Starting, then PreparingForLaunch, then Running. When the
 * process exits, the state goes back to Offline and the server starts again if Restarting was set.
 * Commands are sent only over RCON, so nothing can be written to the server until that connection
 * is up.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using ModuleShared;
using RCONPlugin;

namespace Arma3Module
{
    [AMPDependency("steamcmdplugin")]
    public class Arma3App : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        private readonly ModuleMain module;
        /// <summary>
        /// Null until SetupRCON creates a client after its delays; each launch creates a new
        /// client, and ApplicationProcess_Exited disconnects the current one.
        /// </summary>
        BattlEyeClient rcon;
        /// <summary>
        /// Steam app id, used both for the steamcmd lookup and as the install subfolder name, e.g.
        /// "./arma3/" + "233780".
        /// </summary>
        readonly int AppID = 233780;
        /// <summary>
        /// Executable names keyed by OS; Linux has the same file name in both maps, so Use64Bit
        /// only changes the Windows executable.
        /// </summary>
        readonly Dictionary<SupportedOS, string> ServerAppPath32Bit = new Dictionary<SupportedOS, string>() { { SupportedOS.Windows, "arma3server.exe" }, { SupportedOS.Linux, "arma3server" } };
        readonly Dictionary<SupportedOS, string> ServerAppPath64Bit = new Dictionary<SupportedOS, string>() { { SupportedOS.Windows, "arma3server_x64.exe" }, { SupportedOS.Linux, "arma3server" } };

        /// <summary>
        /// Set again by WriteBEConfig on every SetupProcess and read by SetupRCON to log in, so the
        /// password on disk and the one used to connect always come from the same launch.
        /// </summary>
        private string RandomRCONPassword = "";

        public Arma3App(ModuleMain module) : base(null)
        {
            this.module = module;
            // Created here so the message handlers and WebMethods never see a null list.
            Users = new List<SimpleUser>();
        }

        internal void PostInit()
        {
            // Needs module.steamcmd, which ModuleMain.PostInit assigns just before calling this.
            module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo(this.AppID);
            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
        }

        /// <summary>
        /// A finished update makes the server startable (Offline) and an error marks it Failed;
        /// progress reports in between leave the Updating state alone.
        /// </summary>
        private void Steamcmd_UpdateProgressChange(object sender, steamcmdplugin.Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            if(e.Finished)
            {
                State = ApplicationState.Offline;
            }
            else if(e.Error)
            {
                State = ApplicationState.Failed;
            }
        }

        internal bool ServerReady(Match match)
        {
            // Sets Running no matter which state the server was in before.
            State = ApplicationState.Running;
            return true;
        }

        [ScheduleableTask("Start the ARMA3 Server")]
        public ActionResult Start()
        {
            return StartGameServer();
        }

        [ScheduleableTask("Stop the ARMA3 Server")]
        public void Stop()
        {
            StopApplication();
        }

        public ActionResult Sleep()
        {
            // Sleeping is not offered; any caller gets NotSupportedException.
            throw new NotSupportedException();
        }

        [ScheduleableTask("Restart the ARMA3 Server")]
        public void Restart()
        {
            StopApplication(andRestart: true);
        }

        /// <summary>
        /// Stopping or Restarting is recorded first so ApplicationProcess_Exited knows whether to
        /// start again. A graceful "#shutdown" is used when RCON is up, and otherwise the process
        /// is killed, e.g. during the RCON startup delays. When Offline, nothing happens.
        /// </summary>
        public void StopApplication(bool andRestart = false)
        {
            if (State != ApplicationState.Offline)
            {
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                if (rcon?.Connected == true)
                {
                    WriteLine("#shutdown");
                }
                else
                {
                    // No RCON connection (yet) to shut it down with
                    ApplicationProcess?.Kill();
                }
            }
        }

        public void Kill()
        {
            // While updating there is no game process yet, so the steamcmd run is aborted instead.
            if (State == ApplicationState.Updating)
            {
                module.steamcmd.Abort();
            }
            else if (State != ApplicationState.Offline)
            {
                // Always Stopping, never Restarting, so the exit handler will not start the server
                // again after a kill.
                State = ApplicationState.Stopping;
                ApplicationProcess?.Kill();
            }
        }

        /// <summary>
        /// Creates A3Master, A3Files and A3Master/battleye under the install folder, then returns
        /// the steamcmd task without waiting for it. The state stays Updating until
        /// Steamcmd_UpdateProgressChange reports finished or error.
        /// </summary>
        public RunningTask Update()
        {
            State = ApplicationState.Updating;
            string arma3base = System.IO.Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());
            string arma3Profiles = Path.GetFullPath(Path.Combine(arma3base, "A3Master"));
            string arma3Server = Path.GetFullPath(Path.Combine(arma3base, "A3Files"));
            string arma3BePath = Path.GetFullPath(Path.Combine(arma3Profiles, "battleye"));

            Directory.CreateDirectory(arma3Profiles);
            Directory.CreateDirectory(arma3Server);
            Directory.CreateDirectory(arma3BePath);

            return module.steamcmd.UpdateAndInstallApplication(ApplicationName);
        }

        public int MaxUsers => module.settings.Arma3.PlayerLimit;

        public string ApplicationName => "Arma 3";

        public string ModuleName => "Arma3Module";

        public string BaseDirectory {
            get {
                // The install folder is derived from this path, so changing it changes where
                // IsGameServerInstalled and StartGameServer look.
                return module.settings.Arma3.SteamCMDPath;
            }
            set {
                module.settings.Arma3.SteamCMDPath = value;
            }
        }

        public void WriteLine(string message)
        {
            // Messages are dropped silently while Offline or Sleeping, and dropped with a warning
            // while RCON is not connected.
            if(State != ApplicationState.Offline && State != ApplicationState.Sleeping)
            {
                if (rcon?.Connected != true)
                {
                    module.log.Warning($"Unable to send '{message}': RCON is not connected.");
                    return;
                }
                // Sent on the thread pool so the caller never waits on the network; the returned
                // task is not awaited, so send failures are not seen here.
                System.Threading.Tasks.Task.Run(() =>
                {
                    return rcon.SendMessage(message);
                });
            }
        }

        [ScheduleableTask("Send a command to the ARMA3 Server")]
        public void SendMessage(string Message)
        {
            WriteLine(Message);
        }

        public List<SimpleUser> Users { get; private set; }
        [ScheduleableEvent("")]
        public event EventHandler<UserEventArgs> UserJoins;
        [ScheduleableEvent("")]
        public event EventHandler<UserEventArgs> UserLeaves;

        private Dictionary<SupportedOS, string> ServerAppPath {
            get {
                return module.settings.Arma3.Use64Bit ? this.ServerAppPath64Bit : this.ServerAppPath32Bit;
            }
        }

        #region Universal Game Server Functions
        /// <summary>
        /// With Use64Bit on Windows this checks e.g. "./arma3/233780/arma3server_x64.exe".
        /// </summary>
        public bool IsGameServerInstalled()
        {
            string arma3Exe = System.IO.Path.Combine(System.IO.Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString()), ServerAppPath[module.os]);
            module.log.Info($"Checking for server at {arma3Exe}");
            bool ret = File.Exists(arma3Exe);
            module.log.Info(ret ? "File found OK" : "File not found, presumed missing.");
            return ret;
        }

        /// <summary>
        /// The same RCON settings go into both beserver.cfg and beserver_x64.cfg, so whichever
        /// executable runs finds them. bans.txt is rewritten empty on every launch. A write failure
        /// is only logged, and the launch goes on.
        /// </summary>
        private void WriteBEConfig(string BEPath)
        {
            string bEcfg = System.IO.Path.Combine(BEPath, "beserver.cfg");
            string bEcfg_x64 = System.IO.Path.Combine(BEPath, "beserver_x64.cfg");
            string bannedcfg = System.IO.Path.Combine(BEPath, "bans.txt");

            System.IO.Directory.CreateDirectory(BEPath);

            // A Guid in "N" format gives 32 hex digits with no dashes.
            RandomRCONPassword = GenerateRandomPassword();

            try
            {
                var cfg = $"RConPassword {RandomRCONPassword}\nRConPort {module.settings.Arma3.RConPort}\nRConIP 127.0.0.1";
                System.IO.File.WriteAllText(bEcfg, cfg);
                System.IO.File.WriteAllText(bEcfg_x64, cfg);
                System.IO.File.WriteAllText(bannedcfg, string.Empty);
            }
            catch (Exception ex)
            {
                module.log.Warning("Unable to write to BattlEye config.");
                module.log.Warning(ex.Message);
            }
        }

        private void SetupProcess()
        {
            // A new process object is built on every start, with its own handlers attached.
            ApplicationProcess = new AMPProcess();
            string arma3base = System.IO.Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());
            string arma3Profiles = Path.GetFullPath(System.IO.Path.Combine(arma3base, "A3Master"));
            string arma3BePath = Path.GetFullPath(System.IO.Path.Combine(arma3Profiles, "battleye"));

            WriteBEConfig(arma3BePath);

            string arma3Exe = System.IO.Path.Combine(arma3base, ServerAppPath[module.os]);
            // Each entry becomes -key=value. "config" and "cfg" are relative names resolved from
            // the working directory arma3base, which is where StartGameServer writes
            // CONFIG_server.cfg.
            var startOpts = new Dictionary<string, string>()
            {
                {"profiles", arma3Profiles},
                {"bepath", arma3BePath},
                {"port", module.settings.Arma3.Port.ToString()},
                {"ip", module.settings.Arma3.IPBinding},
                {"config", "CONFIG_server.cfg"},
                {"cfg", "basic.cfg"},
                {"world", "empty"},
            };

            if (module.settings.Arma3.ServerMods.Any())
            {
                // Entries that contain a double quote are dropped, because the joined value may be
                // wrapped in quotes below; the rest are joined with ';'.
                startOpts.Add("servermod", string.Join(";",module.settings.Arma3.ServerMods.Where(m => !m.Contains('"'))));
            }

            if (module.settings.Arma3.Mods.Any())
            {
                startOpts.Add("mod", string.Join(";", module.settings.Arma3.Mods.Where(m => !m.Contains('"'))));
            }

            // A value that matches whitespace, ';', ':' or '!' quotes the whole argument. For
            // example, profiles = C:\a3\A3Master contains ':' and becomes
            // "-profiles=C:\a3\A3Master", while port 2302 stays -port=2302.
            var startOptsList = startOpts.Select(f => { return f.Value.IsMatch(@"[\s;:!]") ? $"\"-{f.Key}={f.Value}\"" : $"-{f.Key}={f.Value}";});

            string startOptsString = string.Join(" ", startOptsList);
            

            if (module.settings.Arma3.AutoInit)
            {
                startOptsString += " -autoinit";
            }
            // CustomOpts is appended last, word for word, with no quoting.
            if (!string.IsNullOrWhiteSpace(module.settings.Arma3.CustomOpts))
            {
                startOptsString += " " + module.settings.Arma3.CustomOpts;
            }

            ApplicationProcess.StartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                ErrorDialog = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = arma3base,
                FileName = arma3Exe,
                Arguments = startOptsString
            };
            // Without EnableRaisingEvents, Exited never fires, and the state would never go back
            // to Offline.
            ApplicationProcess.EnableRaisingEvents = true;
            ApplicationProcess.Exited += ApplicationProcess_Exited;

            // Only on Linux is console text read from the process streams; on other systems the
            // console is fed only by RCON packets.
            if (module.os == SupportedOS.Linux)
            {
                ApplicationProcess.OutputDataReceived += (o, e) => { ProcessRconOutput(e.Data); };
                ApplicationProcess.ErrorDataReceived += (o, e) => { ProcessRconOutput(e.Data); };
            }
        }

        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            // Read before the state is overwritten, since Offline erases whether a restart was
            // asked for.
            bool andRestart = State == ApplicationState.Restarting;
            State = ApplicationState.Offline;
            // The list is cleared without raising UserLeaves for the players still in it.
            Users.Clear();
            rcon?.Disconnect();

            if (andRestart)
            {
                Start();
            }
        }

        private string GenerateRandomPassword()
        {
            return Guid.NewGuid().ToString("N");
        }

        public ActionResult StartGameServer()
        {
            // Update returns without waiting for steamcmd, so the executable check below runs
            // straight after the update has begun.
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Updating;
                try
                {
                    Update();
                }
                catch
                {
                    State = ApplicationState.Failed;
                    return ActionResult.FailureReason("Failed to update. Please check AMPs log for more information.");
                }
            }

            State = ApplicationState.Starting;

            string arma3base = System.IO.Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());
            string arma3Exe = Path.Combine(arma3base, ServerAppPath[module.os]);

            if (!File.Exists(arma3Exe))
            {
                State = ApplicationState.Failed;
                module.log.Warning($"{ApplicationName} is not installed");
                return ActionResult.FailureReason("Application not installed");
            }

            // The template is written only when the file is absent, so later changes to
            // ServerName, PlayerLimit or Motd do not reach an existing config.
            string arma3Config = Path.Combine(arma3base, "CONFIG_server.cfg");

            if (!File.Exists(arma3Config))
            {
                // Default config doesn't exist, write a template.
                string cfg = typeof(Arma3App).Assembly.GetManifestResourceStream("Arma3Module.CONFIG_server.cfg").ReadToEnd();

                // Each MOTD line becomes a tab-indented quoted string, joined with commas, e.g.
                // "Welcome to ARMA 3" and "Powered by AMP" give \t"Welcome to ARMA 3",\t"Powered
                // by AMP".
                string motdHandled = string.Join(",", module.settings.Arma3.Motd.Split(Environment.NewLine).Select(l => $"\t\"{l}\"").ToArray());
                // The template is merged against the property names of this anonymous object.
                string configReplace = cfg.MergeMembersIntoFormat(new
                {
                    ServerName = module.settings.Arma3.ServerName,
                    AdminPassword = module.settings.Arma3.AdminPassword,
                    PlayerLimit = module.settings.Arma3.PlayerLimit,
                    VonEnabled = 1,
                    VonCanSpeak = module.settings.Arma3.EnableVoiceChat ? 0 : 1,
                    Motd = motdHandled,
                });

                System.IO.File.WriteAllText(arma3Config, configReplace);
                module.log.Debug("Writing first version of server config");
            }

            // SetupProcess must come before Start, because it writes the BattlEye config and
            // password the server reads at launch.
            SetupProcess();
            ApplicationProcess.Start();

            // Linux reads from the streams in parallel
            if (module.os == SupportedOS.Linux)
            {
                // Asynchronous reading can begin only after Start, and only on Linux, where the
                // data handlers are attached.
                ApplicationProcess.BeginOutputReadLine();
                ApplicationProcess.BeginErrorReadLine();
            }

            // SetupRCON runs synchronously until its first await and then returns, so
            // PreparingForLaunch below is set before its state check runs. With
            // RCONConnectionDelay at 0, Task.Delay(0) completes at once, the check sees Starting,
            // and RCON is never set up.
            SetupRCON();
            State = ApplicationState.PreparingForLaunch;

            return ActionResult.Success;
        }

        private async void SetupRCON()
        {
            // If we don't wait until the game starts up, we will receive a permanent bugged state for RCON.
            // Because of this bug, we will wait until output text has settled down, but ARMA sometimes
            // pauses during server init, which lasts a few seconds.
            await Task.Delay(module.settings.Arma3.RCONConnectionDelay);

            // A stop, kill or exit during the wait changes the state, and RCON setup is then
            // skipped.
            if(State != ApplicationState.PreparingForLaunch)
            {
                module.log.Warning($"Tried to start RCON but server is not in the correct state (Server is in {State} state, expected 'Starting')");
                return;
            }

            try
            {
                rcon = new global::RCONPlugin.BattlEyeClient(null);
                rcon.DataReceived += Rcon_DataReceived;

                var currentStartupCancel = new CancellationTokenSource();

                // Connect with a delay. ARMA 3 does the most bizare things.
                await Task.Delay(15000);
                await rcon.Connect(IPAddress.Loopback, module.settings.Arma3.RConPort, RandomRCONPassword, currentStartupCancel.Token);

                int connectionChecks = 0;
                // Polls every 5 s at most 1440 times: 1440 × 5 s = 7200 s.
                while (!rcon.StartupCheck && connectionChecks < 1440) // Basically 2 hours. :)
                {
                    await Task.Delay(5000);
                    if (currentStartupCancel.IsCancellationRequested)
                    {
                        module.log.Debug("Cancelled RCON setup due to cancellation.");
                        return;
                    }
                    connectionChecks++;
                }

                if (connectionChecks >= 1440)
                {
                    module.log.Warning("RCON connection failed, console write unavailable.");
                }
                else
                {
                    module.log.Info("RCON connection successful.");
                }

                // Running is set whether or not RCON came up, but only if nothing else changed the
                // state during the waits.
                if (State == ApplicationState.PreparingForLaunch)
                    State = ApplicationState.Running;
            }catch(Exception ex)
            {
                module.log.Warning("RCON connection error, console write unavailable.");
                module.log.Warning(ex.Message);
                if (State == ApplicationState.PreparingForLaunch)
                    State = ApplicationState.Running;
            }
        }

        /// <summary>
        /// Called twice per ModuleMain.Tick to keep the RCON session active.
        /// </summary>
        public async Task Ping()
        {
            // Only ever ping when the server is listed as running. During preperation for launch it will time out.
            if (State == ApplicationState.Running)
            {
                // Ping doesn't elicit a response a response ARMA 3 understands.
                await rcon.SendMessage(string.Empty);
            }
        }

        private void Rcon_DataReceived(object sender, BattlEyePacket e)
        {
            // Packets with an empty body, such as replies to Ping's empty message, are not shown.
            if(!string.IsNullOrEmpty(e.Body))
            {
                ProcessRconOutput(e.Body);
            }
        }

        /// <summary>
        /// Each line goes to the base class's ProcessOutput first; only when that returns false is
        /// it stored as a console entry and written to the log.
        /// </summary>
        private void ProcessRconOutput(string output)
        {
            var logEntry = new ConsoleEntry
            {
                Contents = output,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow,
            };

            // Don't log event entries.
            if (!ProcessOutput(output))
            {
                AddConsoleEntry(logEntry);
                module.log.ConsoleOutput(output);
            }
        }

        #endregion

        #region ARMA 3 Events
        [MessageHandler(@"^Player #(\d+) (.+) \((.+?):(\d+)\) connected$", 0, System.Text.RegularExpressions.RegexOptions.Compiled)]
        internal bool PlayerJoin(Match match)
        {
            var sessionId = match.Groups[1].Value;
            var playerName = match.Groups[2].Value;
            var ip = IPAddress.Parse(match.Groups[3].Value);
            var port = Convert.ToInt32(match.Groups[4].Value);

            // Check the user isn't already connected.
            // ARMA 3 sometimes spews out extra events for reasons unknown.
            var existingUser = Users.Where(u => u.SessionID == sessionId).FirstOrDefault();
            if(existingUser != null)
            {
                return false;
            }

            var thisUser = new SimpleUser
            {
                SessionID = sessionId,
                JoinTime = DateTime.UtcNow,
                Name = playerName,
                RemoteEndpoint = new IPEndPoint(ip, port)
            };
            Users.Add(thisUser);
            return false;
        }

        [MessageHandler(@"^Verified GUID \(([0-9a-f]+)\) of player #(\d+) (.+?)$", 0, System.Text.RegularExpressions.RegexOptions.Compiled)]
        internal bool PlayerGuid(Match match)
        {
            // This is bizzare - ARMA 3 seems to always emit a join event... twice?
            // first it seems to emit it without the GUID, then it emits it with a valid GUID.
            // so I actually _need_ to trigger a join event from here, to send the valid GUID event -
            // - in the meantime each "Join" event needs to be cached atomically.
            var id = match.Groups[1].Value;
            // Group 2 is the session number that PlayerJoin stored, which links this line to that
            // user.
            var sessionId = match.Groups[2].Value;

            var user = Users.Where(u => u.SessionID == sessionId).FirstOrDefault();
            // If PlayerJoin never recorded the session, there is no user to give the GUID to, so
            // true is returned.
            if (user == null)
            {
                return true;
            }

            // WebMethods looks users up by this Id, so a player can be kicked or banned only after
            // this line has been seen.
            user.Id = id;
            UserJoins.InvokeSafe(this, new UserEventArgs(user));

            return false;
        }


        /// <summary>
        /// "Player #3 Bob disconnected" removes session "3" and raises UserLeaves; an unknown
        /// session returns true and raises nothing.
        /// </summary>
        [MessageHandler(@"^Player #(\d+) (.+?) disconnected$", 0, System.Text.RegularExpressions.RegexOptions.Compiled)]
        internal bool PlayerLeave(Match match)
        {
            var sessionId = match.Groups[1].Value;

            var user = Users.Where(u => u.SessionID == sessionId).FirstOrDefault();
            if (user == null)
            {
                return true;
            }

            Users.Remove(user);
            UserLeaves.InvokeSafe(this, new UserEventArgs(user));
            return false;
        }
        #endregion
    }
}
