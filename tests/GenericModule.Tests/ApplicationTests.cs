using ModuleShared;

namespace GenericModule.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public async Task StartRunsTheCommandLineAndReachesReadyByRegex()
        {
            var manifest = new[] { new { FieldName = "ServerName", DefaultValue = "Main", ParamFieldName = "name", IncludeInCommandLine = true } };
            using var instance = new Instance(Instance.EchoApp(), manifest, null, ("app/server.sh", Instance.EchoServer));

            await instance.StartReady();

            await instance.WaitForConsole("Starting +name Main");
        }

        [Fact]
        public async Task ConsoleOutputBecomesEntriesAndTracksUsers()
        {
            using var instance = Instance.Echo();
            var joined = new List<string>();
            instance.App.UserJoins += (s, e) => joined.Add(e.User.Name);
            await instance.StartReady();

            instance.App.WriteLine("join Alice");
            await instance.WaitUntil(() => instance.App.Users.Any(), "Alice to join");
            Assert.Equal("Alice-id", instance.App.Users.Single().Id);
            Assert.Equal(["Alice"], joined);

            instance.App.WriteLine("leave Alice");
            await instance.WaitUntil(() => !instance.App.Users.Any(), "Alice to leave");
            Assert.Contains(instance.App.ConsoleEntries, e => e.Source == "Console" && e.Contents.EndsWith("disconnected (Reason: quit)"));
        }

        [Fact]
        public async Task WriteLineReachesTheApplicationThroughStandardInput()
        {
            using var instance = Instance.Echo();
            await instance.StartReady();

            instance.App.WriteLine("hello there");

            await instance.WaitForConsole("You said: hello there");
        }

        [Fact]
        public async Task StopSendsTheExitStringAndReachesStopped()
        {
            using var instance = Instance.Echo();
            await instance.StartReady();

            instance.App.Stop();

            await instance.WaitForState(ApplicationState.Stopped);
            Assert.Null(instance.App.ApplicationProcess);
        }
    }
}
