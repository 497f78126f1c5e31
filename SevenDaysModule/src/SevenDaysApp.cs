/*
 * Runs the game's dedicated server under the host through one State value that every step reads
 * and sets. Update installs through the SteamCMD helper and can then chain extra downloads
 * (InstallUMod). Start writes serverconfig.xml from the settings, launches the process and
 * connects a telnet console, moving from Starting through PreparingForLaunch to Running. Stop and
 * restart send "shutdown" over telnet, or kill the process when no console is connected. The
 * Exited handler returns the state to Offline and may start again. Timestamped output lines go to
 * message handlers that track players in Users, and PostInit must run before Update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ModuleShared;
using RCONPlugin;

namespace SevenDaysModule
{
    [AMPDependency("steamcmdplugin")]
    public class SevenDaysApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        private readonly ModuleMain module;
        TelnetClient telnet;
        /// <summary>
        /// Steam app ID; it is also the name of the server's subfolder under SteamCMDPath (see
        /// ServerPath).
        /// </summary>
        readonly int AppID = 294420;
        /// <summary>
        /// Executable path relative to ServerPath; an OS without an entry makes the indexer throw
        /// KeyNotFoundException in IsGameServerInstalled and SetupProcess.
        /// </summary>
        readonly Dictionary<SupportedOS, string> ServerAppPath = new Dictionary<SupportedOS, string>() { { SupportedOS.Windows, "7DaysToDieServer.exe" }, { SupportedOS.Linux, "7DaysToDieServer.x86_64" } };
        // Settings of the module itself, not written into serverconfig.xml
        readonly string[] ModuleSettings = { nameof(SevenDaysConfig.ServerConfig.SteamCMDPath), nameof(SevenDaysConfig.ServerConfig.SuppressGarbage), nameof(SevenDaysConfig.ServerConfig.CustomTelnetPassword), nameof(SevenDaysConfig.ServerConfig.RestartOnFailure) };
        /// <summary>
        /// Matches a line shaped like "YYYY-MM-DDThh:mm:ss 12.345 INF text"; group 1 captures just
        /// "text".
        /// </summary>
        static readonly Regex LogLine = new Regex(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d \d+\.\d+ [A-Z]{3} (.*)$", RegexOptions.Compiled);

        /// <summary>
        /// Set by WriteServerConfig on each start and used by SetupTelnet to log in, so the config
        /// must be written before telnet connects.
        /// </summary>
        private string TelnetPassword = "";

        public SevenDaysApp(ModuleMain module) : base(null)
        {
            this.module = module;
            Users = new List<SimpleUser>();
        }

        internal void PostInit()
        {
            module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo(this.AppID);
            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
        }

        private void Steamcmd_UpdateProgressChange(object sender, steamcmdplugin.Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            // With UMod to install, the update ends after it (InstallUMod)
            if (e.Finished && !module.settings.Updates.InstallUMod)
            {
                // If Finished and Error are both set while InstallUMod is off, this branch runs
                // first, so the state becomes Offline rather than Failed.
                State = ApplicationState.Offline;
            }
            else if (e.Error)
            {
                // With InstallUMod on, Finished alone leaves the state at Updating; InstallUMod
                // sets the final state.
                State = ApplicationState.Failed;
            }
        }

        /// <summary>
        /// Example: SteamCMDPath "./data" gives the full path of "./data/294420".
        /// </summary>
        private string ServerPath => Path.GetFullPath(Path.Combine(module.settings.Server.SteamCMDPath, AppID.ToString()));

        [ScheduleableTask("Start the 7 Days to Die Server")]
        public ActionResult Start()
        {
            return StartGameServer();
        }

        [ScheduleableTask("Stop the 7 Days to Die Server")]
        public void Stop()
        {
            StopApplication();
        }

        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }

        [ScheduleableTask("Restart the 7 Days to Die Server")]
        public void Restart()
        {
            StopApplication(andRestart: true);
        }

        public void StopApplication(bool andRestart = false)
        {
            // Calling this while Offline does nothing.
            if (State != ApplicationState.Offline)
            {
                // Restarting makes ApplicationProcess_Exited call Start again once the process
                // ends.
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                if (telnet?.Connected == true)
                {
                    // The server exits on its own after "shutdown", which fires the Exited
                    // handler.
                    WriteLine("shutdown");
                }
                else
                {
                    // No telnet console (yet) to shut it down with
                    ApplicationProcess?.Kill();
                }
            }
        }

        public void Kill()
        {
            if (State == ApplicationState.Updating)
            {
                // During an update only SteamCMD is stopped; the progress handler or InstallUMod
                // then sets the state.
                module.steamcmd.Abort();
            }
            else if (State != ApplicationState.Offline)
            {
                // Stopping stops the Exited handler from warning or restarting, even with
                // RestartOnFailure on.
                State = ApplicationState.Stopping;
                ApplicationProcess?.Kill();
            }
        }

        public RunningTask Update()
        {
            // Set first, because Kill checks for Updating to choose abort over killing the
            // process.
            State = ApplicationState.Updating;
            Directory.CreateDirectory(ServerPath);
            // Null selects the default branch; otherwise the experimental beta branch is
            // installed.
            module.steamcmd.Beta = module.settings.Updates.UseExperimentalBeta ? "latest_experimental" : null;
            var update = module.steamcmd.UpdateAndInstallApplication(ApplicationName);
            if (!module.settings.Updates.InstallUMod)
            {
                // Without the extra downloads, the caller gets the SteamCMD task itself and
                // Steamcmd_UpdateProgressChange sets the final state.
                return update;
            }

            var task = module.taskmgr.CreateTask("Installing UMod", "Downloading UMod and its compiler");
            // Not awaited: it runs in the background and ends the task it is given, so Update
            // returns at once.
            InstallUMod(update, task);
            return task;
        }

        private async Task InstallUMod(RunningTask update, RunningTask task)
        {
            await update.WaitForCompletionAsync();
            var urls = module.settings.Updates;
            // A failed SteamCMD update carries its reason through and skips both downloads.
            string error = update.State == TaskState.Failed ? update.Reason : null;
            try
            {
                var umodZip = Path.Combine(ServerPath, "UMod.zip");
                // The assignment inside the condition keeps the download's failure reason;
                // extraction runs only after both the update and the download succeed.
                if (error == null && (error = await Download(urls.UModDownloadURL, umodZip, "UMod")) == null)
                {
                    // Overwrites existing files in the server folder, then removes the archive.
                    ZipFile.ExtractToDirectory(umodZip, ServerPath, true);
                    File.Delete(umodZip);
                    // The file is named after the last segment of the URL path, for example a path
                    // of "/dl/tool" gives ServerPath/tool.
                    var compiler = Path.Combine(ServerPath, Path.GetFileName(new Uri(urls.UModCompilerURL).AbsolutePath));
                    if ((error = await Download(urls.UModCompilerURL, compiler, "UMod compiler")) == null && !OperatingSystem.IsWindows())
                    {
                        // Adds execute permission for user, group and others so the compiler can
                        // be run on Unix-like systems.
                        File.SetUnixFileMode(compiler, File.GetUnixFileMode(compiler) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from extraction, deletion or URI parsing become the error text, so
                // the task ends Failed.
                error = ex.Message;
            }

            if (error != null)
            {
                module.log.Warning($"Unable to install UMod: {error}");
            }
            // With InstallUMod on, this is the only place the whole update sets its final state.
            State = error != null ? ApplicationState.Failed : ApplicationState.Offline;
            task.End(error != null ? TaskState.Failed : TaskState.Completed, error);
        }

        private async Task<string> Download(string url, string file, string name)
        {
            // Each download gets its own task; the method returns the failure reason, or null on
            // success.
            var download = module.taskmgr.CreateTask($"Downloading {name}", url);
            await Utilities.DownloadFileWithProgressAsync(url, file, download);
            return download.State == TaskState.Failed ? download.Reason : null;
        }

        public int MaxUsers => module.settings.Server.ServerMaxPlayerCount;

        public string ApplicationName => "7 Days to Die";

        public string ModuleName => "SevenDaysModule";

        public string BaseDirectory {
            get {
                return module.settings.Server.SteamCMDPath;
            }
            set {
                module.settings.Server.SteamCMDPath = value;
            }
        }

        public void WriteLine(string message)
        {
            // While Offline or Sleeping, the message is dropped without a warning.
            if (State != ApplicationState.Offline && State != ApplicationState.Sleeping)
            {
                if (telnet?.Connected != true)
                {
                    module.log.Warning($"Unable to send '{message}': the telnet console is not connected.");
                    return;
                }
                // Sent on the thread pool; the caller doesn't wait for the send.
                System.Threading.Tasks.Task.Run(() =>
                {
                    return telnet.SendMessage(message);
                });
            }
        }

        [ScheduleableTask("Send a command to the 7 Days to Die Server")]
        public void SendMessage(string Message)
        {
            WriteLine(Message);
        }

        public List<SimpleUser> Users { get; private set; }
        [ScheduleableEvent("")]
        public event EventHandler<UserEventArgs> UserJoins;
        [ScheduleableEvent("")]
        public event EventHandler<UserEventArgs> UserLeaves;

        public bool IsGameServerInstalled()
        {
            string serverExe = Path.Combine(ServerPath, ServerAppPath[module.os]);
            module.log.Info($"Checking for server at {serverExe}");
            bool ret = File.Exists(serverExe);
            module.log.Info(ret ? "File found OK" : "File not found, presumed missing.");
            return ret;
        }

        private void WriteServerConfig(string configFile)
        {
            var server = module.settings.Server;
            // Without a custom password, each start makes a new one of 32 hex digits (Guid format
            // "N" has no hyphens).
            TelnetPassword = string.IsNullOrEmpty(server.CustomTelnetPassword) ? Guid.NewGuid().ToString("N") : server.CustomTelnetPassword;

            var properties = new XElement("ServerSettings");
            // Each public instance field of ServerConfig, except the four names in ModuleSettings,
            // becomes one property named after the field.
            foreach (var field in typeof(SevenDaysConfig.ServerConfig).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !ModuleSettings.Contains(f.Name)))
            {
                // The TelnetPassword field is replaced by the password chosen above, so the server
                // and SetupTelnet use the same one.
                object value = field.Name == nameof(server.TelnetPassword) ? TelnetPassword : field.GetValue(server);
                // Enums marked WriteAsString are written by name, other enums as their integer,
                // bools in lowercase, and everything else with the invariant culture (1.5 stays
                // "1.5").
                string text = value switch
                {
                    Enum e when e.GetType().GetCustomAttribute<WriteAsStringAttribute>() != null => e.ToString(),
                    Enum e => Convert.ToInt32(e).ToString(),
                    bool b => b ? "true" : "false",
                    _ => Convert.ToString(value, CultureInfo.InvariantCulture)
                };
                properties.Add(new XElement("property", new XAttribute("name", field.Name), new XAttribute("value", text ?? "")));
            }

            // Overwrites the file with an XML declaration followed by the ServerSettings element.
            File.WriteAllText(configFile, "<?xml version=\"1.0\"?>\n" + properties.ToString());
        }

        private void SetupProcess()
        {
            // A new process object per start; SetupTelnet compares against it to tell whether its
            // launch is still current.
            ApplicationProcess = new AMPProcess();
            ApplicationProcess.StartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                ErrorDialog = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = ServerPath,
                FileName = Path.Combine(ServerPath, ServerAppPath[module.os]),
                Arguments = "-configfile=serverconfig.xml -quit -batchmode -nographics -dedicated"
            };
            // Without EnableRaisingEvents, .NET never raises Exited and the state would stay
            // Running after the server ends.
            ApplicationProcess.EnableRaisingEvents = true;
            ApplicationProcess.Exited += ApplicationProcess_Exited;
            // Both stdout and stderr go through the same parser; the null Data sent at end of
            // stream is ignored there.
            ApplicationProcess.OutputDataReceived += (o, e) => { ProcessServerOutput(e.Data); };
            ApplicationProcess.ErrorDataReceived += (o, e) => { ProcessServerOutput(e.Data); };
        }

        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            // Example: a crash while Running with RestartOnFailure on restarts the server; an exit
            // after Stop or Kill never does.
            bool andRestart = State == ApplicationState.Restarting || (module.settings.Server.RestartOnFailure && State != ApplicationState.Stopping);
            if (State != ApplicationState.Restarting && State != ApplicationState.Stopping)
            {
                module.log.Warning($"{ApplicationName} stopped unexpectedly");
            }
            telnet?.Disconnect();
            State = ApplicationState.Offline;
            // Users are cleared without raising UserLeaves for them.
            Users.Clear();

            if (andRestart)
            {
                Start();
            }
        }

        public ActionResult StartGameServer()
        {
            if (!IsGameServerInstalled())
            {
                try
                {
                    // Starts an install in the background but still reports failure; the server
                    // has to be started again after the update ends.
                    Update();
                }
                catch
                {
                    // Only exceptions thrown while Update is setting up are caught here.
                    State = ApplicationState.Failed;
                    return ActionResult.FailureReason("Failed to update. Please check AMPs log for more information.");
                }

                module.log.Warning($"{ApplicationName} is not installed");
                return ActionResult.FailureReason("Application not installed");
            }

            State = ApplicationState.Starting;
            // Must come before the process starts, since the server reads this file and
            // SetupTelnet needs the password it sets.
            WriteServerConfig(Path.Combine(ServerPath, "serverconfig.xml"));
            SetupProcess();
            ApplicationProcess.Start();
            ApplicationProcess.BeginOutputReadLine();
            ApplicationProcess.BeginErrorReadLine();

            // SetupTelnet keeps retrying only while the state stays PreparingForLaunch.
            State = ApplicationState.PreparingForLaunch;
            // async void and not awaited, so Start returns Success before the console is
            // connected.
            SetupTelnet(ApplicationProcess);

            return ActionResult.Success;
        }

        private async void SetupTelnet(AMPProcess process)
        {
            // The telnet console opens a while after the server starts: try until it answers or the server is gone.
            telnet = new TelnetClient(module.log);
            telnet.RConDataReceived += Telnet_DataReceived;
            // Stops when the launch is stopped or has exited, or when a newer process has replaced
            // this one after a restart.
            while (State == ApplicationState.PreparingForLaunch && ApplicationProcess == process)
            {
                try
                {
                    await telnet.Connect(IPAddress.Loopback, module.settings.Server.TelnetPort, TelnetPassword, CancellationToken.None);
                    if (telnet.Connected)
                    {
                        module.log.Info("Telnet connection successful.");
                    }
                    else
                    {
                        // A failed login still ends the retries and marks the server Running;
                        // WriteLine then refuses to send.
                        module.log.Warning("Telnet login failed, console write unavailable.");
                    }

                    // Checked again because a stop or exit may have changed the state during the
                    // await.
                    if (State == ApplicationState.PreparingForLaunch)
                    {
                        State = ApplicationState.Running;
                    }
                    return;
                }
                catch (Exception)
                {
                    // Connection errors, such as the port not being open yet, are retried every 2
                    // seconds.
                    await Task.Delay(2000);
                }
            }
        }

        private void Telnet_DataReceived(object sender, IRconPacket e)
        {
            // Log lines also arrive on the server's output; only command replies are shown from here.
            if (!string.IsNullOrWhiteSpace(e.Body) && !LogLine.IsMatch(e.Body))
            {
                InjectOuput("Console", e.Body);
            }
        }

        private void ProcessServerOutput(string output)
        {
            // Null marks the end of a redirected stream.
            if (output == null)
            {
                return;
            }

            var logLine = LogLine.Match(output);
            // With SuppressGarbage on, lines without the timestamp prefix are dropped entirely.
            if (!logLine.Success && module.settings.Server.SuppressGarbage)
            {
                return;
            }

            string message = logLine.Success ? logLine.Groups[1].Value : output;
            // Untimestamped lines skip ProcessOutput; a timestamped line is shown unless
            // ProcessOutput returns true.
            if (!logLine.Success || !ProcessOutput(message))
            {
                AddConsoleEntry(new ConsoleEntry
                {
                    Contents = message,
                    Source = "Console",
                    Type = "Console",
                    Timestamp = DateTime.UtcNow,
                });
                module.log.ConsoleOutput(message);
            }
        }

        #region 7 Days to Die Events
        /// <summary>
        /// Group 1 is the entity ID, group 2 the platform ID and group 3 the player name; returning
        /// false keeps the line on the console.
        /// </summary>
        [MessageHandler(@"^PlayerSpawnedInWorld \(reason: .*?\): EntityID=(-?\d+), PltfmId='(.*?)', CrossId='.*?', OwnerID='.*?', PlayerName='(.*)'$", 0, RegexOptions.Compiled)]
        internal bool PlayerJoin(Match match)
        {
            var sessionId = match.Groups[1].Value;

            // Spawns after death or teleport come from players already here.
            if (Users.Any(u => u.SessionID == sessionId))
            {
                return false;
            }

            var user = new SimpleUser
            {
                SessionID = sessionId,
                Id = match.Groups[2].Value,
                Name = match.Groups[3].Value,
                JoinTime = DateTime.UtcNow,
            };
            Users.Add(user);
            UserJoins.InvokeSafe(this, new UserEventArgs(user));
            return false;
        }

        [MessageHandler(@"^Player disconnected: EntityID=(-?\d+),", 0, RegexOptions.Compiled)]
        internal bool PlayerLeave(Match match)
        {
            // Entity IDs not in Users are ignored, for example a player who left before spawning.
            var user = Users.Where(u => u.SessionID == match.Groups[1].Value).FirstOrDefault();
            if (user == null)
            {
                return false;
            }

            Users.Remove(user);
            UserLeaves.InvokeSafe(this, new UserEventArgs(user));
            return false;
        }
        #endregion
    }
}
