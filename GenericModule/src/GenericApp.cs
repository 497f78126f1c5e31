/*
 * Runs a configured external server process and tracks its state, console output, users and sleep.
 * Start may first run pre-start SteamCMD stages, then StartProcess launches the executable with
 * redirected I/O. Each output line is matched against the configured patterns to mark the server
 * running or to add or remove users. Stopping sends the exit string or kills the process tree, and
 * the Exited handler then hands over to UniversalSleep, restarts, or goes Offline. Wakeups call
 * Start again, and Update runs either a provider or the update stages, then sets the state to
 * Offline or Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ModuleShared;
using static GenericModule.GenericModuleConfig;

namespace GenericModule
{
	[AMPDependency("steamcmdplugin")]
	public class GenericApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
	{
		private readonly ModuleMain module;
		/// <summary>
		/// SetupHandlers builds a new list and swaps it in rather than editing this one, so a
		/// ProcessLine loop already iterating keeps the list it started with.
		/// </summary>
		private List<(Regex regex, Action<Match> handler)> handlers = new List<(Regex, Action<Match>)>();
		private UniversalSleep sleep;
		/// <summary>
		/// Set by Sleep and read once by the Exited handler, which clears it, to tell a sleep
		/// request from an ordinary stop.
		/// </summary>
		private bool sleepRequested;
		/// <summary>
		/// Serialises wakeup handling so two wakeup events cannot both call Start.
		/// </summary>
		private readonly object sleepLock = new object();
		/// <summary>
		/// Set only when Update runs the stages itself; ProgressChange writes into it, and it is
		/// cleared when the update task ends.
		/// </summary>
		private RunningTask updateTask;

		public GenericApp(ModuleMain module) : base(null)
		{
			this.module = module;
			Users = new List<SimpleUser>();
			SetupHandlers();
		}

		internal IUpdateProvider UpdateProvider { get; set; }

		internal Task SetupHandlers()
		{
			var console = module.settings.Console;
			var result = new List<(Regex, Action<Match>)>();
			void Add(string pattern, Action<Match> handler)
			{
				// Empty patterns are skipped, so with no AppReadyRegex there is no ready handler,
				// and StartProcess marks the server ready at once instead.
				if (!string.IsNullOrWhiteSpace(pattern))
					result.Add((new Regex(pattern, RegexOptions.Compiled), handler));
			}
			// Order matters, because ProcessLine stops at the first match: a line matching both
			// the ready and join patterns only counts as ready.
			Add(console.AppReadyRegex, ServerReady);
			Add(console.UserJoinRegex, UserJoin);
			Add(console.UserLeaveRegex, UserLeave);
			handlers = result;
			return Task.CompletedTask;
		}

		internal void ProgressChange(object sender, steamcmdplugin.Steamcmdhelper.UpdateProgressChangedEventArgs e)
		{
			// Error reports and progress arriving outside an update task are ignored; the cast
			// truncates, so 42.7 becomes 42.
			if (updateTask != null && !e.Error)
				updateTask.ProgressPercent = (int)e.Progress;
		}

		[ScheduleableTask("Start the server")]
		public ActionResult Start()
		{
			// A sleeping server is woken by stopping its sleep listener and treating it as
			// Offline, so the normal start checks then pass.
			if (State == ApplicationState.Sleeping)
			{
				sleep.Stop();
				State = ApplicationState.Offline;
			}
			if (State != ApplicationState.Offline && State != ApplicationState.Failed)
				return ActionResult.FailureReason($"The server can't be started while it is {State}.");

			// Starting is set before any pre-start stages run, so a second Start call made
			// meanwhile is refused.
			State = ApplicationState.Starting;
			if (module.settings.App.PreStartStages.Any())
			{
				// The stages run in the background, so Success here only means the start was
				// accepted; a failed or faulted stage later leaves the state Failed.
				RunStages(module.settings.App.PreStartStages).ContinueWith(t => {
					if (t.IsCompletedSuccessfully && t.Result)
						StartProcess();
					else
						State = ApplicationState.Failed;
				});
				return ActionResult.Success;
			}
			return StartProcess();
		}

		[ScheduleableTask("Stop the server")]
		public void Stop()
		{
			if (State == ApplicationState.Sleeping)
			{
				sleep.Stop();
				State = ApplicationState.Offline;
				return;
			}
			StopApplication();
		}

		[ScheduleableTask("Restart the server")]
		public void Restart()
		{
			StopApplication(andRestart: true);
		}

		[ScheduleableTask("Put the server to sleep")]
		public ActionResult Sleep()
		{
			if (sleep == null || !sleep.IsAvailable)
				return ActionResult.FailureReason("Sleep is not available for this server.");
			if (State != ApplicationState.Running)
				return ActionResult.FailureReason("Only a running server can sleep.");
			sleepRequested = true;
			// The process is stopped the normal way; ApplicationProcess_Exited then sees
			// sleepRequested and tries to sleep instead of going Offline.
			StopApplication();
			return ActionResult.Success;
		}

		public void StopApplication(bool andRestart = false)
		{
			// With no process, or one that has already exited, nothing happens and the state is
			// left as it is.
			if (ApplicationProcess == null || ApplicationProcess.HasExited)
				return;
			State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
			// With no ExitString the whole process tree is killed at once; otherwise the string is
			// written to stdin, and the state stays Stopping or Restarting until the process
			// exits.
			if (string.IsNullOrEmpty(module.settings.App.ExitString))
				ApplicationProcess.Kill(true);
			else
				WriteLine(module.settings.App.ExitString);
		}

		public void Kill()
		{
			// During an update, Kill aborts the SteamCMD operation rather than touching the server
			// process.
			if (State == ApplicationState.Updating)
			{
				module.steam?.Abort();
			}
			else if (ApplicationProcess != null && !ApplicationProcess.HasExited)
			{
				State = ApplicationState.Stopping;
				ApplicationProcess.Kill(true);
			}
		}

		public RunningTask Update()
		{
			State = ApplicationState.Updating;
			RunningTask task;
			if (UpdateProvider != null)
			{
				// A provider's task is used as it is; updateTask stays null, so ProgressChange
				// reports nothing for it.
				task = UpdateProvider.Update(module.Backing, module.settings);
			}
			else
			{
				task = updateTask = module.taskManager.CreateTask($"Updating {ApplicationName}", "Running the update stages");
				// The task ends Completed only if every stage succeeded; otherwise its reason is
				// the inner exception's message or "An update stage failed.".
				RunStages(module.settings.App.UpdateSources).ContinueWith(t => task.End(t.IsCompletedSuccessfully && t.Result ? TaskState.Completed : TaskState.Failed,
					t.IsFaulted ? t.Exception.InnerException.Message : t.Result ? null : "An update stage failed."));
			}
			// However the update ran, the state leaves Updating when the task ends: Failed if the
			// task failed, else Offline.
			task.WaitForCompletionAsync().ContinueWith(_ => {
				updateTask = null;
				State = task.State == TaskState.Failed ? ApplicationState.Failed : ApplicationState.Offline;
			});
			return task;
		}

		private async Task<bool> RunStages(IEnumerable<UpdateStage> stages)
		{
			foreach (var stage in stages)
			{
				// The first stage that cannot run or fails makes the loop return false, and later
				// stages are skipped; an empty list returns true.
				if (module.steam == null)
				{
					module.log.Warning($"Update stage {stage.UpdateStageName} needs SteamCMD, which is not available.");
					return false;
				}
				if (!int.TryParse(stage.UpdateSourceData, out int appId))
				{
					module.log.Warning($"Update stage {stage.UpdateStageName} has no Steam app ID.");
					return false;
				}
				module.steam.CurrentApp = module.steam.GetAppInfo(appId);
				var task = module.steam.UpdateAndInstallApplication(ApplicationName);
				await task.WaitForCompletionAsync();
				if (task.State == TaskState.Failed)
				{
					module.log.Warning($"Update stage {stage.UpdateStageName} failed: {task.Reason}");
					return false;
				}
			}
			return true;
		}

		public int MaxUsers => module.settings.App.MaxUsers;

		public string ApplicationName => "Generic Server";

		public string ModuleName => "GenericModule";

		public string BaseDirectory {
			get => module.settings.App.BaseDirectory;
			set => module.settings.App.BaseDirectory = value;
		}

		public void WriteLine(string message)
		{
			if (ApplicationProcess != null && !ApplicationProcess.HasExited && State != ApplicationState.Sleeping)
				ApplicationProcess.StandardInput.WriteLine(message);
		}

		public List<SimpleUser> Users { get; private set; }
		[ScheduleableEvent("A user joins the server")]
		public event EventHandler<UserEventArgs> UserJoins;
		[ScheduleableEvent("A user leaves the server")]
		public event EventHandler<UserEventArgs> UserLeaves;

		private string ExecutablePath {
			get {
				// With no entry for this OS, exe stays null, so ExecutablePath is null. For
				// example, BaseDirectory "./generic/" with "bin/server" gives the full path of
				// ./generic/bin/server.
				module.settings.App.Executable.TryGetValue(module.platform.OS, out var exe);
				return string.IsNullOrWhiteSpace(exe) ? null : Path.GetFullPath(Path.Combine(BaseDirectory, module.settings.App.GetTemplatedValue(exe, module.platform.OS)));
			}
		}

		public bool IsGameServerInstalled()
		{
			// False when no executable is configured for this OS or it is not under BaseDirectory,
			// even though StartProcess can still launch a name found on the PATH.
			return ExecutablePath != null && File.Exists(ExecutablePath);
		}

		private ActionResult StartProcess()
		{
			var app = module.settings.App;
			var os = module.platform.OS;
			if (ExecutablePath == null)
			{
				State = ApplicationState.Failed;
				return ActionResult.FailureReason($"No executable is configured for {os}.");
			}

			// The templated CommandLineArgs come first, then one formatted parameter per setting
			// marked IncludeInCommandLine, and blank parts are dropped. For example, "-nographics"
			// with the format "-{0} {1}" and a port setting of 27015 gives "-nographics -port
			// 27015".
			var commandLine = module.DynamicSettingSpecs.Where(s => s.IncludeInCommandLine)
				.Select(s => string.Format(app.CommandLineParameterFormat, s.ParamFieldName, app.GetValue(s, os)))
				.Prepend(app.GetTemplatedValue(app.CommandLineArgs, os))
				.Where(a => !string.IsNullOrWhiteSpace(a));

			ApplicationProcess = new AMPProcess();
			ApplicationProcess.StartInfo = new ProcessStartInfo
			{
				RedirectStandardOutput = true,
				RedirectStandardInput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = Path.GetFullPath(Path.Combine(BaseDirectory, app.GetTemplatedValue(app.WorkingDir, os))),
				//Not in BaseDirectory: found on the PATH
				FileName = File.Exists(ExecutablePath) ? ExecutablePath : app.GetTemplatedValue(app.Executable[os], os),
				Arguments = string.Join(" ", commandLine),
			};
			// Exited is only raised when EnableRaisingEvents is true.
			ApplicationProcess.EnableRaisingEvents = true;
			ApplicationProcess.Exited += ApplicationProcess_Exited;
			// Both stdout and stderr feed ProcessLine, and these callbacks arrive on threads other
			// than the caller's.
			ApplicationProcess.OutputDataReceived += (o, e) => ProcessLine(e.Data);
			ApplicationProcess.ErrorDataReceived += (o, e) => ProcessLine(e.Data);

			module.log.Activity($"Starting {ApplicationProcess.StartInfo.FileName} {ApplicationProcess.StartInfo.Arguments}");
			try
			{
				ApplicationProcess.Start();
			}
			catch (Exception ex)
			{
				// Cleared so that StopApplication, Kill and WriteLine see no process.
				ApplicationProcess = null;
				State = ApplicationState.Failed;
				module.log.Warning($"Unable to start {ApplicationName}: {ex.Message}");
				// Any start exception is reported as "Application not installed", and the actual
				// message goes only to the log.
				return ActionResult.FailureReason("Application not installed");
			}
			// Asynchronous reading can only begin once the process has started with redirected
			// streams.
			ApplicationProcess.BeginOutputReadLine();
			ApplicationProcess.BeginErrorReadLine();

			// The sleep listener is rebuilt on every start, so current settings apply.
			SetupSleep();
			if (string.IsNullOrWhiteSpace(module.settings.Console.AppReadyRegex))
				ServerReady(null);
			return ActionResult.Success;
		}

		private void ApplicationProcess_Exited(object sender, EventArgs e)
		{
			((Process)sender).WaitForExit();
			// Read before anything below changes the state, since the restart at the end depends
			// on it.
			bool andRestart = State == ApplicationState.Restarting;
			// Takes the same lock as UserJoin and UserLeave, which run on the output threads.
			lock (Users) { Users.Clear(); }

			if (sleepRequested)
			{
				sleepRequested = false;
				var result = sleep.Sleep();
				if (result)
				{
					module.log.Activity($"{ApplicationName} is asleep.");
					State = ApplicationState.Sleeping;
					return;
				}
				// If sleeping fails, the listener is stopped and the code falls through to
				// Offline, restarting if a restart had been requested.
				module.log.Warning($"Unable to sleep: {result.Reason ?? "a port could not be listened on"}");
				sleep.Stop();
			}

			State = ApplicationState.Offline;
			if (andRestart)
				Start();
		}

		private void ProcessLine(string line)
		{
			if (line == null)
				return;
			AddConsoleEntry(new ConsoleEntry { Contents = line, Source = "Console", Type = "Console", Timestamp = DateTime.UtcNow });
			module.log.ConsoleOutput(line);
			// Only the first handler whose pattern matches runs for each line.
			foreach (var (regex, handler) in handlers)
			{
				var match = regex.Match(line);
				if (match.Success)
				{
					handler(match);
					break;
				}
			}
		}

		// == UNIVERSAL SLEEP ==================================================
		private void SetupSleep()
		{
			// Any earlier listener is stopped before it is replaced.
			sleep?.Stop();
			sleep = null;
			var app = module.settings.App;
			if (!app.SupportsUniversalSleep)
				return;
			// An empty or non-numeric template gives 0; for example, "{{$GamePort}}" with that
			// port set to 27015 gives 27015.
			int Port(string template) => int.TryParse(app.GetTemplatedValue(template, module.platform.OS), out int port) ? port : 0;
			// A binding that cannot be parsed falls back to listening on all addresses.
			var host = IPAddress.TryParse(app.ApplicationIPBinding, out var ip) ? ip : IPAddress.Any;
			sleep = new UniversalSleep(host, Port(app.UniversalSleepSteamQueryPort), Port(app.UniversalSleepApplicationUDPPort), app.WakeupMode, module.log);
			sleep.Wakeup += Sleep_Wakeup;
			sleep.SleepReady += (s, e) => module.log.Info($"Sleep is available for {ApplicationName}.");
		}

		private void Sleep_Wakeup(object sender, WakeupReasonEventArgs e)
		{
			lock (sleepLock)
			{
				// Ignores events from a sleep object that SetupSleep has since replaced, and any
				// event that arrives while the server is not sleeping.
				if (State != ApplicationState.Sleeping || sender != sleep)
					return;
				module.log.Activity($"{ApplicationName} woken up ({e.WakeReason}).");
				Start();
			}
		}

		// == OUTPUT HANDLERS ==================================================
		private void ServerReady(Match match)
		{
			// A ready line only counts during Starting, so repeated ready lines, or one arriving
			// after a stop, do not change the state.
			if (State != ApplicationState.Starting)
				return;
			State = ApplicationState.Running;
			sleep?.ServerStarted();
		}

		private void UserJoin(Match match)
		{
			var user = new SimpleUser
			{
				Name = match.Groups["username"].Value,
				Id = match.Groups["userid"].Value,
				SessionID = Guid.NewGuid().ToString(),
				JoinTime = DateTime.UtcNow,
			};
			lock (Users)
			{
				// Names are the key: a join line for a name already listed is ignored and raises
				// no event.
				if (Users.Any(u => u.Name == user.Name))
					return;
				Users.Add(user);
			}
			// The event is raised outside the lock.
			UserJoins.InvokeSafe(this, new UserEventArgs(user));
		}

		private void UserLeave(Match match)
		{
			SimpleUser user;
			lock (Users)
			{
				// Removes the first user with that name; a leave line for an unknown name is
				// ignored.
				user = Users.FirstOrDefault(u => u.Name == match.Groups["username"].Value);
				if (user == null)
					return;
				Users.Remove(user);
			}
			UserLeaves.InvokeSafe(this, new UserEventArgs(user));
		}
	}
}
