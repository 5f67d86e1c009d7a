// Stand-in for the host's steamcmdplugin: Steam's servers can't be reached from here, so the helper runs Valve's
// steamcmd tool as it is found on PATH.
using ModuleShared;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        public class AppInfo
        {
            public bool AnonymousLogin { get; set; }
            public int ID { get; set; }
            public bool Srcds { get; set; }
            public bool SteamCMD { get; set; }
            public int ClientAppID { get; set; }
            public string ModName { get; set; }
            public string Server { get; set; }
            public string Args { get; set; }
            public bool ForceLogin { get; set; }
            public string BetaTag { get; set; }
        }

        public class ConsoleOutputEventArgs(string data) : EventArgs
        {
            public string Data { get; } = data;
        }

        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public bool Finished { get; set; }
            public bool Error { get; set; }
        }

        public string WorkingDirectory { get; set; } = "";
        public string InstallDir { get; set; } = "";
        public string SteamWorkshopInstallDir { get; set; }
        public bool ForceWindowsDownload { get; set; }
        public AppInfo CurrentApp { get; set; }

        public event EventHandler<ConsoleOutputEventArgs> SteamCMDConsoleOutput;
        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;

        public RunningTask UpdateAndInstallApplication(string name, string beta)
        {
            var task = new RunningTask($"Updating {name}");
            void Finish(int exitCode, string reason)
            {
                UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Finished = exitCode == 0, Error = exitCode != 0 });
                task.End(exitCode == 0 ? TaskState.Completed : TaskState.Failed, reason);
            }

            var steamcmd = Utilities.GetEnvPathContaining("steamcmd");
            if (!CurrentApp.AnonymousLogin || CurrentApp.ForceLogin)
            {
                Finish(-1, "Only anonymous Steam logins are supported.");
            }
            else if (steamcmd == null)
            {
                Finish(-1, "steamcmd was not found on PATH.");
            }
            else
            {
                var installDir = Path.GetFullPath(Path.Combine(WorkingDirectory ?? "", InstallDir ?? ""));
                var args = (ForceWindowsDownload ? "+@sSteamCmdForcePlatformType windows " : "") +
                    $"+force_install_dir \"{installDir}\" +login anonymous +app_update {CurrentApp.ID}" +
                    (string.IsNullOrWhiteSpace(beta) ? "" : $" -beta {beta}") + " +quit";
                task.Run(t =>
                {
                    var exitCode = Utilities.RunUtility(steamcmd, args, WorkingDirectory, line => SteamCMDConsoleOutput?.Invoke(this, new ConsoleOutputEventArgs(line)));
                    Finish(exitCode, exitCode == 0 ? null : $"steamcmd exited with code {exitCode}.");
                });
            }
            return task;
        }
    }
}
