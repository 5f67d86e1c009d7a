using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ModuleShared;

namespace GenericModule.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public async Task StartBuildsTheCommandLineRunsPreStartStagesAndReachesReadyByRegex()
        {
            var manifest = new[] { new { FieldName = "ServerName", DefaultValue = "Main", ParamFieldName = "name", IncludeInCommandLine = true } };
            var app = Instance.EchoApp(
                ("CommandLineArgs", "server.sh {{$FormattedArgs}} {{Linux:onlinux}}{{Windows:onwindows}}"),
                ("EnvironmentVariables", new { GREETING = "hi-{{ServerName}}" }),
                ("PreStartStages", new[] { new { UpdateSourcePlatform = "Both", UpdateSource = "CreateFile", UpdateSourceArgs = "prestart.txt", UpdateSourceData = "ran", OneShot = true } }));
            using var instance = new Instance(new { App = app }, manifest, null, ("app/server.sh", Instance.EchoServer));

            await instance.StartReady();

            await instance.WaitForConsole("Starting +name Main onlinux hi-Main");
            Assert.Equal("ran", File.ReadAllText("prestart.txt"));
            Assert.Empty(instance.Module.settings.App.PreStartStages);
        }

        [Fact]
        public async Task TheChildProcessMonitorFollowsTheLargestMatchingProcess()
        {
            const string workers = """
                #!/bin/sh
                python3 -c 'import time; b = b"x" * (64 << 20); time.sleep(20)' monitored-worker &
                sleep 0.5
                python3 -c 'import time; time.sleep(20)' monitored-worker &
                exec sh server.sh
                """;
            var app = Instance.EchoApp(("CommandLineArgs", "workers.sh"), ("MonitorChildProcessName", "monitored-worker"));
            using var instance = new Instance(new { App = app }, null, null, ("app/server.sh", Instance.EchoServer), ("app/workers.sh", workers));

            await instance.StartReady();

            Assert.True(instance.App.ApplicationProcess.MonitorProcess.WorkingSet64 > 32 << 20);
        }

        [Fact]
        public void StartRefusesMissingSettingsExecutablesAndBindings()
        {
            string Refusal(object app, object manifest = null)
            {
                using var instance = new Instance(new { App = app }, manifest);
                var result = instance.App.Start();
                Assert.False(result.Status);
                return result.Reason;
            }

            var required = new[] { new { DisplayName = "Server Name", FieldName = "ServerName", Required = true } };
            Assert.Contains("Server Name", Refusal(new { HasSuccessfullyUpdatedAtLeastOnce = true }, required));
            Assert.Contains("does not exist in $PATH", Refusal(new { HasSuccessfullyUpdatedAtLeastOnce = true, ExecutableLinux = "$PATH/no-such-program" }));
            Assert.Contains("missing.sh does not exist", Refusal(new { HasSuccessfullyUpdatedAtLeastOnce = true, ExecutableLinux = "missing.sh" }));
            Assert.Contains("specific IP address", Refusal(new { HasSuccessfullyUpdatedAtLeastOnce = true, ExecutableLinux = "$PATH/sh", ForceIPBinding = true }));
            Assert.Contains("IPv4 address", Refusal(new { HasSuccessfullyUpdatedAtLeastOnce = true, ExecutableLinux = "$PATH/sh", ApplicationIPBinding = "::1" }));
        }

        [Fact]
        public async Task ConsoleOutputBecomesEntriesAndTracksUsersAndChat()
        {
            using var instance = Instance.Echo();
            var events = new List<string>();
            instance.App.UserJoins += (s, e) => events.Add("joined " + e.User.Name);
            instance.App.PlayerChats += (s, e) => events.Add("said " + e.Message);
            instance.App.LastUserLeaves += (s, e) => events.Add("last left " + e.User.Name);
            await instance.StartReady();

            instance.App.WriteLine("join Alice");
            await instance.WaitUntil(() => instance.App.Users.Any(), "Alice to join");
            Assert.Equal("Alice-id", instance.App.Users.Single().Id);
            instance.App.WriteLine("leave Nobody");
            instance.App.WriteLine("say hello all");
            instance.App.WriteLine("leave Alice");
            await instance.WaitUntil(() => !instance.App.Users.Any(), "Alice to leave");

            Assert.Equal(["joined Alice", "said hello all", "last left Alice"], events);
            Assert.Contains(instance.App.ConsoleEntries, e => e.Type == "Chat" && e.Source == "Alice" && e.Contents == "hello all");
            Assert.Contains(instance.App.ConsoleEntries, e => e.Source == "Console" && e.Contents.EndsWith("disconnected (Reason: quit)"));
        }

        [Fact]
        public async Task ConsoleFiltersThrowsAwayAndReadsMetrics()
        {
            var console = new { FilterMatchRegex = "secret", FilterMatchReplacement = "*****", ThrowawayMessageRegex = "You said: noise$", MetricsRegex = @"You said: tps (?<TPS>[\d.]+)$" };
            using var instance = new Instance(new { App = Instance.EchoApp(), Console = console }, files: ("app/server.sh", Instance.EchoServer));
            await instance.StartReady();

            instance.App.WriteLine("noise");
            instance.App.WriteLine("tps 19.6");
            instance.App.WriteLine("my secret");

            await instance.WaitForConsole("You said: my *****");
            Assert.DoesNotContain(instance.App.ConsoleEntries, e => e.Contents.Contains("noise") || e.Contents.Contains("secret"));
            Assert.Equal(19, instance.App.Metrics["TPS"].RawValue);
        }

        [Fact]
        public async Task TheUdpLogIsReadAsConsoleOutput()
        {
            using var instance = Instance.Echo(("UDPLogger", true), ("ApplicationIPBinding", "127.0.0.1"));
            await instance.StartReady();
            var logAddress = instance.App.ConsoleEntries.Select(e => System.Text.RegularExpressions.Regex.Match(e.Contents, @"\+logaddress_add 127\.0\.0\.1:(\d+)")).Single(m => m.Success);

            using var udp = new UdpClient();
            var packet = Encoding.Latin1.GetBytes("\xFF\xFF\xFF\xFFRL 12/10/2026 - 17:00:00: hello from the log\n\0");
            await udp.SendAsync(packet, new IPEndPoint(IPAddress.Loopback, int.Parse(logAddress.Groups[1].Value)));

            await instance.WaitForConsole("L 12/10/2026 - 17:00:00: hello from the log");
        }

        [Fact]
        public async Task WriteLineReachesTheApplicationThroughStandardInput()
        {
            using var instance = Instance.Echo();
            await instance.StartReady();

            instance.App.WriteLine("hello there");

            await instance.WaitForConsole("You said: hello there");

            // A heartbeat under a second is sent once a second.
            instance.Module.settings.App.RCONHeartbeatMinutes = 0.001m;
            instance.App.Tick(null, EventArgs.Empty);
            await instance.WaitForConsole("You said: ping");
            await Task.Delay(1500);
            Assert.InRange(instance.App.ConsoleEntries.Count(e => e.Contents.EndsWith("You said: ping")), 1, 5);
        }

        [Fact]
        public async Task TelnetRconLogsInMakesTheApplicationReadyAndCarriesCommands()
        {
            using var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            using var instance = Instance.Echo(("AdminMethod", "TelnetRCON"), ("ApplicationReadyMode", "RCONConnected"), ("ApplicationIPBinding", "127.0.0.1"),
                ("Ports", new[] { new { Ref = "RemoteAdminPort", Port = port } }), ("RemoteAdminPassword", "secret"), ("AdminLoginTransform", "MD5_Upper"),
                ("TelnetLoginFormat", "login {0}"), ("RCONConnectDelaySeconds", 0), ("RCONHeartbeatMinutes", 1));

            Assert.True(instance.App.Start().Status);
            using var client = await server.AcceptTcpClientAsync();
            var reader = new StreamReader(client.GetStream());
            Assert.Equal("login " + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("secret"))), await reader.ReadLineAsync());
            await instance.WaitForState(ApplicationState.Ready);

            instance.App.WriteLine("players");
            Assert.Equal("players", await reader.ReadLineAsync());
            await new StreamWriter(client.GetStream()) { AutoFlush = true }.WriteLineAsync("0 players online");
            await instance.WaitForConsole("0 players online");

            instance.App.Tick(null, EventArgs.Empty);
            Assert.Equal("ping", await reader.ReadLineAsync());
        }

        [Theory]
        [InlineData("String")]
        [InlineData("EndStream")]
        [InlineData("SIGTERM")]
        [InlineData("Kill")]
        public async Task StopByEachExitMethodReachesStopped(string exitMethod)
        {
            using var instance = Instance.Echo(("ExitMethod", exitMethod));
            await instance.StartReady();

            instance.App.Stop();

            await instance.WaitForStopped();
        }

        [Fact]
        public void AStartThatFailsLeavesNothingToStop()
        {
            void StartFailsThenStops(Dictionary<string, object> app, string reason)
            {
                using var instance = new Instance(new { App = app }, files: ("app/server.sh", Instance.EchoServer));
                Assert.Contains(reason, instance.App.Start().Reason);
                instance.App.Stop();
                Assert.Equal(ApplicationState.Stopped, instance.App.State);
            }

            var failingStage = new { UpdateSourcePlatform = "Both", UpdateSource = "CopyFilePath", UpdateSourceArgs = "missing.txt", UpdateSourceData = "copy.txt" };
            StartFailsThenStops(Instance.EchoApp(("PreStartStages", new[] { failingStage })), "missing.txt does not exist");
            StartFailsThenStops(Instance.EchoApp(("ExecutableLinux", "server.sh")), "unable to start the application");
        }

        [Fact]
        public async Task StopKillsAnApplicationThatOutlastsTheExitTimeout()
        {
            using var instance = Instance.Echo(("ExitString", "ignored"), ("ExitTimeout", 1));
            await instance.StartReady();

            instance.App.Stop();

            await instance.WaitForConsole("You said: ignored");
            await instance.WaitForState(ApplicationState.Stopped);
        }

        [Fact]
        public async Task AnApplicationThatKeepsFailingIsRestartedUpToAutoRetryCount()
        {
            var app = Instance.EchoApp(("CommandLineArgs", "-c \"sleep 0.5; exit 1\""));
            using var instance = new Instance(new { App = app, Limits = new { AutoRetryCount = 2 } });
            var starts = 0;
            instance.App.StateChanged += (s, e) => starts += e.NextState == ApplicationState.Starting ? 1 : 0;

            Assert.True(instance.App.Start().Status);

            await instance.WaitForState(ApplicationState.Failed);
            Assert.Equal(2, starts);
        }
    }
}
