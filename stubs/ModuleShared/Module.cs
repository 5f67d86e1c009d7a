// Stand-in for the host SDK's (ModuleShared) module side: the base classes and interfaces that a module implements
// and the host drives, the application server base, and the data that passes between them.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public abstract class AppModule
    {
        public abstract bool HasFrontendContent { get; }
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public virtual void PostInit() { }
        public abstract IEnumerable<SettingStore> SettingStores { get; }
    }

    public abstract class SettingStore { }

    public abstract class SettingSectionStore { }

    // The host calls the [JSONMethod] methods of a module's web methods by name.
    public abstract class WebMethodsBase { }

    public interface IDynamicSettingsProvider
    {
        IEnumerable<DynamicSettingSpec> DynamicSettingSpecs { get; }
        IDictionary<string, string> Backing { get; }
        void SaveChanges(string key, string value);
    }

    public class DynamicSettingSpec
    {
        public string DisplayName { get; set; }
        public string FieldName { get; set; }
        public string ParamFieldName { get; set; }
        public string InputType { get; set; }
        public string DefaultValue { get; set; }
        public Dictionary<string, string> EnumValues { get; set; }
        public string Special { get; set; }
        public bool IncludeInCommandLine { get; set; }
        public bool SkipIfEmpty { get; set; }
        public bool IsFlagArgument { get; set; }
        public string FlagValue { get; set; }
        public bool Required { get; set; }
        public bool ExcludeFromImport { get; set; }
    }

    public class PortRequirement
    {
        public string Name { get; set; }
        public string Ref { get; set; }
        public int Port { get; set; }
        public List<PortRequirement> ChildPorts { get; set; }
    }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        event EventHandler<ApplicationStateChangeEventArgs> StateChanged;
        bool SupportsSleep { get; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        RunningTask Update();
        ActionResult Sleep();
    }

    public interface IHasReadableConsole
    {
        IEnumerable<ConsoleEntry> ConsoleEntries { get; }
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        event EventHandler<UserEventArgs> UserJoins;
        event EventHandler<UserEventArgs> UserLeaves;
        event EventHandler<UserEventArgs> FirstUserJoins;
        event EventHandler<UserEventArgs> LastUserLeaves;
        event EventHandler<UserChatEventArgs> PlayerChats;
    }

    // The host calls Tick once a minute.
    public interface IUpdateInterval
    {
        void Tick(object sender, EventArgs e);
    }

    public interface IReportMetrics
    {
        IDictionary<string, MetricInfo> Metrics { get; }
    }

    public abstract class AppServerBase
    {
        private ApplicationState state;
        private readonly ConcurrentQueue<ConsoleEntry> consoleEntries = new ConcurrentQueue<ConsoleEntry>();

        protected AppServerBase(object owner) { }

        public event EventHandler<ApplicationStateChangeEventArgs> StateChanged;

        public ApplicationState State
        {
            get => state;
            set
            {
                if (state == value)
                {
                    return;
                }
                state = value;
                if (value == ApplicationState.Starting)
                {
                    StartTime = DateTime.UtcNow;
                }
                StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs(value));
            }
        }

        public DateTime StartTime { get; private set; }
        public AMPProcess ApplicationProcess { get; set; }
        public IEnumerable<ConsoleEntry> ConsoleEntries => consoleEntries;
        public OrderedDictionary<Regex, Func<Match, bool>> MessageHandlers { get; } = new OrderedDictionary<Regex, Func<Match, bool>>();
        public virtual bool SupportsSleep => false;
        public virtual bool CanUpdateApplication => false;

        // Hands the line to each handler whose regex matches, in order; a handler that returns true consumes it.
        public bool ProcessOutput(string line)
        {
            foreach (var (regex, handler) in MessageHandlers)
            {
                var match = regex.Match(line);
                if (match.Success && handler(match))
                {
                    return true;
                }
            }
            return false;
        }

        public void AddConsoleEntry(ConsoleEntry entry) => consoleEntries.Enqueue(entry);

        public void InjectOuput(string source, string line)
        {
            AddConsoleEntry(new ConsoleEntry { Contents = line, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });
            Utilities.DefaultLogger.ConsoleOutput($"[{source}] {line}");
        }

        public Task WaitForStateAsync(params ApplicationState[] states)
        {
            var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void Check(object sender, ApplicationStateChangeEventArgs e)
            {
                if (states.Contains(State))
                {
                    StateChanged -= Check;
                    reached.TrySetResult();
                }
            }
            StateChanged += Check;
            Check(this, null);
            return reached.Task;
        }
    }

    public class AMPProcess : Process
    {
        public bool Win32RequiresConsoleAssistant { get; set; }
        public bool LinuxRequiresBufferFix { get; set; }
        public bool Win32CAUnityCompatibility { get; set; }
        public Process MonitorProcess { get; private set; }

        // Windows console control events have no counterpart outside Windows.
        public void SendWin32CTRLC() { }

        public void UpdateMonitorProc(Process process) => MonitorProcess = process;

        public Task<bool> WaitForExitAsync(int milliseconds) => Task.Run(() => WaitForExit(milliseconds));
    }

    public class ConsoleEntry
    {
        public string Contents { get; set; }
        public string Source { get; set; }
        public string SourceId { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class SimpleUser
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string UID { get; set; }
        public string SessionID { get; set; }
        public DateTime JoinTime { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
    }

    public class UserEventArgs(SimpleUser user) : EventArgs
    {
        public SimpleUser User { get; } = user;
    }

    public class UserChatEventArgs(SimpleUser user, string message) : UserEventArgs(user)
    {
        public string Message { get; } = message;
    }

    public class ApplicationStateChangeEventArgs(ApplicationState nextState) : EventArgs
    {
        public ApplicationState NextState { get; } = nextState;
    }

    public class MetricInfo
    {
        public int RawValue { get; set; }
        public string Units { get; set; }
    }
}
