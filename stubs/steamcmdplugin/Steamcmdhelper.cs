// Stand-in for AMP's steamcmdplugin: the SteamCMD driver (runs Valve's steamcmd found on PATH).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ModuleShared;

namespace steamcmdplugin
{
    public class SteamApp
    {
        public int AppId { get; set; }
    }

    public class SteamCMDOutputEventArgs : EventArgs
    {
        public string Data { get; set; }
    }

    /// <summary>Installs or updates CurrentApp into WorkingDirectory/appId with an anonymous steamcmd login.</summary>
    public class Steamcmdhelper
    {
        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public double Progress { get; set; }
            public bool Finished { get; set; }
            public bool Error { get; set; }
        }

        private static readonly Regex ProgressLine = new Regex(@"progress: (\d+(?:\.\d+)?)", RegexOptions.Compiled);
        private readonly ILogger log;
        private readonly IRunningTasksManager tasks;
        private Process process;

        public Steamcmdhelper(ILogger log, IRunningTasksManager tasks)
        {
            this.log = log;
            this.tasks = tasks;
        }

        public string WorkingDirectory { get; set; } = ".";
        public SteamApp CurrentApp { get; set; }
        /// <summary>The branch to install (steamcmd -beta), or null for the public one.</summary>
        public string Beta { get; set; }

        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;
        public event EventHandler<SteamCMDOutputEventArgs> SteamCMDConsoleOutput;

        public SteamApp GetAppInfo(int appId)
        {
            return new SteamApp { AppId = appId };
        }

        public RunningTask UpdateAndInstallApplication(string name)
        {
            var task = tasks.CreateTask($"Updating {name}", "Installing through SteamCMD");
            var installDir = Path.GetFullPath(Path.Combine(WorkingDirectory, CurrentApp.AppId.ToString()));
            Directory.CreateDirectory(installDir);
            var info = new ProcessStartInfo("steamcmd")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetFullPath(WorkingDirectory),
            };
            foreach (var arg in new[] { "+force_install_dir", installDir, "+login", "anonymous", "+app_update", CurrentApp.AppId.ToString() })
            {
                info.ArgumentList.Add(arg);
            }
            if (!string.IsNullOrEmpty(Beta))
            {
                info.ArgumentList.Add("-beta");
                info.ArgumentList.Add(Beta);
            }
            info.ArgumentList.Add("validate");
            info.ArgumentList.Add("+quit");

            var proc = new Process { StartInfo = info, EnableRaisingEvents = true };
            proc.OutputDataReceived += (s, e) => OnOutput(task, e.Data);
            proc.ErrorDataReceived += (s, e) => OnOutput(task, e.Data);
            proc.Exited += (s, e) => {
                proc.WaitForExit();
                Ended(task, proc.ExitCode == 0 ? null : $"SteamCMD exited with code {proc.ExitCode}");
            };
            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                log.Warning($"Unable to run steamcmd: {ex.Message}");
                Ended(task, "SteamCMD not found");
                return task;
            }
            process = proc;
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            return task;
        }

        public void Abort()
        {
            try { process?.Kill(true); } catch (InvalidOperationException) { }
        }

        private void OnOutput(RunningTask task, string line)
        {
            if (line == null) { return; }
            SteamCMDConsoleOutput?.Invoke(this, new SteamCMDOutputEventArgs { Data = line });
            var match = ProgressLine.Match(line);
            if (match.Success)
            {
                var progress = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                task.ProgressPercent = (int)progress;
                UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Progress = progress });
            }
        }

        private void Ended(RunningTask task, string error)
        {
            process = null;
            if (error == null) { task.ProgressPercent = 100; }
            task.End(error == null ? TaskState.Completed : TaskState.Failed, error);
            UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Progress = error == null ? 100 : 0, Finished = error == null, Error = error != null });
        }
    }
}
