// Stand-in for the host's services (ModuleShared): the interfaces that the Generic Module is handed, and small
// working classes for them that the example host and the tests create.
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ModuleShared
{
    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Debug(string message);
        void Developer(string message);
        void WriteException(Exception exception);
        void Chat(string user, string message);
        void ConsoleOutput(string line);
    }

    public interface IConfigSerializer
    {
        T Load<T>(string name, bool saveIfMissing) where T : new();
        void Save(object store, string name);
    }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
        Architecture SystemType { get; }
        VirtualizationType Virtualization { get; }
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name, string description = "", bool hidden = false, bool showProgress = true, bool cancellable = true, bool isFastUpdate = false);
    }

    public interface IFeatureManager
    {
        T RequestFeature<T>() where T : class;
        bool GetFeatureIsAvailable<T>() where T : class;
    }

    public interface IAMPInstanceInfo { }

    // Writes every line to standard output with its level.
    public class ConsoleLogger : ILogger
    {
        private static void Write(string level, object message) => Console.WriteLine($"[{level}] {message}");

        public void Info(string message) => Write("Info", message);
        public void Warning(string message) => Write("Warning", message);
        public void Error(string message) => Write("Error", message);
        public void Debug(string message) => Write("Debug", message);
        public void Developer(string message) => Write("Developer", message);
        public void WriteException(Exception exception) => Write("Error", exception);
        public void Chat(string user, string message) => Write("Chat", $"<{user}> {message}");
        public void ConsoleOutput(string line) => Write("Console", line);
    }

    // Keeps each settings store as JSON in "<type name><name>.json" in the current folder.
    public class JsonConfigSerializer : IConfigSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new StringEnumConverter() }
        };

        public T Load<T>(string name, bool saveIfMissing) where T : new()
        {
            var path = typeof(T).Name + name + ".json";
            if (File.Exists(path))
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings);
            }
            var store = new T();
            if (saveIfMissing)
            {
                Save(store, name);
            }
            return store;
        }

        public void Save(object store, string name)
        {
            File.WriteAllText(store.GetType().Name + name + ".json", JsonConvert.SerializeObject(store, Settings));
        }
    }

    public class PlatformInfo : IPlatformInfo
    {
        public SupportedOS OS { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? SupportedOS.Windows : SupportedOS.Linux;
        public Architecture SystemType { get; } = RuntimeInformation.OSArchitecture is System.Runtime.InteropServices.Architecture.Arm or System.Runtime.InteropServices.Architecture.Arm64 ? Architecture.Arm : Architecture.X86;
        public VirtualizationType Virtualization { get; } = VirtualizationType.None;
    }

    // Hands out tasks and logs when each starts and how it ends.
    public class RunningTasksManager(ILogger log) : IRunningTasksManager
    {
        public RunningTask CreateTask(string name, string description = "", bool hidden = false, bool showProgress = true, bool cancellable = true, bool isFastUpdate = false)
        {
            var task = new RunningTask(name, description);
            log.Info($"Task started: {name}");
            task.Updated += (s, e) =>
            {
                if (task.State != TaskState.Running)
                {
                    log.Info($"Task {task.State}: {name}{(task.Reason == null ? "" : " - " + task.Reason)}");
                }
            };
            return task;
        }
    }

    // The features that the host's other plug-ins registered.
    public class FeatureManager : IFeatureManager
    {
        private readonly List<object> features = new List<object>();

        public void Register(object feature) => features.Add(feature);

        public T RequestFeature<T>() where T : class => features.OfType<T>().FirstOrDefault();

        public bool GetFeatureIsAvailable<T>() where T : class => features.OfType<T>().Any();
    }
}
