/*
 * Runs and supervises one external application process whose behaviour is driven entirely by
 * configuration: it builds the command line, starts the process, and reads its console, RCON or
 * UDP log output. Output lines pass through FilterMatch and then the regex handlers, which track
 * users, chat, readiness and metrics. Start checks installation and may divert into Update, which
 * runs the configured update stages one after another under a semaphore and can start the app when
 * they finish. Stop, Restart, Sleep and Kill move the shared State through Stopping, Restarting or
 * Sleepifying, and ApplicationProcess_Exited decides from that state whether to retry, restart or
 * go to sleep. Tick drives the idle-sleep countdown and the RCON heartbeat.
 */
using Ionic.Zip;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GenericModule
{

	public class GenericApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList, IUpdateInterval, IReportMetrics
	{
		#region Constructor &c

		/// <summary>
		/// Shared by every instance and used both for release API calls and for the JSON fetch in
		/// DownloadFromJQ, so the default headers set in the constructor apply to both.
		/// </summary>
		private static readonly HttpClient GithubClient = new HttpClient();

#pragma warning disable CS0649
		/// <summary>
		/// Minimal shapes for deserializing a release response; only the tag and the asset download
		/// URLs are read.
		/// </summary>
		private class GithubRelease
		{
			public string tag_name { get; set; }
			public List<GithubAsset> assets { get; set; }
		}

		private class GithubAsset
		{
			public string browser_download_url { get; set; }
		}
#pragma warning restore

		/// <summary>
		/// Bit flags, so the combined values can be tested with HasFlag: 0x6 is NotInstalled (0x2)
		/// plus WillInstall (0x4), and 0xA is NotInstalled (0x2) plus CannotInstall (0x8).
		/// </summary>
		[Flags]
		private enum InstallationStatus
		{
			AlreadyInstalled = 0x1,
			NotInstalled = 0x2,
			WillInstall = 0x4,
			CannotInstall = 0x8,
			NotInstalledWillInstall = 0x6,
			NotInstalledCannotInstall = 0xA
		}

		private readonly ModuleMain module;
		private readonly Regex FilterMatch;
		/// <summary>
		/// The progress task shown while starting or stopping; it is ended and cleared when the app
		/// becomes Ready, exits, or fails.
		/// </summary>
		private RunningTask CurrentTask = null;
		/// <summary>
		/// When set, the end of a successful Update calls Start and then clears the flag.
		/// </summary>
		private bool StartAfterUpdate = false;
		private readonly UniversalSleep SleepServer;
		/// <summary>
		/// Set by a wakeup so that the SleepReady raised after that restart does not put the server
		/// straight back to sleep; cleared by the next SleepReady.
		/// </summary>
		private bool SuppressSleepOnStart = false;
		/// <summary>
		/// Counts consecutive unexpected exits; it is compared with AutoRetryCount in the exit
		/// handler and reset once the app reaches Ready or stops cleanly.
		/// </summary>
		private int StartAttempts = 0;
		/// <summary>
		/// When true, stdout, stderr and UDP log lines are dropped before HandleOutput; set after
		/// readiness or RCON connection when IgnoreSTDOUTAfterRCON is on, cleared at each startup.
		/// </summary>
		private bool IgnoreSTDOUT = false;
		/// <summary>
		/// The child process found by SetupChildProcessMonitor; when set, SendSignal signals its
		/// descendants before the main process.
		/// </summary>
		private Process ToMonitor;
		private Regex MetricsRegex;
		/// <summary>
		/// One-shot flag set by the StartApplication update stage so that CheckApplicationInstalled
		/// skips the never-updated shortcut while an update is still in progress.
		/// </summary>
		private bool IgnoreUpdateStageInstallCheck = false;
		private RCONPlugin.UDPlogger UDPlog;
		private readonly RCONPlugin.IRconClient RCONClient;
		/// <summary>
		/// Cancels a pending RCON connection when the process exits; it is replaced with a fresh
		/// source after cancellation.
		/// </summary>
		private CancellationTokenSource CurrentStartupCancel;
		/// <summary>
		/// Allows only one Update run at a time; every exit path of the update body releases it.
		/// </summary>
		private SemaphoreSlim UpdateBusySemaphore = new SemaphoreSlim(1, 1);

		public GenericApp(ModuleMain module) : base(null)
		{
			this.module = module;
			Users = new List<SimpleUser>();

			// Each configured regex is paired with a handler; console lines are later matched
			// against these through ProcessOutput.
			if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RegexMatch)
			{
				MessageHandlers.Add(new Regex(module.settings.Console.AppReadyRegex), ApplicationReady);
			}

			if (!string.IsNullOrWhiteSpace(module.settings.Console.UserJoinRegex))
			{
				MessageHandlers.Add(new Regex(module.settings.Console.UserJoinRegex), UserJoin);
			}

			if (!string.IsNullOrWhiteSpace(module.settings.Console.UserLeaveRegex))
			{
				MessageHandlers.Add(new Regex(module.settings.Console.UserLeaveRegex), UserLeave);
			}

			if (!string.IsNullOrWhiteSpace(module.settings.Console.UserChatRegex))
			{
				MessageHandlers.Add(new Regex(module.settings.Console.UserChatRegex), UserChat);
			}

			if (!string.IsNullOrWhiteSpace(module.settings.Console.ThrowawayMessageRegex))
			{
				MessageHandlers.Add(new Regex(module.settings.Console.ThrowawayMessageRegex), DoNothing);
			}

			if (!string.IsNullOrWhiteSpace(module.settings.Console.FilterMatchRegex))
			{
				FilterMatch = new Regex(module.settings.Console.FilterMatchRegex);
			}

			if (!string.IsNullOrWhiteSpace(module.settings.Console.UpdateAvailableRegex))
			{
				MessageHandlers.Add(new Regex(module.settings.Console.UpdateAvailableRegex), UpdateAvailable);
			}

			// MetricsRegex is also kept as a field because MetricsData reads its group names to
			// know which values to pull from each match.
			if (!string.IsNullOrWhiteSpace(module.settings.Console.MetricsRegex))
			{
				MetricsRegex = new Regex(module.settings.Console.MetricsRegex);

				MessageHandlers.Add(MetricsRegex, MetricsData);

			}

			GithubClient.DefaultRequestHeaders.Add("Accept", "application/json");
			GithubClient.DefaultRequestHeaders.Add("User-Agent", "CaldaNix/AMP_DLM");

			// The sleep server and the state-change hook exist only when universal sleep is
			// supported, so SleepServer is null otherwise and its users either check the setting
			// or use null-conditional calls.
			if (module.settings.App.SupportsUniversalSleep)
			{
				// Query and application UDP ports are looked up by their Ref names; a missing Ref
				// yields port 0.
				SleepServer = new UniversalSleep(IPAddress.Parse(module.settings.App.ApplicationIPBinding), GetAppPortFromIndex(module.settings.App.UniversalSleepSteamQueryPortRef), GetAppPortFromIndex(module.settings.App.UniversalSleepApplicationUDPPortRef), module.settings.App.WakeupMode, module.log);
				SleepServer.Wakeup += SleepServer_Wakeup;
				SleepServer.SleepReady += SleepServer_SleepReady;
				StateChanged += GenericApp_StateChanged;
			}

			// Admin methods not listed here, such as STDIO, leave RCONClient null, and WriteLine
			// then writes to standard input or does nothing.
			switch (module.settings.App.AdminMethod)
			{
				case GenericModuleConfig.AdminMethods.QuakeRCON:
					RCONClient = new RCONPlugin.QuakeRconClient();
					break;
				case GenericModuleConfig.AdminMethods.GoldSrcRCON:
					RCONClient = new RCONPlugin.GoldSrcRconClient();
					break;
				case GenericModuleConfig.AdminMethods.SourceRCON:
					RCONClient = new RCONPlugin.SourceRconClient();
					break;
				case GenericModuleConfig.AdminMethods.TelnetRCON:
					RCONClient = new RCONPlugin.TelnetClient
					{
						LoginFormat = module.settings.App.TelnetLoginFormat
					};
					break;
				case GenericModuleConfig.AdminMethods.BattlEyeRCON:
					RCONClient = new RCONPlugin.BattlEyeClient();
					break;
				case GenericModuleConfig.AdminMethods.WebRCON:
					RCONClient = new RCONPlugin.WebRconClient();
					break;
			}

			// Incoming RCON packets are routed into the same output pipeline as console lines.
			if (RCONClient != null)
			{
				RCONClient.RConDataReceived += RCONClient_RConDataReceived;
			}
		}
		#endregion

		#region Sleep 
		/// <summary>
		/// Raised by the sleep server when it is ready; if SleepOnStart is enabled the app sleeps
		/// immediately, except right after a wakeup.
		/// </summary>
		private void SleepServer_SleepReady(object sender, EventArgs e)
		{
			if (module.settings.Limits.SleepOnStart && !SuppressSleepOnStart)
			{
				module.log.Info("Sleep on start is enabled, sleeping now...");
				Sleep();
			}
			SuppressSleepOnStart = false;
		}

		/// <summary>
		/// A wakeup stops the sleep listener, forces Stopped so Start accepts the state, and
		/// pre-loads the idle counter to SleepDelayMinutes minus DozeDelay; for example 30 and 25
		/// give 5, so 25 more empty ticks send it back to sleep.
		/// </summary>
		private void SleepServer_Wakeup(object sender, WakeupReasonEventArgs e)
		{
			module.log.Info($"Server woken up due to {e.WakeReason}");
			SleepServer.Stop();
			State = ApplicationState.Stopped;
			SleepEmptyMinutes = module.settings.Limits.SleepDelayMinutes - module.settings.Limits.DozeDelay;
			SuppressSleepOnStart = true;
			Start();
		}

		/// <summary>
		/// On reaching Ready, the startup time since StartTime is measured; sleep is only armed if
		/// the app started within SleepStartThresholdSeconds, for example 45 seconds passes a
		/// 60-second threshold and 90 seconds does not.
		/// </summary>
		private void GenericApp_StateChanged(object sender, ApplicationStateChangeEventArgs e)
		{
			if (e.NextState == ApplicationState.Ready)
			{
				CurrentTask?.End(TaskState.Completed);
				CurrentTask = null;

				int seconds = (int)DateTime.UtcNow.Subtract(StartTime).TotalSeconds;

				module.log.Info($"Application started in {seconds} seconds.");

				if (module.settings.App.SupportsUniversalSleep)
				{
					if (seconds > module.settings.Limits.SleepStartThresholdSeconds)
					{
						module.log.Info($"Application took longer than {module.settings.Limits.SleepStartThresholdSeconds} seconds to start. Sleep will not be available.");
					}
					else
					{
						SleepServer.ServerStarted();
					}
				}
			}
		}
		#endregion

		#region Console Output 
		/// <summary>
		/// Handler for throwaway lines: returning true reports the line as handled, and
		/// HandleOutput writes its own console entry only when ProcessOutput reports false.
		/// </summary>
		private bool DoNothing(Match match)
		{
			return true;
		}

		/// <summary>
		/// Uses the named groups "username" and "message"; the chat entry's SourceId falls back to
		/// the raw username when no tracked user matches.
		/// </summary>
		private bool UserChat(Match match)
		{
			var username = match.Groups["username"].Value;
			var message = match.Groups["message"].Value;

			var user = Users.Where(u => u.Name == username).FirstOrDefault();

			var entry = new ConsoleEntry()
			{
				Contents = message,
				Source = username,
				SourceId = user?.UID ?? username,
				Type = "Chat",
				Timestamp = DateTime.UtcNow
			};

			AddConsoleEntry(entry);
			module.log.Chat(username, message);
			// Chat from an unknown user is still logged and shown, but raises no PlayerChats event
			// and returns false.
			if (user == null) return false;
			PlayerChats?.InvokeSafe(this, new UserChatEventArgs(user, message));
			return true;
		}

		/// <summary>
		/// Looks the user up by the "username", then "userid", then "sessionid" group; an absent
		/// group gives an empty value, which FindUser maps to null.
		/// </summary>
		private bool UserLeave(Match match)
		{
			var user = FindUser(match.Groups["username"].Value) ??
					   FindUser(match.Groups["userid"].Value) ??
					   FindUser(match.Groups["sessionid"].Value);

			if (user != null)
			{
				Users.Remove(user);
				UserLeaves?.Invoke(this, new UserEventArgs(user));

				// LastUserLeaves fires only when this removal empties the list.
				if (Users.Count == 0)
				{
					LastUserLeaves?.Invoke(this, new UserEventArgs(user));
				}
			}

			return false;
		}

		/// <summary>
		/// Matches the query against any of Name, Id, UID or SessionID, so a single captured value
		/// can identify a user in several ways.
		/// </summary>
		private SimpleUser FindUser(string query)
		{
			if (string.IsNullOrEmpty(query))
				return null;
			return Users.FirstOrDefault(u => u.Name == query || u.Id == query || u.UID == query || u.SessionID == query);
		}

		/// <summary>
		/// Splits an optional trailing port, strips IPv6 brackets and the IPv4-mapped prefix, then
		/// parses the address; for example "[2001:db8::5]:27015" gives port 27015 and address
		/// 2001:db8::5, and a value without a numeric suffix keeps port 0.
		/// </summary>
		private bool TryGetIPEndpoint(string input, out IPEndPoint endpoint)
		{
			var endpointString = input;
			var endpointPort = 0;

			// Yucky and will miss valid cases but fine.
			var portSeperator = input.LastIndexOf(':');
			if (portSeperator > -1 && int.TryParse(input.Substring(portSeperator + 1), out endpointPort))
			{
				// Invalid endpoint (port out of range)
				if (endpointPort < IPEndPoint.MinPort || endpointPort > IPEndPoint.MaxPort)
				{
					endpoint = null;
					return false;
				}

				// Split endpoint, as we stripped the port.
				endpointString = input.Substring(0, portSeperator);
			}

			// IPv6 might be wrapped in brackets. Strip them, we only want the IP.
			if (endpointString.Match(@"\[(.+?)\]", out Match match))
				endpointString = match.Groups[1].Value;

			// We might receive an IPv4-mapped IPv6 address - strip this prefix.
			if (endpointString.StartsWith("::ffff:"))
				endpointString = endpointString.Substring(7);

			if (!IPAddress.TryParse(endpointString, out var ipAddress))
			{
				endpoint = null;
				return false;
			}

			// Port 0 is used when the input carried no parsable port.
			endpoint = new IPEndPoint(ipAddress, endpointPort);
			return true;
		}

		private bool UpdateAvailable(Match match)
		{
			return false;
		}

		/// <summary>
		/// Every named group of MetricsRegex is parsed as a number and stored under the group name,
		/// which also becomes the units; a group value of "12.7" for group "players" stores
		/// RawValue 12.
		/// </summary>
		private bool MetricsData(Match match)
		{
			if ((MetricsRegex == null) || (MetricsRegex.GetGroupNames().Length == 0))
				return false;

			try
			{
				foreach (var groupName in MetricsRegex.GetGroupNames())
				{
					var currentMetric = Metrics.ContainsKey(groupName) ? Metrics[groupName] : new MetricInfo();

					if (double.TryParse(match.Groups[groupName].Value, out double newValue))
					{
						// Values may be fractional; they are truncated to an integer for consistency.
						currentMetric.RawValue = (int)newValue;
						currentMetric.Units = groupName;
						Metrics[groupName] = currentMetric;

					}
				}
			}
			catch
			{
				MetricsRegex = null;
			}

			// Returns false so the line still goes through the normal console output path.
			return false;
		}

		/// <summary>
		/// The "endpoint" group is optional; a value that does not parse leaves RemoteEndpoint
		/// null.
		/// </summary>
		private bool UserJoin(Match match)
		{
			IPEndPoint endpoint = null;
			if (match.Groups["endpoint"].Success)
				TryGetIPEndpoint(match.Groups["endpoint"].Value, out endpoint);

			var user = new SimpleUser
			{
				Name = match.Groups["username"].Value,
				Id = match.Groups["userid"].Success ? match.Groups["userid"].Value : match.Groups["username"].Value,
				JoinTime = DateTime.UtcNow,
				RemoteEndpoint = endpoint,
				SessionID = match.Groups["sessionid"].Value,
			};

			// A join whose Name or Id is already tracked is ignored, so repeated join lines do not
			// create duplicates or raise events again.
			if (Users.Any(u => u.Name == user.Name || u.Id == user.Id))
			{
				return false;
			}

			Users.Add(user);
			UserJoins?.Invoke(this, new UserEventArgs(user));

			// FirstUserJoins fires only when this join takes the list from empty to one user.
			if (Users.Count == 1)
			{
				FirstUserJoins?.Invoke(this, new UserEventArgs(user));
			}


			return false;
		}
		#endregion

		#region Setup Utilities
		/// <summary>
		/// Decides whether startup can proceed, needs an install first, or cannot continue; a
		/// never-updated app that has update sources always reports NotInstalledWillInstall.
		/// </summary>
		private ActionResult<InstallationStatus> CheckApplicationInstalled()
		{
			if (module.settings.App.UpdateSources.Any() && !module.settings.App.HasSuccessfullyUpdatedAtLeastOnce && !IgnoreUpdateStageInstallCheck)
			{
				return ActionResult<InstallationStatus>.Success(InstallationStatus.NotInstalledWillInstall);
			}

			// The bypass flag is consumed here, so it only covers the single check that follows a
			// StartApplication stage.
			IgnoreUpdateStageInstallCheck = false;


			string exe = module.settings.App.GetTemplatedValue((module.platform.OS == SupportedOS.Windows) ? module.settings.App.ExecutableWin : module.settings.App.ExecutableLinux, module.platform.OS);

			// An executable written as "$PATH/name" or "$PATH\name" is searched for in the PATH
			// directories; Substring(6) drops the six-character prefix, so "$PATH/java" looks up
			// "java".
			if (exe.IsMatch(@"^\$PATH[\\\/]"))
			{
				var exename = exe.Substring(6);

				var result = Utilities.GetEnvPathContaining(exename);

				if (string.IsNullOrEmpty(result))
				{
					return ActionResult<InstallationStatus>.FailureReason(
						$"Specified executable '{exename}' does not exist in $PATH.",
						InstallationStatus.NotInstalledCannotInstall
					);
				}

				exe = result;
			}

			var exefile = new FileInfo(Path.IsPathRooted(exe) ? exe : Path.Combine(module.settings.App.RootDir, exe));

			if (!exefile.Exists)
			{
				// Without update sources a missing executable can never be installed, so startup
				// fails.
				if (!module.settings.App.UpdateSources.Any())
				{
					return ActionResult<InstallationStatus>.FailureReason(
						$"Specified executable '{exefile.FullName} does not exist.",
						InstallationStatus.NotInstalledCannotInstall
					);
				}

				// A rooted path that is missing points at a system tool that update stages cannot
				// provide, so it is reported as CannotInstall instead of triggering an update.
				if (Path.IsPathRooted(exe))
				{
					module.log.Error($"Required system-level tool '{exe}' does not exist. Aborting startup.");

					return ActionResult<InstallationStatus>.FailureReason(
						$"Required system-level tool '{exe}' does not exist - it may need to be installed manually by the user. Aborting startup.",
						InstallationStatus.NotInstalledCannotInstall
					);
				}

				module.log.Info($"Specified executable '{exefile.FullName} does not exist. Updating application...");
				return ActionResult<InstallationStatus>.Success(InstallationStatus.NotInstalledWillInstall);
			}

			return ActionResult<InstallationStatus>.Success(InstallationStatus.AlreadyInstalled);
		}

		/// <summary>
		/// Builds the argument string from the dynamic settings marked for the command line; with
		/// format "-{0}={1}", ParamFieldName "port" and value "27015" a setting becomes
		/// "-port=27015", and entries are joined by CommandLineParameterDelimiter.
		/// </summary>
		private string GenerateCommandLineArgs()
		{
			var GeneratedArgs = string.Join(
				module.settings.App.CommandLineParameterDelimiter,
				module.DynamicSettingSpecs.Where(s => s.IncludeInCommandLine)
				.Where(s => !s.SkipIfEmpty || !string.IsNullOrEmpty(module.Backing.ContainsKey(s.FieldName) ? module.Backing[s.FieldName] : string.Empty))
				.Select(s => 
				{
					if (!s.IsFlagArgument)
						return string.Format(module.settings.App.CommandLineParameterFormat, s.ParamFieldName, module.Backing.ContainsKey(s.FieldName) ? module.Backing[s.FieldName] : string.Empty);
					else
					{
						// Flag arguments emit FlagValue, or DefaultValue when FlagValue is null,
						// only when the backing value reads as true; otherwise they become empty
						// and the final Where removes them.
						if (!module.Backing.ContainsKey(s.FieldName) || !module.Backing[s.FieldName].GetBool())
							return string.Empty;
						else
							return s.FlagValue ?? s.DefaultValue;
					}
				}).Where(s => s != string.Empty));

			var args = module.settings.App.GetCommandLineArgs(module.platform.OS, GeneratedArgs);

			// The SteamCMD app id is read only to decide the separator in the UDP log address
			// below; an unparsable id is logged and leaves gameID at 0.
			var steamupd = module.settings.App.UpdateSources.FirstOrDefault(src => src.UpdateSource == GenericModuleConfig.UpdateSteps.SteamCMD);

			int gameID = 0;

			if (steamupd != null && !int.TryParse(steamupd.UpdateSourceData, out gameID))
			{
				module.log.Error($"{steamupd.UpdateSourceData} is not a valid app id for steam.");
			}

			if (module.settings.App.UDPLogger)
			{
				// Appends the UDP logger's address; when the SteamCMD app id is 90 the IP and port
				// are separated by a space instead of a colon. UDPlog is already set because
				// SetupProcess creates the logger before building the arguments.
				args += $" +logaddress_add {UDPlog.ListeningIP}{((gameID == 90) ? ' ' : ':')}{UDPlog.ListeningPort}";
			}

			return args;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private ActionResult SetupProcess()
		{
			if (module.settings.App.UDPLogger)
			{
				SetupUDPLogger();
			}

			string exe = module.settings.App.GetTemplatedValue((module.platform.OS == SupportedOS.Windows) ? module.settings.App.ExecutableWin : module.settings.App.ExecutableLinux, module.platform.OS);

			if (exe.IsMatch(@"^\$PATH[\\\/]"))
			{
				var exename = exe.Substring(6);
				var result = Utilities.GetEnvPathContaining(exename);

				if (string.IsNullOrEmpty(result))
				{
					return ActionResult.FailureReason($"Specified executable '{exename}' does not exist in $PATH.");
				}

				exe = result;
			}

			var rootDirStr = module.settings.App.GetTemplatedValue(module.settings.App.RootDir, module.platform.OS);
			var workingDirStr = module.settings.App.GetTemplatedValue(module.settings.App.WorkingDir, module.platform.OS);


			// Relative executable and working directory paths are resolved against the templated
			// RootDir.
			var exefile = new FileInfo(Path.IsPathRooted(exe) ? exe : Path.Combine(rootDirStr, exe));
			var wkfile = new FileInfo(Path.IsPathRooted(workingDirStr) ? workingDirStr : Path.Combine(rootDirStr, workingDirStr));

			// A fresh identifier is generated for every start and passed to the process in the
			// AMP_INSTANCE_ID environment variable.
			var amp_instance_id = Guid.NewGuid().ToString("N");

			ApplicationProcess = new AMPProcess
			{
				StartInfo = new ProcessStartInfo()
				{
					RedirectStandardOutput = module.settings.App.HasReadableConsole,
					RedirectStandardInput = module.settings.App.HasWriteableConsole,
					RedirectStandardError = module.settings.App.HasReadableConsole,
					ErrorDialog = false,
					UseShellExecute = false,
					CreateNoWindow = false,
					StandardErrorEncoding = module.settings.App.HasReadableConsole ? Encoding.UTF8 : null,
					StandardOutputEncoding = module.settings.App.HasReadableConsole ? Encoding.UTF8 : null,
					WorkingDirectory = wkfile.FullName,
					FileName = exefile.FullName,
					Arguments = GenerateCommandLineArgs(),
					Environment =
					{
						["AMP_INSTANCE_ID"] = amp_instance_id
					}
				},
				EnableRaisingEvents = true
			};

			// Configured environment variables are applied after the built-in one, so a configured
			// AMP_INSTANCE_ID would replace it.
			module.settings.App.GetEnvironmentVariables(module.platform.OS)?.ForEach(kvp =>
			{
				this.ApplicationProcess.StartInfo.Environment[kvp.Key] = kvp.Value;
			});

			const string ioredirPath = @"/opt/caldanix/amp/ioredir.so";
			const string LD_PRELOAD = @"LD_PRELOAD";

			// Preloads the ioredir library, prepending it to any existing LD_PRELOAD value with a
			// colon, and passes the origin and target directories it reads from the environment.
			if (module.settings.App.UseLinuxIOREDIR && module.platform.Virtualization != VirtualizationType.AMPInABox)
			{
				this.ApplicationProcess.StartInfo.Environment[LD_PRELOAD] =
					this.ApplicationProcess.StartInfo.Environment.ContainsKey(LD_PRELOAD) ?
						ioredirPath + ":" + this.ApplicationProcess.StartInfo.Environment[LD_PRELOAD] :
						ioredirPath;
				this.ApplicationProcess.StartInfo.Environment["AMP_IOREDIR_ORIGIN"] = "/home/amp";
				this.ApplicationProcess.StartInfo.Environment["AMP_IOREDIR_TARGET"] = Path.Combine(Environment.CurrentDirectory, ".virtualhome");
			}

			if (module.settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityFlags.WindowsBufferedConsole))
			{
				ApplicationProcess.Win32RequiresConsoleAssistant = true;
			}

			if (module.settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityFlags.LinuxBufferedConsole))
			{
				ApplicationProcess.LinuxRequiresBufferFix = true;
			}

			if (module.settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityFlags.WindowsUnityCompatibility))
			{
				ApplicationProcess.Win32CAUnityCompatibility = true;
			}

			ApplicationProcess.Exited += ApplicationProcess_Exited;

			// Standard error is fed to the same handler as standard output, so both streams are
			// treated as one console.
			if (module.settings.App.HasReadableConsole)
			{
				ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
				ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
			}

			return ActionResult.Success;
		}

		/// <summary>
		/// Any SteamCMD progress report that is finished or errored sets the state back to Stopped.
		/// </summary>
		internal void ProgressChange(object sender, steamcmdplugin.Steamcmdhelper.UpdateProgressChangedEventArgs e)
		{
			if (e.Finished || e.Error)
			{
				State = ApplicationState.Stopped;
			}
		}

		/// <summary>
		/// Every match of FilterMatchRegex is replaced with FilterMatchReplacement before the
		/// handlers see the line; with no filter the input is returned unchanged.
		/// </summary>
		private string PreprocessOutput(string Input)
		{
			return FilterMatch?.Replace(Input, module.settings.Console.FilterMatchReplacement) ?? Input;
		}

		#endregion
		#region Application Process
		private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!IgnoreSTDOUT)
			{
				HandleOutput(e.Data);
			}
		}

		/// <summary>
		/// Null and empty lines are dropped; a line not handled by ProcessOutput becomes a plain
		/// "Console" entry and is written to the module log.
		/// </summary>
		private void HandleOutput(string data)
		{
			if (string.IsNullOrEmpty(data))
				return;

			var output = PreprocessOutput(data);

			if (!ProcessOutput(output))
			{
				var entry = new ConsoleEntry()
				{
					Contents = output,
					Source = "Console",
					Type = "Console",
					Timestamp = DateTime.UtcNow,
				};

				AddConsoleEntry(entry);
				module.log.ConsoleOutput(output);
			}
		}

		/// <summary>
		/// Regex readiness handler: marks the app Ready, resets the retry counter, completes the
		/// start task, and optionally stops further stdout processing.
		/// </summary>
		private bool ApplicationReady(Match match)
		{
			State = ApplicationState.Ready;
			StartAttempts = 0;
			CurrentTask?.End(TaskState.Completed);
			CurrentTask = null;

			if (module.settings.App.IgnoreSTDOUTAfterRCON)
			{
				IgnoreSTDOUT = true;
			}

			return false;
		}


		/// <summary>
		/// async void because it is an event handler; the exit is classified by the state before it
		/// is overwritten, which is why State is read first.
		/// </summary>
		private async void ApplicationProcess_Exited(object sender, EventArgs e)
		{
			var process = sender as Process;

			if (process == null)
				return;

			var ExitCode = process.ExitCode;

			// Any exit outside Stopping, Stopped, Restarting or Sleepifying counts as unexpected
			// and leads to an automatic restart, unless the retry limit or one of the exit codes
			// below stops it.
			bool UnexpectedQuit = (State != ApplicationState.Stopping) &&
								(State != ApplicationState.Stopped) &&
								(State != ApplicationState.Restarting) &&
								(State != ApplicationState.Sleepifying);
			bool DoRestart = UnexpectedQuit || (State == ApplicationState.Restarting);
			bool DoWakeup = State == ApplicationState.Sleepifying;

			// A sleep-driven stop ends in Sleeping; every other exit lands in Stopped, possibly
			// overwritten with Failed below.
			State = DoWakeup ? ApplicationState.Sleeping : ApplicationState.Stopped;

			Users.Clear();
			ApplicationProcess = null;

			if (RCONClient?.Connected ?? false)
				RCONClient.Disconnect();


			if (UnexpectedQuit)
			{
				module.log.Warning($"The application stopped unexpectedly. Exit code {ExitCode}");

				// 0xC0000135 error code.
				if (ExitCode == -1073741515)
				{
					State = ApplicationState.Failed;
					module.log.Warning("Required runtime is missing.");
					CurrentTask?.End(TaskState.Failed, "A required runtime is missing. This is likely to be a C++ or DirectX runtime. You can install them by running `ampinstmgr installcppruntimes` in an Administrator command prompt.");
					StartAttempts = 0;
					return;
				}

				else if (ExitCode == 137)
				{
					State = ApplicationState.Failed;
					module.log.Warning("Application was killed by the system. This usually means the system ran out of memory.");
					CurrentTask?.End(TaskState.Failed, "Application was killed by the system. This usually means the system ran out of memory.");
					StartAttempts = 0;
					return;
				}

				// With AutoRetryCount 3, the first two unexpected exits restart after a delay and
				// the third sets Failed without restarting.
				StartAttempts++;

				if (StartAttempts >= module.settings.Limits.AutoRetryCount)
				{
					module.log.Warning($"Application failed to start {module.settings.Limits.AutoRetryCount} times, not restarting.");
					CurrentTask?.End(TaskState.Failed, $"Application failed to start {module.settings.Limits.AutoRetryCount} times consecutively.");
					State = ApplicationState.Failed;
					StartAttempts = 0;
					return;
				}

				CurrentTask?.End(TaskState.Failed, $"Application stopped unexpectedly with exit code {process.ExitCode}.");
			}
			else
			{
				StartAttempts = 0;
				CurrentTask?.End(TaskState.Completed);
			}

			CurrentTask = null;

			// Cancels any RCON setup still waiting on the previous process and replaces the
			// source, so SetupRCON for the dead process stops.
			if (CurrentStartupCancel != null)
			{
				CurrentStartupCancel.Cancel(false);
				CurrentStartupCancel = new CancellationTokenSource();
			}

			if (DoWakeup)
			{
				SleepServer.Sleep();
			}

			// The 3-second delay passes before Start, which needs Stopped, a state already set
			// above.
			if (DoRestart)
			{
				await Task.Delay(3000);
				Start();
			}
		}
		#endregion
		#region Application Manipulation 

		[ScheduleableTask("Start the application")]
		public ActionResult Start()
		{
			var IncompleteSettings = module.DynamicSettingSpecs.Where(d => d.Required).Where(d =>
			{
				return string.IsNullOrWhiteSpace(module.settings.App.AppSettings.ValueOrDefault(d.FieldName, null));
			});

			if (IncompleteSettings.Any())
			{
				return ActionResult.FailureReason($"The following settings have no value, but are required for this application: {string.Join(",", IncompleteSettings.Select(m => m.DisplayName))}. Please fill in these settings before starting the server.", module.settings.Meta.ExtraSetupStepsURI);
			}

			if (!module.settings.App.HasSuccessfullyUpdatedAtLeastOnce)
			{
				StartAfterUpdate = true;
				return Update();
			}

			// A Failed app is reset to Stopped with a zero retry count, so a manual start always
			// gets a full set of retries.
			if (State == ApplicationState.Failed)
			{
				this.StartAttempts = 0;
				State = ApplicationState.Stopped;
			}

			// Starting a sleeping server wakes it, and the wakeup handler performs the actual
			// Start.
			if (State == ApplicationState.Sleeping)
			{
				SleepServer_Wakeup(this, new WakeupReasonEventArgs(GenericModuleConfig.SleepWakeupModes.ManualWake));
				return ActionResult.Success;
			}

			if (State == ApplicationState.Stopped)
			{
				try
				{
					var Result = DoAppStartup();

					if (!Result.Status)
						State = ApplicationState.Failed;

					return Result;
				}
				catch (Exception e)
				{
					module.log.WriteException(e);
					return ActionResult.FailureReason("AMP was unable to start the application. Possible causes may include insufficient permissions to load the executable, or the file not being correctly flagged as being an executable file. Check AMPs logs for more information.");
				}
			}
			else
			{
				return ActionResult.FailureReason($"App not in proper state for startup. Expected Failed, Sleeping or Stopped. State was {State}");
			}
		}

		/// <summary>
		/// Runs each pre-start stage through PerformUpdateStage and waits for running tasks; the
		/// first failure sets Failed and stops startup. OneShot stages are removed only after all
		/// stages succeed.
		/// </summary>
		private async Task<ActionResult> RunPrestartTasks()
		{
			module.log.Debug("Running application pre-start tasks...");

			foreach (var stage in module.settings.App.PreStartStages)
			{
				try
				{
					var preStartTask = await PerformUpdateStage(stage);

					if (preStartTask is RunningTask task)
						await task.WaitForCompletionAsync();

					if (!preStartTask.Status)
					{
						State = ApplicationState.Failed;
						return ActionResult.FailureReason(preStartTask.Reason);
					}
				}
				catch (Exception e)
				{
					module.log.Error($"Error performing pre-start stage {stage.UpdateStageName}");
					module.log.WriteException(e);
					State = ApplicationState.Failed;
					return ActionResult.FailureReason("Error performing pre-start stage");
				}
			}

			module.settings.App.PreStartStages.RemoveAll(s => s.OneShot);

			module.log.Debug("Finished pre-start tasks.");

			return ActionResult.Success;
		}

		/// <summary>
		/// IsUpdating is true when called from the StartApplication update stage; the app then ends
		/// in Updating instead of Starting or Ready.
		/// </summary>
		private ActionResult DoAppStartup(bool IsUpdating = false)
		{
			IgnoreSTDOUT = false;

			// First, see if we actually need to install
			ActionResult<InstallationStatus> installcheck = CheckApplicationInstalled();

			// Any result without the AlreadyInstalled bit diverts to Update when the WillInstall
			// bit is set, otherwise the check's failure is returned as is.
			if (!installcheck.Result.HasFlag(InstallationStatus.AlreadyInstalled))
			{
				// Set up a start, but only if there's an update step. No point if we can't update.
				StartAfterUpdate = installcheck.Result.HasFlag(InstallationStatus.WillInstall);

				if (!StartAfterUpdate)
					return installcheck;

				return Update();
			}

			if (installcheck.Result == InstallationStatus.NotInstalledCannotInstall)
			{
				State = ApplicationState.Failed;
				return installcheck;
			}

			State = ApplicationState.PreStart;

			// A random admin password is generated on every start unless PersistRandomPassword is
			// set and a password already exists.
			if (module.settings.App.UseRandomAdminPassword)
			{
				if ((string.IsNullOrWhiteSpace(module.settings.App.RemoteAdminPassword)) || (!module.settings.App.PersistRandomPassword))
				{
					module.settings.App.RemoteAdminPassword = Guid.NewGuid().ToString("n");
				}
			}

			// Any, IPv6Any and both loopback addresses are rejected only when ForceIPBinding is
			// set.
			if (IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.Any) ||
				IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.IPv6Any) ||
				IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.Loopback) ||
				IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.IPv6Loopback))
			{
				if (module.settings.App.ForceIPBinding)
				{
					State = ApplicationState.Failed;
					return ActionResult.FailureReason("You must select a specific IP address for this server to function correctly in AMP. Loopback/Any IP addresses are not supported. You can change this setting under Configuration -> Security and Privacy -> Application IP Binding.");
				}
			}

			if (IPAddress.Parse(module.settings.App.ApplicationIPBinding).AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !module.settings.App.SupportsIPv6)
			{
				State = ApplicationState.Failed;
				return ActionResult.FailureReason("You must select an IPv4 address for this server to function correctly in AMP. You can change this setting under Configuration -> Security and Privacy -> Application IP Binding.");
			}

			// We're already installed, so pre-start the application
			var spstatus = SetupProcess();

			if (!spstatus.Status)
				return spstatus;

			// Settings are saved before pre-start stages and process start, which includes any
			// newly generated admin password.
			module.SaveChanges(null, null);

			// Pre-start stages run synchronously here, so DoAppStartup blocks until they finish.
			var preStartResult = RunPrestartTasks().UnwrapTask();

			if (!preStartResult.Status)
			{
				ApplicationProcess = null;
				return preStartResult;
			}

			try
			{
				ApplicationProcess.Start();
			}
			catch
			{
				State = ApplicationState.Failed;
				ApplicationProcess = null;
				throw;
			}

			State = ApplicationState.Starting;

			// Immediate mode goes straight to Ready; otherwise a start task is shown unless
			// RapidStartup is set or one already exists.
			if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.Immediate)
			{
				State = ApplicationState.Ready;
			}
			else if (!module.settings.App.RapidStartup && CurrentTask == null)
			{
				CurrentTask = module.taskManager.CreateTask($"Starting {module.settings.App.DisplayName}...", "", false, true, true);
			}

			// Asynchronous reading begins only after Start, as Process requires, and feeds the
			// OutputDataReceived handlers wired in SetupProcess.
			if (module.settings.App.HasReadableConsole)
			{
				ApplicationProcess.BeginOutputReadLine();
				ApplicationProcess.BeginErrorReadLine();
			}

			if (RCONClient != null)
			{
				CurrentStartupCancel = new CancellationTokenSource();
				SetupRCON(CurrentStartupCancel.Token);
			}

			// Child-process monitoring only runs on non-Windows systems and blocks this call for
			// up to 30 seconds while it searches.
			if (!string.IsNullOrWhiteSpace(module.settings.App.MonitorChildProcessName))
			{
				if (module.platform.OS != SupportedOS.Windows)
				{
					ToMonitor = null;
					SetupChildProcessMonitor();
				}
			}

			if (IsUpdating)
			{
				State = ApplicationState.Updating;
			}

			return ActionResult.Success;

		}

		/// <summary>
		/// Tries up to ten times, three seconds apart, to find the child process to monitor by
		/// matching the templated regex against the command lines reported by ps.
		/// </summary>
		private void SetupChildProcessMonitor()
		{
			// This /may/ die without a process to monitor - catch so it doesn't kill the thread and cause the module to pseudo-crash
			for (int i = 0; i < 10; i++)
			{
				try
				{
					Thread.Sleep(3000);

					var ProcList = Utilities.GetUtilityOutput("ps", "-eo pid,rss,cmd --no-headers", Environment.CurrentDirectory);

					string[] ProcListProcessed = ProcList.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

					FileInfo wkfile = new FileInfo(Path.IsPathRooted(module.settings.App.WorkingDir) ? module.settings.App.WorkingDir : Path.Combine(module.settings.App.RootDir, module.settings.App.WorkingDir));

					var RegexTest = new Regex(module.settings.App.GetTemplatedValue(module.settings.App.MonitorChildProcessName, module.platform.OS));

					module.log.Debug($"Looking for child process with regex: '{RegexTest}'");

					if (module.settings.App.DumpFullChildProcessTree)
						module.log.Debug($"Full process list:\n{ProcList}");

					var processID = 0;
					var processRSS = 0;

					foreach (string line in ProcListProcessed)
					{
						// Each ps line is "pid rss command"; among matching commands the one with
						// the largest resident memory wins, so for RSS values 1200 and 850000 the
						// second PID is chosen.
						var RSSRegex = new Regex(@"^\s*(\d+) \s*(\d+) (.+?)$");

						var Find = RSSRegex.Match(line);

						if (Find.Success && RegexTest.Match(Find.Groups[3].Value).Success && int.TryParse(Find.Groups[1].Value, out int tempProcessID) && (tempProcessID != 0))
						{
							int.TryParse(Find.Groups[2].Value, out int tempProcessRSS);
							if (tempProcessRSS > processRSS)
							{
								processID = tempProcessID;
								processRSS = tempProcessRSS;
							}
						}
					}

					if (processID != 0)
					{
						try
						{
							ToMonitor = Process.GetProcessById(processID);
						}
						catch
						{
							Utilities.DefaultLogger.Warning($"Tried to get information for PID {processID}, but failed.");
							// Process disappeared before we could grab ahold of it, not much we can do about it.
							continue;
						}

						if (ToMonitor != null)
						{
							// The found child becomes the process whose metrics ApplicationProcess
							// reports.
							ApplicationProcess.UpdateMonitorProc(ToMonitor);
							module.log.Debug($"Updated monitoring process to {ToMonitor.Id} ({ToMonitor.ProcessName})");
							break;
						}
					}
				}
				catch
				{
					module.log.Warning("Failed to update child process.");
				}

				if (ToMonitor != null)
				{
					break;
				}
			}

			if (ToMonitor == null)
				module.log.Debug("Failed to find a child process to monitor.");

		}

		/// <summary>
		/// Applies the configured transform to RemoteAdminPassword: uppercase or lowercase MD5 hex,
		/// a configured prefix, or the raw password.
		/// </summary>
		private string TransformedPassword
		{
			get
			{
				string AdminPassword;

				switch (module.settings.App.AdminLoginTransform)
				{
					case GenericModuleConfig.RCONPasswordTransform.MD5_Upper:
						AdminPassword = Utilities.CalculateStringMD5Sum(module.settings.App.RemoteAdminPassword).ToUpperInvariant();
						break;
					case GenericModuleConfig.RCONPasswordTransform.MD5_Lower:
						AdminPassword = Utilities.CalculateStringMD5Sum(module.settings.App.RemoteAdminPassword).ToLowerInvariant();
						break;
					case GenericModuleConfig.RCONPasswordTransform.Prefix:
						AdminPassword = module.settings.App.LoginTransformPrefix + module.settings.App.RemoteAdminPassword;
						break;
					default:
						AdminPassword = module.settings.App.RemoteAdminPassword;
						break;
				}

				return AdminPassword;
			}
		}

		private int RCONPort => GetAppPortFromIndex(module.settings.App.AdminPortRef);

		/// <summary>
		/// Finds the configured port whose Ref matches; returns 0 when none does.
		/// </summary>
		private int GetAppPortFromIndex(string reference)
		{
			return module.settings.App.Ports.FirstOrDefault(p => p.Ref == reference)?.Port ?? 0;
		}

		/// <summary>
		/// async void, started without awaiting from DoAppStartup; the token is cancelled by the
		/// exit handler if the process dies first.
		/// </summary>
		private async void SetupRCON(CancellationToken CancelToken)
		{
			module.log.Debug($"Setting up {RCONClient.GetType().Name} RCON...");

			// An Any binding is replaced by IPv4 loopback so the client connects to a concrete
			// local address.
			var ipaddr = IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.Any) ? IPAddress.Loopback : IPAddress.Parse(module.settings.App.ApplicationIPBinding);

			try
			{
				await Task.Delay(TimeSpan.FromSeconds(module.settings.App.RCONConnectDelaySeconds), CancelToken);

				await RCONClient.Connect(ipaddr, RCONPort, TransformedPassword, CancelToken);
			}
			catch (TaskCanceledException)
			{
				if (CancelToken.IsCancellationRequested)
				{
					module.log.Debug("Cancelled RCON setup due to cancellation.");
				}

				return;
			}

			int connectionChecks = 0;

			// Polls every 5 seconds until StartupCheck passes; 1440 checks times 5 seconds gives
			// the two-hour limit in the warning below.
			while (!RCONClient.StartupCheck && (connectionChecks < 1440))
			{
				// SuppressThrowing makes a cancelled delay complete normally, so cancellation is
				// detected by the check that follows instead of an exception.
				await Task.Delay(5000, CancelToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

				if (CancelToken.IsCancellationRequested)
				{
					module.log.Debug("Cancelled RCON setup due to cancellation.");
					return;
				}

				connectionChecks++;
			}

			if ((module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RCONConnected) && (connectionChecks >= 1440))
			{
				module.log.Warning("RCON failed to connect after 2 hours. Aborting.");
				State = ApplicationState.Failed;
				return;
			}

			// In RCONConnected mode a successful connection is what moves the app to Ready.
			if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RCONConnected)
			{
				CurrentTask?.End(TaskState.Completed);
				State = ApplicationState.Ready;
			}

			if ((module.settings.App.ApplicationReadyMode != GenericModuleConfig.ReadyIndicator.RegexMatch) && module.settings.App.IgnoreSTDOUTAfterRCON)
			{
				IgnoreSTDOUT = true;
			}
		}

		private void RCONClient_RConDataReceived(object sender, RCONPlugin.IRconPacket e)
		{
			HandleOutput(e.Body);
		}
		#endregion
		#region UDP logger

		/// <summary>
		/// Recreates the UDP log listener on each start, disposing any previous one; a failure to
		/// listen marks the app Failed and aborts startup by rethrowing.
		/// </summary>
		private void SetupUDPLogger()
		{
			if (UDPlog != null)
			{
				UDPlog.Dispose();
				UDPlog = null;
			}

			var ipaddr = IPAddress.Parse(module.settings.App.ApplicationIPBinding).Equals(IPAddress.Any) ? IPAddress.Loopback : IPAddress.Parse(module.settings.App.ApplicationIPBinding);

			try
			{
				UDPlog = new RCONPlugin.UDPlogger(ipaddr);
				UDPlog.MessageReceived += UDPlogger_MessageReceived;
				UDPlog.Listen();

				module.log.Debug($"UDP logger listener started on {UDPlog.ListeningIP}:{UDPlog.ListeningPort}");
			}
			catch
			{
				State = ApplicationState.Failed;
				throw;
			}
		}

		private void UDPlogger_MessageReceived(object sender, string e)
		{
			if (!IgnoreSTDOUT)
			{
				HandleOutput(e);
			}
		}

		#endregion
		#region Application Control
		[ScheduleableTask("Stop the application")]
		public void Stop()
		{
			StopApplication(false);
		}

		public override bool SupportsSleep => module.settings.App.SupportsUniversalSleep;

		/// <summary>
		/// Stopped goes straight to Sleeping; Ready first stops the process in Sleepifying state,
		/// and the exit handler then switches to Sleeping and starts the sleep server.
		/// </summary>
		public ActionResult Sleep()
		{
			if (!module.settings.App.SupportsUniversalSleep)
				throw new NotSupportedException();

			if ((State == ApplicationState.Sleeping) || (State == ApplicationState.Sleepifying))
				return ActionResult.FailureReason("Server is already sleeping or preparing to sleep.");

			if (!SleepServer.IsAvailable)
				return ActionResult.FailureReason("Sleep server is not ready (Has the application been started at least once?)");

			switch (State)
			{ 
				case ApplicationState.Stopped:
					State = ApplicationState.Sleeping;
					return SleepServer.Sleep();
				case ApplicationState.Ready:
					State = ApplicationState.Sleepifying;
					StopApplication(andSleep: true);
					return ActionResult.Success;
				default:
					return ActionResult.FailureReason($"The server can only be put to sleep from either the 'Stopped' or 'Ready' states. Current state is {State}");
			}
		}

		[ScheduleableTask("Restart the application")]
		public void Restart()
		{
			StopApplication(true);
		}

		/// <summary>
		/// Restart takes precedence over sleep when both flags are set; with no process left the
		/// state jumps directly to Stopped.
		/// </summary>
		public void StopApplication(bool andRestart = false, bool andSleep = false)
		{
			if (State != ApplicationState.Stopped)
			{
				if (ApplicationProcess == null)
				{
					SleepServer?.Stop();
					State = ApplicationState.Stopped;
					return;
				}

				State = andRestart ? 
					ApplicationState.Restarting : 
					(andSleep ? 
					 	ApplicationState.Sleepifying : 
						ApplicationState.Stopping);

				// The task title uses the state name, for example "Restarting" or "Stopping".
				if (this.CurrentTask == null)
					this.CurrentTask = module.taskManager.CreateTask($"{State} {module.settings.App.DisplayName}...", "", false, true, true);

				switch (module.settings.App.ExitMethod)
				{
					case GenericModuleConfig.ExitMethod.EndStream:
						if (ApplicationProcess.StartInfo.RedirectStandardInput)
						{
							ApplicationProcess.StandardInput.Close();
						}
						break;

					case GenericModuleConfig.ExitMethod.Esc:
						if (ApplicationProcess.StartInfo.RedirectStandardInput)
						{
							// Writes the escape character (0x1B) to standard input.
							ApplicationProcess.StandardInput.Write('\x1b');
						}
						break;

					case GenericModuleConfig.ExitMethod.CtrlC:
						if (ApplicationProcess.StartInfo.RedirectStandardInput)
						{
							// Writes character 3, the Ctrl+C control character, to standard input,
							// and on Windows also sends a console Ctrl+C event.
							ApplicationProcess.StandardInput.Write((char)3);

							if (module.platform.OS == SupportedOS.Windows)
								this.ApplicationProcess.SendWin32CTRLC();
						}

						break;

					case GenericModuleConfig.ExitMethod.CtrlD:
						if (ApplicationProcess.StartInfo.RedirectStandardInput)
						{
							// Writes character 4, the Ctrl+D control character, to standard input.
							ApplicationProcess.StandardInput.Write((char)4);
						}

						break;

					case GenericModuleConfig.ExitMethod.Kill:
						Kill();
						break;

					case GenericModuleConfig.ExitMethod.String:
						// Regex.Unescape turns escapes in the configured string, such as "\n",
						// into real characters before sending.
						WriteLine(Regex.Unescape(module.settings.App.ExitString));
						break;

					case GenericModuleConfig.ExitMethod.WM_CLOSE:
						ApplicationProcess.CloseMainWindow();
						break;

					case GenericModuleConfig.ExitMethod.WM_QUIT:
						WinQuit();
						break;

					case GenericModuleConfig.ExitMethod.WriteToFile:
						try
						{
							File.WriteAllText(Path.Combine(module.settings.App.RootDir, module.settings.App.ExitFile), module.settings.App.ExitString);
						}
						catch (Exception e)
						{
							module.log.Error($"Unable to write the exit file: {e.Message}");
						}

						break;

					case GenericModuleConfig.ExitMethod.OS_CLOSE:
						if (module.platform.OS == SupportedOS.Windows)
						{
							WinQuit();
						}
						else
						{
							// Fallback to SIGINT on non-windows platforms
							SendSignal(GenericModuleConfig.ExitMethod.SIGINT);
						}

						break;

					case GenericModuleConfig.ExitMethod.SIGINT:
					case GenericModuleConfig.ExitMethod.SIGTERM:
					case GenericModuleConfig.ExitMethod.SIGKILL:
						SendSignal(module.settings.App.ExitMethod);
						break;
				}

				RCONClient?.Disconnect();

				// When ExitTimeout is positive, the process is killed if it has not exited after
				// that many seconds.
				if (module.settings.App.ExitTimeout > 0)
				{
					HandleExitTimeout(module.settings.App.ExitTimeout);
				}
			}
		}

		/// <summary>
		/// Sends a console Ctrl+C, then force-terminates with taskkill, and kills the process 2.5
		/// seconds later if it is still running.
		/// </summary>
		private void WinQuit()
		{
			if ((State == ApplicationState.Stopped) || (ApplicationProcess == null))
				return;

			ApplicationProcess.SendWin32CTRLC();
			Utilities.RunUtility("taskkill.exe", $"/F /PID {ApplicationProcess.Id}");
			Task.Run(async () =>
			{
				await Task.Delay(2500);

				if (ApplicationProcess?.HasExited == false)
					ApplicationProcess?.Kill();
			});
		}

		/// <summary>
		/// async void so StopApplication returns immediately; any error while waiting falls back to
		/// killing the process.
		/// </summary>
		private async void HandleExitTimeout(int seconds)
		{
			if ((State != ApplicationState.Stopped) && (ApplicationProcess != null))
			{
				try
				{
					if (ApplicationProcess != null)
					{
						// The timeout is given in milliseconds, so 30 seconds waits 30000 ms.
						await ApplicationProcess.WaitForExitAsync(seconds * 1000);
					}

					if (ApplicationProcess?.HasExited == false)
					{
						module.log.Warning($"Application failed to stop after {seconds} seconds. Terminating...");

						if (module.platform.OS == SupportedOS.LinuxAmd64)
						{
							SendSignal(GenericModuleConfig.ExitMethod.SIGKILL);
						}

						ApplicationProcess?.Kill();
					}
				}
				catch
				{
					ApplicationProcess?.Kill();
				}
			}
		}

		/// <summary>
		/// Sends the signal by running the kill utility with the enum name, for example "-SIGTERM
		/// 1234". With a monitored child, its descendants, the child itself and the main process's
		/// descendants are signalled first, one second apart, before the main process.
		/// </summary>
		private void SendSignal(GenericModuleConfig.ExitMethod method)
		{
			try
			{
				if (ToMonitor != null)
				{
					foreach (Process process in ToMonitor.GetChildren().Flatten(p => p.GetChildren()))
					{
						try
						{
							Utilities.RunUtility(Utilities.UnixUtils.Kill, $"-{method} {process.Id}");
						}
						catch (Exception e)
						{
							module.log.Debug($"Error sending signal to process {process.Id}");
							module.log.WriteException(e);
						}

						Thread.Sleep(1000);
					}

					try
					{
						Utilities.RunUtility(Utilities.UnixUtils.Kill, $"-{method} {ToMonitor.Id}");
					}
					catch (Exception e)
					{
						module.log.Debug($"Error sending signal to process {ToMonitor.Id}");
						module.log.WriteException(e);
					}

					foreach (Process process in ApplicationProcess?.GetChildren()?.Flatten(p => p.GetChildren()))
					{
						try
						{
							Utilities.RunUtility(Utilities.UnixUtils.Kill, $"-{method} {process.Id}");
						}
						catch (Exception e)
						{
							module.log.Debug($"Error sending signal to process {process.Id}");
							module.log.WriteException(e);
						}

						Thread.Sleep(1000);
					}
				}

				try
				{
					Utilities.RunUtility(Utilities.UnixUtils.Kill, $"-{method} {ApplicationProcess.Id}");
				}
				catch (Exception e)
				{
					module.log.Debug($"Error sending signal to process {ApplicationProcess.Id}");
					module.log.WriteException(e);
				}
			}
			catch (Exception e)
			{
				module.log.Debug("Error sending signal to process tree.");
				module.log.WriteException(e);

				if (ToMonitor?.HasExited == false)
					ToMonitor?.Kill();

				if (this.ApplicationProcess?.HasExited == false)
					ApplicationProcess?.Kill();
			}
		}

		/// <summary>
		/// On LinuxAmd64 the whole tree gets SIGKILL before the process is killed; the exit handler
		/// then sets Stopped, unless no process existed.
		/// </summary>
		public void Kill()
		{
			if (State != ApplicationState.Stopped)
			{
				RCONClient?.Disconnect();

				State = ApplicationState.Stopping;

				if (module.platform.OS == SupportedOS.LinuxAmd64)
				{
					SendSignal(GenericModuleConfig.ExitMethod.SIGKILL);
				}

				ApplicationProcess?.Kill();

				if (ApplicationProcess == null)
				{
					SleepServer?.Stop();
					State = ApplicationState.Stopped;
				}
			}
		}

		#endregion
		#region Application Properties 
		public int MaxUsers => module.settings.App.MaxUsers;
		public string ApplicationName => module.settings.App.DisplayName;
		public string ModuleName => "Generic Module";
		#endregion
		#region Console Input 

		[ScheduleableTask("Send a command to rcon/console")]
		public void WriteLine(string message)
		{
			if ((State == ApplicationState.Stopped) || (ApplicationProcess == null))
				return;

			switch (module.settings.App.AdminMethod)
			{
				case GenericModuleConfig.AdminMethods.STDIO:
					if (ApplicationProcess.StartInfo.RedirectStandardInput)
					{
						ApplicationProcess.StandardInput.WriteLine(message);
						ApplicationProcess?.StandardInput.Flush();
					}
					else
					{
						module.log.Error("Tried to send to STDIO on a process that does not receive console input.");
					}

					break;

				case GenericModuleConfig.AdminMethods.PinballWizard:
					break;

				default:
					if (RCONClient == null)
					{
						module.log.Error("RCONClient isn't set up!");
						return;
					}

					module.log.Debug($"Sending RCON command: {message}");
					RCONClient?.SendMessage(message).UnwrapTask();
					break;
			}

		}
		#endregion
		#region User Management 
		public List<SimpleUser> Users { get; private set; }
		[ScheduleableEvent("A user joins the server")]
		public event EventHandler<UserEventArgs> UserJoins;
		[ScheduleableEvent("A user leaves the server")]
		public event EventHandler<UserEventArgs> UserLeaves;
		[ScheduleableEvent("The first user joins the server")]
		public event EventHandler<UserEventArgs> FirstUserJoins;
		[ScheduleableEvent("The last user leaves the server")]
		public event EventHandler<UserEventArgs> LastUserLeaves;
		[ScheduleableEvent("A user sends a chat message")]
		public event EventHandler<UserChatEventArgs> PlayerChats;
		#endregion
		#region HTTP & FS Operations

		/// <summary>
		/// Runs one update or pre-start stage on a clone of its settings, so re-templating never
		/// changes the stored stage; a successful result without a reason also covers a stage
		/// skipped by its condition.
		/// </summary>
		public async Task<ActionResult> PerformUpdateStage(GenericModuleConfig.UpdateSourceInfo Stage)
		{
			var Source = Stage.Clone();

			// Re-template all values, since they may have changed since initial templating at boot
			Source.UpdateSourceData = module.settings.App.GetTemplatedValue(Source.UpdateSourceData, module.platform.OS);
			Source.UpdateSourceArgs = module.settings.App.GetTemplatedValue(Source.UpdateSourceArgs, module.platform.OS);
			Source.UpdateSourceVersion = module.settings.App.GetTemplatedValue(Source.UpdateSourceVersion, module.platform.OS);
			Source.UpdateSourceTarget = module.settings.App.GetTemplatedValue(Source.UpdateSourceTarget, module.platform.OS);

			if (module.Backing == null)
			{
				return ActionResult.FailureReason("DEVELOPER ATTENTION: Backing store is missing.");
			}

			// A condition setting must exist in the backing store; the stage runs only when its
			// value equals UpdateSourceConditionValue exactly.
			if (!string.IsNullOrWhiteSpace(Source.UpdateSourceConditionSetting))
			{
				if (!module.Backing.ContainsKey(Source.UpdateSourceConditionSetting))
				{
					return ActionResult.FailureReason($"Update stage {Source.UpdateStageName} references update source condition {Source.UpdateSourceConditionSetting} but it does not exist.");
				}

				if (module.Backing[Source.UpdateSourceConditionSetting] != Source.UpdateSourceConditionValue)
				{
					// Status, no reason = success but skipped
					return ActionResult.Success;
				}
			}

			module.log.Debug($"Running update/pre-start stage {Source}");

			switch (Source.UpdateSource)
			{
				case GenericModuleConfig.UpdateSteps.None:
					break;

				case GenericModuleConfig.UpdateSteps.FetchURL:
					return await DownloadAndUnpack(Source);

				case GenericModuleConfig.UpdateSteps.ExtractArchive:
					return await ExtractArchive(Source, Source.UpdateSourceData);

				case GenericModuleConfig.UpdateSteps.CopyFilePath:
					// UpdateSourceArgs is the source and UpdateSourceData the destination; an
					// existing destination is kept unless OverwriteExistingFiles is set.
					if (Source.OverwriteExistingFiles || !File.Exists(Source.UpdateSourceData))
					{
						if (!File.Exists(Source.UpdateSourceArgs))
						{
							return ActionResult.FailureReason($"${Source.UpdateSourceArgs} does not exist.");
						}

						File.Copy(Source.UpdateSourceArgs, Source.UpdateSourceData, true);
					}

					if (Source.UnzipUpdateSource)
					{
						return await ExtractArchive(Source, Source.UpdateSourceData);
					}

					break;

				case GenericModuleConfig.UpdateSteps.MoveFile:
					// Moves UpdateSourceArgs to UpdateSourceData, deleting an existing destination
					// first because File.Move does not replace files.
					if (Source.OverwriteExistingFiles || !File.Exists(Source.UpdateSourceData))
					{
						if (File.Exists(Source.UpdateSourceData))
						{
							File.Delete(Source.UpdateSourceData);
						}

						File.Move(Source.UpdateSourceArgs, Source.UpdateSourceData);
					}

					break;

				case GenericModuleConfig.UpdateSteps.CreateDirectory:
					Directory.CreateDirectory(Source.UpdateSourceArgs);
					break;

				case GenericModuleConfig.UpdateSteps.SteamCMD:
					{
						if (module.steam == null)
						{
							module.log.Error("Steam helper is not available, cannot perform update.");
							return ActionResult.FailureReason("Steam helper not available");
						}

						State = ApplicationState.Installing;

						// UpdateSourceData holds the numeric app id; UpdateSourceArgs optionally
						// holds a client app id that defaults to the same id, and
						// UpdateSourceExtra an optional mod name.
						if (!int.TryParse(Source.UpdateSourceData, out int id))
							return ActionResult.Failure;

						var clientAppID = id;

						if (!string.IsNullOrWhiteSpace(Source.UpdateSourceArgs) && !int.TryParse(Source.UpdateSourceArgs, out clientAppID))
							return ActionResult.Failure;

						var clientgameid = string.IsNullOrWhiteSpace(Source.UpdateSourceExtra) ? null : Source.UpdateSourceExtra;

						module.steam.SteamWorkshopInstallDir = module.settings.App.GetTemplatedValue(module.settings.App.SteamWorkshopDownloadLocation, module.platform.OS);
						module.steam.InstallDir = Source.UpdateSourceTarget;

						module.steam.ForceWindowsDownload = Source.ForceDownloadPlatform == SupportedOS.Windows;

						module.steam.CurrentApp = new steamcmdplugin.Steamcmdhelper.AppInfo()
						{
							AnonymousLogin = module.settings.App.SteamUpdateAnonymousLogin,
							ID = id,
							Srcds = false,
							SteamCMD = true,
							ClientAppID = clientAppID,
							ModName = clientgameid,
							Server = module.settings.App.DisplayName,
							Args = string.Empty,
							ForceLogin = module.settings.App.SteamForceLoginPrompt,
							BetaTag = module.settings.App.GetTemplatedValue(Source.UpdateSourceVersion, module.platform.OS)
						};

						var task = module.steam.UpdateAndInstallApplication(module.settings.App.DisplayName, module.settings.App.GetTemplatedValue(Source.UpdateSourceVersion, module.platform.OS));
						await task.WaitForCompletionAsync();

						return task;

					}

				case GenericModuleConfig.UpdateSteps.Executable:
					return RunUpdateExecutable(Source);

				case GenericModuleConfig.UpdateSteps.StartApplication:
					{
						// Lets CheckApplicationInstalled accept the app before
						// HasSuccessfullyUpdatedAtLeastOnce is set; DoAppStartup(true) then leaves
						// the state at Updating.
						IgnoreUpdateStageInstallCheck = true;

						return DoAppStartup(true);
					}

				// Immediate mode has no readiness signal, so the stage waits a fixed 5 seconds;
				// the state returns to Updating afterwards.
				case GenericModuleConfig.UpdateSteps.WaitForStartupComplete:

					if (module.settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.Immediate)
					{
						await Task.Delay(5000);
					}
					else
					{
						await WaitForStateAsync(ApplicationState.Ready);
					}

					State = ApplicationState.Updating;
					return ActionResult.Success;

				case GenericModuleConfig.UpdateSteps.ShutdownApplication:
					Stop();
					await WaitForStateAsync(ApplicationState.Stopped, ApplicationState.Failed);
					return ActionResult.Success;

				case GenericModuleConfig.UpdateSteps.GithubRelease:
					return await DownloadGithubRelease(Source);

				case GenericModuleConfig.UpdateSteps.SetExecutableFlag:
					// Runs chmod +x on UpdateSourceArgs relative to RootDir; only LinuxAmd64 is
					// supported.
					if (module.platform.OS == SupportedOS.LinuxAmd64)
					{
						var result = Utilities.RunUtility(Utilities.UnixUtils.Chmod, "+x \"" + Source.UpdateSourceArgs + "\"", module.settings.App.RootDir);
						return result == 0 ? ActionResult.Success : ActionResult.FailureReason($"chmod returned code {result}");
					}
					else
					{
						return ActionResult.FailureReason("Not supported on this platform.");
					}

				case GenericModuleConfig.UpdateSteps.CreateSymlink:
					if (module.platform.OS == SupportedOS.LinuxAmd64)
					{
						// When UpdateSourceData already exists as a directory under RootDir the
						// link step is skipped; otherwise ln -s links UpdateSourceArgs to
						// UpdateSourceData.
						if (Directory.Exists(Path.Combine(module.settings.App.RootDir, Source.UpdateSourceData)))
						{
							return ActionResult.Success;
						}

						var result = Utilities.RunUtility(Utilities.UnixUtils.Ln, "-s \"" + Source.UpdateSourceArgs + "\" \"" + Source.UpdateSourceData + "\"", module.settings.App.RootDir);
						return result == 0 ? ActionResult.Success : ActionResult.FailureReason($"ln returned code {result}");
					}
					else
					{
						return ActionResult.FailureReason("Not supported on this platform.");
					}

				case GenericModuleConfig.UpdateSteps.GitRepo:
					var gitTask = ClonePullGitRepo(Source);
					await gitTask.WaitForCompletionAsync();
					return gitTask;

				case GenericModuleConfig.UpdateSteps.FetchURLfromJQ:
					return await DownloadFromJQ(Source);

				case GenericModuleConfig.UpdateSteps.CreateFile:
					// UpdateSourceArgs is the file path and UpdateSourceData its contents.
					if (Source.OverwriteExistingFiles || !File.Exists(Source.UpdateSourceArgs))
					{
						File.WriteAllText(Source.UpdateSourceArgs, Source.UpdateSourceData);
					}
					break;

				case GenericModuleConfig.UpdateSteps.DelegateToPlugin:
					if (UpdateProvider != null)
					{
						return UpdateProvider.Update(module.Backing, module.settings);
					}

					return ActionResult.FailureReason("No update provider (IUpdateProvider) was registered by any plugin, but DelegateToPlugin it was selected as an update stage.");
                case GenericModuleConfig.UpdateSteps.Pause:
                        // A non-numeric value skips the pause and still succeeds.
                        if (int.TryParse(Source.UpdateSourceArgs, out var seconds))
                        {
                            await Task.Delay(TimeSpan.FromSeconds(seconds));
                        }
                    return ActionResult.Success;
            }

			return ActionResult.Success;
		}

		/// <summary>
		/// Pulls when the target already contains a .git folder, otherwise clones UpdateSourceData
		/// into UpdateSourceTarget from the target's parent directory; git output is streamed to
		/// the console.
		/// </summary>
		private RunningTask ClonePullGitRepo(GenericModuleConfig.UpdateSourceInfo source)
		{
			if (string.IsNullOrWhiteSpace(source.UpdateSourceTarget) || string.IsNullOrWhiteSpace(source.UpdateSourceData))
			{
				return RunningTask.FailureReason("Target and Data must be set for GitRepo update steps.");
			}

			var gitPath = module.platform.OS == SupportedOS.Windows ? Utilities.GetEnvPathContaining("git.exe") : Utilities.GetEnvPathContaining("git");

			if (gitPath == null)
			{
				return RunningTask.FailureReason("'git' is not installed, but it is required by the current update stage.", "https://discourse.caldanix.com/t/amp-dependencies-git/1803?utm_source=ampmodal&utm_content=generic", "Support Article: AMP Depdencencies - Git");
			}

			var repoDir = Path.Combine(module.settings.App.BaseDirectory, source.UpdateSourceTarget);
			var repoDirParent = new DirectoryInfo(repoDir).Parent.FullName;

			if (Directory.Exists(Path.Combine(repoDir, ".git")))
			{
				return module.taskManager.CreateTask($"Updating {module.settings.App.DisplayName}").Run(t =>
				{
					module.log.Debug($"Updating {module.settings.App.DisplayName}");
					var result = Utilities.RunUtility(gitPath, "pull", repoDir, outputAction: s => InjectOuput("Git", s));
					if (result != 0)
					{
						module.log.Error($"Failed to update {module.settings.App.DisplayName}");
						t.End(TaskState.Failed, $"git pull returned code {result}");
						return;
					}

					t.End(TaskState.Completed);
				});
			}
			else
			{
				return module.taskManager.CreateTask($"Cloning {module.settings.App.DisplayName}").Run(t =>
				{
					module.log.Debug($"Cloning {module.settings.App.DisplayName}");
					var result = Utilities.RunUtility(gitPath, $"clone \"{source.UpdateSourceData}\" \"{source.UpdateSourceTarget}\"", repoDirParent, outputAction: s => InjectOuput("Git", s));
					if (result != 0)
					{
						module.log.Error($"Failed to clone {module.settings.App.DisplayName}");
						t.End(TaskState.Failed, $"git clone returned code {result}");
						return;
					}

					t.End(TaskState.Completed);
				});
			}
		}

		/// <summary>
		/// Fetches the JSON at UpdateSourceData, evaluates UpdateSourceArgs as a JSONPath through
		/// SelectTokens, takes the last matching string as the download URL, and runs it as a
		/// FetchURL stage.
		/// </summary>
		private async Task<ActionResult> DownloadFromJQ(GenericModuleConfig.UpdateSourceInfo Source)
		{
			string body = await GithubClient.GetStringAsync(Source.UpdateSourceData);

			var data = JObject.Parse(body);
			var path = data.SelectTokens(Source.UpdateSourceArgs).Select(t => t.Value<string>()).LastOrDefault();

			var subSource = new GenericModuleConfig.UpdateSourceInfo
			{
				UpdateSource = GenericModuleConfig.UpdateSteps.FetchURL,
				UnzipUpdateSource = Source.UnzipUpdateSource,
				OverwriteExistingFiles = Source.OverwriteExistingFiles,
				UpdateSourceData = path,
				UpdateSourceTarget = Source.UpdateSourceTarget,
				DeleteAfterExtract = Source.DeleteAfterExtract,
			};

			return await PerformUpdateStage(subSource);
		}

		private async Task<ActionResult> DownloadGithubRelease(GenericModuleConfig.UpdateSourceInfo Source)
		{
			var response = await GetLatestGithubReleaseUrl(Source.UpdateSourceArgs, Source.UpdateSourceData, Source.UpdateSourceVersion);

			var subSource = new GenericModuleConfig.UpdateSourceInfo
			{
				UpdateSource = GenericModuleConfig.UpdateSteps.FetchURL,
				UnzipUpdateSource = Source.UnzipUpdateSource,
				OverwriteExistingFiles = Source.OverwriteExistingFiles,
				UpdateSourceData = response,
				UpdateSourceTarget = Source.UpdateSourceTarget,
				DeleteAfterExtract = Source.DeleteAfterExtract,
			};

			return await PerformUpdateStage(subSource);
		}

		/// <summary>
		/// With both filename and version the download URL is built directly with no API call;
		/// otherwise the release metadata is fetched, with a blank version meaning the latest
		/// release.
		/// </summary>
		private async Task<string> GetLatestGithubReleaseUrl(string repo, string filename, string version = null)
		{
			if (!string.IsNullOrWhiteSpace(filename) && !string.IsNullOrWhiteSpace(version))
			{
				return $"https://github.com/{repo}/releases/download/{version}/{filename}";
			}

			if (string.IsNullOrWhiteSpace(version))
			{
				version = "latest";
			}

			string url = $"https://api.github.com/repos/{repo}/releases/{version}";
			module.log.Debug($"Fetching repo metadata from {url}...");

			var body = await GithubClient.GetStringAsync(url);

			var release = JsonConvert.DeserializeObject<GithubRelease>(body);

			// Without a filename the first asset's URL is used; with one, the URL is built from
			// the release's tag.
			if (string.IsNullOrEmpty(filename))
			{
				return release.assets.FirstOrDefault().browser_download_url;
			}

			return $"https://github.com/{repo}/releases/download/{release.tag_name}/{filename}";
		}

		[ScheduleableTask("Update the application")]
		public RunningTask Update()
		{
			var IncompleteSettings = module.DynamicSettingSpecs.Where(d => d.Required).Where(d =>
			{
				return string.IsNullOrWhiteSpace(module.settings.App.AppSettings.ValueOrDefault(d.FieldName, null));
			});

			if (IncompleteSettings.Any())
			{
				return RunningTask.FailureReason($"The following settings have no value, but are required for this application: {string.Join(",", IncompleteSettings.Select(m => m.DisplayName))}. Please fill in these settings before starting the server.", module.settings.Meta.ExtraSetupStepsURI);
			}

			bool isFastUpdate = module.settings.App.UpdateSources.Count(s => !s.IsFastStage) < 2;

			var MultiUpdateTask = module.taskManager.CreateTask("Running Update Tasks", isFastUpdate: isFastUpdate);
			MultiUpdateTask.FastDismiss = true;

			Task.Run(async () =>
			{
				await UpdateBusySemaphore.WaitAsync();

				State = ApplicationState.MidUpdate;

				int steps = 0;
				bool failedUpdate = false;
				string failureReason = null;

				foreach (var stage in module.settings.App.UpdateSources)
				{
					steps++;

					// Progress is the share of stages started, truncated: with 3 stages the steps
					// report 33, 66 and 100.
					float percent = (float)steps / module.settings.App.UpdateSources.Count * 100;

					MultiUpdateTask.Speed = $"Update step {steps}/{module.settings.App.UpdateSources.Count} - {stage.UpdateStageName}";
					MultiUpdateTask.ProgressPercent = (int)percent;

					try
					{
						var updateTask = await PerformUpdateStage(stage);

						if (updateTask is RunningTask rt)
						{
							// Link tasks so that even though we use an aggregate task, states are correct in dynamic task dock
							if (!isFastUpdate)
							{
								rt.ParentTaskId = MultiUpdateTask.Id;
							}

							await rt.WaitForCompletionAsync();

							if (!updateTask.Status)
							{
								// A cancelled stage returns the app to Stopped and ends the
								// aggregate as completed; any other failure ends the run as
								// Failed.
								State = ((rt.State == TaskState.Cancelled) ? ApplicationState.Stopped : ApplicationState.Failed);

								if (rt.State == TaskState.Cancelled)
								{
									UpdateBusySemaphore.Release();
									MultiUpdateTask.End(TaskState.Completed);
									return;
								}

								failureReason = updateTask.Reason;
								State = ApplicationState.Failed;
								failedUpdate = true;
								break;
							}
						}
						else
						{
							if (!updateTask.Status)
							{
								failureReason = updateTask.Reason;
								State = ApplicationState.Failed;
								failedUpdate = true;
								break;
							}
						}
					}
					catch (Exception e)
					{
						module.log.Error($"Error performing update stage {stage.UpdateStageName}");
						module.log.WriteException(e);
						failureReason = "Error performing update stage " + stage.UpdateStageName + ": " + e.Message;
						failedUpdate = true;
						break;
					}
				}

				if (failedUpdate)
				{
					MultiUpdateTask.End(TaskState.Failed, failureReason);
					State = ApplicationState.Failed;
					UpdateBusySemaphore.Release();
					return;
				}

				try
				{
					// Backup exclusion files are only written on the first successful update,
					// crawling up to eight directory levels below RootDir.
					if (!module.settings.App.HasSuccessfullyUpdatedAtLeastOnce)
					{
						MultiUpdateTask.Description = "Setting up backup exclusions...";
						MultiUpdateTask.IsIndeterminate = true;
						MultiUpdateTask.PushUpdates(false);
						SetupSmartBackupExclusions(new DirectoryInfo(module.settings.App.RootDir), 8);
					}

					module.settings.App.HasSuccessfullyUpdatedAtLeastOnce = true;

					MultiUpdateTask.End(TaskState.Completed);
					State = ApplicationState.Stopped;
					module.WriteMetaconfigs();

					// OneShot stages are removed after a successful run, so they never execute
					// again.
					module.settings.App.UpdateSources.RemoveAll(s => s.OneShot);

					if (StartAfterUpdate)
					{
						Start();
						StartAfterUpdate = false;
					}
				}
				finally
				{
					UpdateBusySemaphore.Release();
				}

			});

			return MultiUpdateTask;
		}

		/// <summary>
		/// The helper task is always ended as completed; a non-zero exit code is reported only
		/// through the returned result.
		/// </summary>
		private ActionResult RunUpdateExecutable(GenericModuleConfig.UpdateSourceInfo source)
		{
			var task = module.taskManager.CreateTask("Running Update Executable", "", false, true);
			task.FastDismiss = true;
			try
			{
				var shortName = Path.GetFileNameWithoutExtension(source.UpdateSourceData).ToLower();

				int result = Utilities.RunUtility(source.UpdateSourceData, source.UpdateSourceArgs, outputAction: s => InjectOuput(shortName, s));


				task.End(TaskState.Completed);

				return result == 0 ? ActionResult.Success : ActionResult.FailureReason($"{source.UpdateSourceData} failed with exit code {result}");
			}
			catch (Exception e)
			{
				task.End(TaskState.Failed, e.Message);
				return ActionResult.Failure;
			}
		}

		private async Task<ActionResult> DownloadAndUnpack(GenericModuleConfig.UpdateSourceInfo info)
		{
			if (module.settings.App.RootDir == null)
			{
				return ActionResult.FailureReason("Application RootDir cannot be null.");
			}

			if (info.UpdateSourceData == null)
			{
				return ActionResult.FailureReason("UpdateSourceData cannot be null.");
			}

			// The saved file name is UpdateSourceArgs when given, otherwise the last segment of
			// the URL, placed under RootDir and the optional target folder.
			var outputFilename = string.IsNullOrWhiteSpace(info.UpdateSourceArgs) ? Path.GetFileName(info.UpdateSourceData) : info.UpdateSourceArgs;

			var savetarget = string.IsNullOrWhiteSpace(info.UpdateSourceTarget) ?
				Path.Combine(module.settings.App.RootDir, outputFilename) :
				Path.Combine(module.settings.App.RootDir, info.UpdateSourceTarget, outputFilename);

			// An existing file is only downloaded again when it is to be unzipped or overwritten.
			if (!info.UnzipUpdateSource && !info.OverwriteExistingFiles && File.Exists(savetarget))
			{
				module.log.Info($"Skipping download - target already exists ({savetarget})");
				return ActionResult.Success;
			}

			var task = module.taskManager.CreateTask("Downloading " + module.settings.App.DisplayName);
			var downloadResult = await Utilities.DownloadFileWithProgressAsync(info.UpdateSourceData, savetarget, task, false, "CaldaNix/AMP_DLM");


			if (info.UnzipUpdateSource)
			{
				var result = await ExtractArchive(info, savetarget);

				if (!result.Status)
				{
					task.End(TaskState.Failed, result.Reason);
					return result;
				}
				else
				{
					task.End(TaskState.Completed);
					return ActionResult.Success;
				}
			}

			task.End(downloadResult ? TaskState.Completed : TaskState.Failed);

			return downloadResult ? ActionResult.Success : ActionResult.Failure;
		}

		private async Task<ActionResult> ExtractArchive(GenericModuleConfig.UpdateSourceInfo info, string archiveFilename)
		{
			// Extracts into BaseDirectory when no target is set, otherwise into RootDir combined
			// with the target.
			var toTarget = Path.GetFullPath(string.IsNullOrWhiteSpace(info.UpdateSourceTarget) ?
				BaseDirectory :
				Path.Combine(module.settings.App.RootDir, info.UpdateSourceTarget));


			var ext = Path.GetExtension(archiveFilename).ToLower();
			archiveFilename = Path.GetFullPath(archiveFilename);

			module.log.Info($"Extracting {archiveFilename} to {toTarget}...");

			switch (ext)
			{
				case ".zip":
					try
					{
						using (var zip = new ZipFile(archiveFilename))
						{
							await zip.ExtractAllAsync(toTarget, info.OverwriteExistingFiles ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.DoNotOverwrite, null);
						}
					}
					catch (Exception e)
					{
						module.log.WriteException(e);
						return ActionResult.FailureReason(e.Message);
					}
					break;

				case ".tar":
				case ".bz2":
				case ".tgz":
				case ".gz":
					// .tar, .bz2, .gz, and .tgz files are extracted using tar
					var utilityname = module.platform.OS == SupportedOS.Windows ? "tar.exe" : "tar";
					var tarPath = Utilities.GetEnvPathContaining(utilityname);

					if (tarPath == null)
					{
						return ActionResult.FailureReason($"'{utilityname}' is not installed.");
					}

					// ".tar" and ".bz2" use "xvf"; ".gz" and ".tgz" use "zxf". tar runs with the
					// target as its working directory, so files land there.
					string tarArgs = ((ext == ".bz2" || ext == ".tar") ? "xvf" : "zxf");

					var tarResult = Utilities.RunUtility(tarPath, $"{tarArgs} \"{archiveFilename}\"", Path.GetFullPath(toTarget));
					if (tarResult != 0)
					{
						return ActionResult.FailureReason($"tar returned exit code {tarResult} while attempting to extract archive.");
					}

					break;

				// .7z files are extracted using 7z.exe on Windows (if installed), or 7z on Linux (if installed)
				case ".7z":
					var sevenZipName = module.platform.OS == SupportedOS.Windows ? "7z.exe" : "7z";
					var sevenZipPath = Utilities.GetEnvPathContaining(sevenZipName);


					// On Windows, when 7z.exe is not on PATH, 7zr.exe on PATH is tried, then the
					// 7-Zip folders under both Program Files directories.
					if ((module.platform.OS == SupportedOS.Windows) && (sevenZipPath == null))
					{
						var possibleUtilityPath = Utilities.GetEnvPathContaining("7zr.exe") ?? Environment.ExpandEnvironmentVariables(@"%programfiles%\7-Zip\7z.exe");

						if (File.Exists(possibleUtilityPath))
						{
							sevenZipPath = possibleUtilityPath;
						}
						else
						{
							possibleUtilityPath = Environment.ExpandEnvironmentVariables(@"%programfiles(x86)%\7-Zip\7z.exe");

							if (File.Exists(possibleUtilityPath))
							{
								sevenZipPath = possibleUtilityPath;
							}
						}
					}

					if (sevenZipPath == null)
					{
						return ActionResult.FailureReason($"'{sevenZipName}' is not installed.");
					}

					// "-aoa" overwrites existing files without prompting, whatever
					// OverwriteExistingFiles says.
					var sevenZipArgs = "x -aoa -o\"" + toTarget + "\"";

					var resultCode = Utilities.RunUtility(sevenZipPath, $"{sevenZipArgs} \"{archiveFilename}\"", Path.GetFullPath(toTarget));
					if (resultCode != 0)
					{
						return ActionResult.FailureReason($"7z returned exit code {resultCode} while attempting to extract archive.");
					}

					break;

				default:
					return ActionResult.FailureReason("The downloaded file is not a supported archive on this platform.");
			}

			if (info.DeleteAfterExtract)
				File.Delete(archiveFilename);

			return ActionResult.Success;
		}

		/// <summary>
		/// Counts consecutive ticks with no users while Ready and sleep is enabled; reaching
		/// SleepDelayMinutes, for example 10 empty ticks with a delay of 10, resets the counter and
		/// puts the server to sleep.
		/// </summary>
		public void Tick(object sender, EventArgs e)
		{
			// Sleep tracking/controller
			if (State == ApplicationState.Ready && module.settings.Limits.SleepMode && module.settings.App.SupportsUniversalSleep)
			{
				if (!Users.Any() && SleepServer.IsAvailable)
				{
					this.SleepEmptyMinutes++;

					if (this.SleepEmptyMinutes >= module.settings.Limits.SleepDelayMinutes)
					{
						this.SleepEmptyMinutes = 0;
						Sleep();
						return;
					}
				}
				else
				{
					this.SleepEmptyMinutes = 0;
				}
			}
			else
			{
				this.SleepEmptyMinutes = 0;
			}

			// Test Heartbeat
			if (module.settings.App.RCONHeartbeatMinutes > 0m
				&& State == ApplicationState.Ready
				&& module.settings.App.HasWriteableConsole)
			{
				// For intervals under a minute a background loop sends the command repeatedly over
				// 60 seconds: 0.25 minutes gives 15-second gaps and four sends at 0, 15, 30 and 45
				// seconds.
				if (module.settings.App.RCONHeartbeatMinutes < 1)
				{
					Task.Run(async () =>
					{
						var HeartbeatSeconds = Math.Max(1, (int)Math.Floor(60m * module.settings.App.RCONHeartbeatMinutes));

						var elapsed = 0;
						while (elapsed < 60)
						{
							WriteLine(module.settings.App.RCONHeartbeatCommand);

							await Task.Delay(HeartbeatSeconds * 1000);

							elapsed += HeartbeatSeconds;
						}
					});
				}
				else if (module.settings.App.RCONHeartbeatMinutes >= 1)
				{
					// Whole minutes since the Unix epoch are tested against the interval, so with
					// 5 the command goes out whenever the minute count is divisible by 5, and with
					// 1.5 every third minute.
					var elapsed = (decimal)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60);
					var modulo = elapsed % module.settings.App.RCONHeartbeatMinutes;

					if (modulo == 0)
					{
						WriteLine(module.settings.App.RCONHeartbeatCommand);
					}
				}
			}
		}
		#endregion
		#region Update Management 
		public override bool CanUpdateApplication => module.settings.App.UpdateSources.Any();
		
		private int SleepEmptyMinutes = 0;

		#endregion

		#region Base Dir 
		/// <summary>
		/// A blank BaseDirectory setting falls back to RootDir.
		/// </summary>
		public string BaseDirectory
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(module.settings.App.BaseDirectory))
				{
					return module.settings.App.BaseDirectory;
				}

				return module.settings.App.RootDir;
			}
			set
			{
				module.settings.App.BaseDirectory = value;
			}
		}
		#endregion

		#region Generic Update Providers
		internal IUpdateProvider UpdateProvider { get; set; }
		#endregion

		#region Metrics

		public IDictionary<string, MetricInfo> Metrics { get; private set; } = new Dictionary<string, MetricInfo>();

		#endregion

		#region Smart Backup Exclusions

		private readonly string[] defaultExclusions =
		{
			"*.lck",
			"*.tmp",
			"*.log",
			"*.log.gz",
			"temp",
			"logs",
		};

		/// <summary>
		/// Writes a ".autoExclude" file in every directory reached by a depth-first crawl; depth is
		/// measured as the number of path segments below Parent, and directories are descended
		/// while that difference is at most MaxDepth.
		/// </summary>
		private void SetupSmartBackupExclusions(DirectoryInfo Parent, int MaxDepth = 8)
		{
			var toCrawl = new Stack<DirectoryInfo>();

			var parentDepth = Parent.FullName.Split(Path.DirectorySeparatorChar).Length;

			toCrawl.Push(Parent);

			try
			{
				// Metaconfig file names and configured exemptions are turned into wildcard
				// regexes; files matching any of them are never listed.
				var toNeverExclude = module.MetaConfigFiles.Select(m => Path.GetFileName(m.ConfigFile))
					.Union(module.settings.App.SmartExcludeExemptions)
					.Select(Wildcard.ToRegex);

				while (toCrawl.Any())
				{
					var dir = toCrawl.Pop();
					var currentDepth = dir.FullName.Split(Path.DirectorySeparatorChar).Length;

					var exclusionFile = Path.Combine(dir.FullName, ".autoExclude");

					if (File.Exists(exclusionFile))
					{
						module.log.Debug($"Found backup existing exclusion file in {dir.Name}, skipping...");
					}

					if (currentDepth - parentDepth <= MaxDepth)
					{
						dir.EnumerateDirectories().ForEach(toCrawl.Push);
					}

					// Every remaining file name in the directory is listed, plus the default
					// patterns, with duplicates removed by Union.
					var lines = dir.EnumerateFiles()
									.Where(f => !toNeverExclude.Any(e => e.IsMatch(f.Name)))
									.Select(f => f.Name)
									.Union(defaultExclusions);

					File.WriteAllLines(exclusionFile, lines);
					module.log.Debug($"Wrote backup exclusion file in {dir.FullName}");
				}
			}
			catch (Exception e)
			{
				module.log.Error($"Exception setting up backup exclusions.");
				module.log.WriteException(e);
			}
		}

		#endregion
	}
}
