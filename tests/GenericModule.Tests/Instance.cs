using GenericModule;
using ModuleShared;
using Newtonsoft.Json;
using steamcmdplugin;

// ModuleMain reads its files from the current folder, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenericModule.Tests
{
    // An instance folder, loaded the way the example host loads it.
    public sealed class Instance : IDisposable
    {
        // A small application: prints the lines that the default regexes expect and answers what it reads.
        public const string EchoServer = """
            #!/bin/sh
            t() { date +%H:%M:%S; }
            echo "[$(t)] [INFO] Starting $* $GREETING"
            echo "[$(t)] [INFO] Ready."
            while read -r line; do
              case "$line" in
                stop) exit 0 ;;
                join\ *) echo "[$(t)] [INFO] \"${line#join }\" (${line#join }-id) connected from [127.0.0.1:50000]" ;;
                leave\ *) echo "[$(t)] [INFO] \"${line#leave }\" (${line#leave }-id) disconnected (Reason: quit)" ;;
                say\ *) echo "[$(t)] [CHAT] <Alice> ${line#say }" ;;
                *) echo "[$(t)] [INFO] You said: $line" ;;
              esac
            done
            """;

        private readonly string previousFolder = Directory.GetCurrentDirectory();
        public readonly string Folder = Directory.CreateTempSubdirectory("instance").FullName;
        public ModuleMain Module;
        public GenericApp App;
        public WebMethodsBase Api;

        // The settings are GenericModuleConfig's sections; files are written into the instance folder first.
        public Instance(object settings, object manifest = null, object metaconfig = null, params (string Path, string Contents)[] files)
        {
            Directory.SetCurrentDirectory(Folder);
            File.WriteAllText("GenericModuleConfig.json", JsonConvert.SerializeObject(settings));
            if (manifest != null)
            {
                File.WriteAllText("configmanifest.json", JsonConvert.SerializeObject(manifest));
            }
            if (metaconfig != null)
            {
                File.WriteAllText("metaconfig.json", JsonConvert.SerializeObject(metaconfig));
            }
            foreach (var (path, contents) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, contents);
            }

            var log = Utilities.DefaultLogger;
            var features = new FeatureManager();
            features.Register(new Steamcmdhelper());
            Module = new ModuleMain(log, new JsonConfigSerializer(), new PlatformInfo(), new RunningTasksManager(log), features, null);
            Module.Init(out var application, out Api);
            Module.PostInit();
            App = (GenericApp)application;
        }

        // Settings that run the echo server from the instance's application folder.
        public static Dictionary<string, object> EchoApp(params (string Key, object Value)[] more)
        {
            var app = new Dictionary<string, object>
            {
                ["RootDir"] = "./app/",
                ["BaseDirectory"] = "./app/",
                ["ExecutableLinux"] = "/bin/sh",
                ["CommandLineArgs"] = "server.sh {{$FormattedArgs}}",
                ["ExitTimeout"] = 5,
                ["HasSuccessfullyUpdatedAtLeastOnce"] = true,
            };
            foreach (var (key, value) in more)
            {
                app[key] = value;
            }
            return app;
        }

        public static Instance Echo(params (string Key, object Value)[] more) => new Instance(new { App = EchoApp(more) }, files: ("app/server.sh", EchoServer));

        public static int FreePort()
        {
            using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }

        public async Task WaitUntil(Func<bool> condition, string what)
        {
            for (var waited = 0; !condition(); waited += 50)
            {
                Assert.True(waited < 20000, "Timed out waiting for " + what);
                await Task.Delay(50);
            }
        }

        public Task WaitForState(ApplicationState state) => WaitUntil(() => App.State == state, state.ToString());

        public Task WaitForStopped() => WaitUntil(() => App.State == ApplicationState.Stopped && App.ApplicationProcess == null, "the application to stop");

        public Task WaitForSleeping() => WaitUntil(() => App.State == ApplicationState.Sleeping && App.ApplicationProcess == null, "the application to sleep");

        public Task WaitForConsole(string contents) => WaitUntil(() => App.ConsoleEntries.Any(e => e.Contents.Contains(contents)), contents);

        public async Task StartReady()
        {
            Assert.True(App.Start().Status);
            await WaitForState(ApplicationState.Ready);
        }

        public void Dispose()
        {
            if (App.ApplicationProcess != null)
            {
                App.Kill();
                WaitForStopped().Wait();
            }
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(Folder, true);
        }
    }
}
