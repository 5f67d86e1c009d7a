using System.Net;
using System.Net.Sockets;
using ModuleShared;

namespace GenericModule.Tests
{
    public class SleepTests
    {
        private static Instance Sleeper(int port, params (string, object)[] more) => Instance.Echo(
            [("ApplicationIPBinding", "127.0.0.1"), ("SupportsUniversalSleep", true), ("Ports", new[] { new { Ref = "ApplicationPort1", Port = port } }), .. more]);

        [Fact]
        public async Task SleepStopsTheApplicationAPacketWakesItAndTheNextStartSleepsOnStart()
        {
            var port = Instance.FreePort();
            using var instance = Sleeper(port);
            await instance.StartReady();

            Assert.True(instance.App.Sleep().Status);
            await instance.WaitForSleeping();

            using var udp = new UdpClient();
            await instance.WaitUntil(() => udp.Send([1], 1, new IPEndPoint(IPAddress.Loopback, port)) > 0 && instance.App.State == ApplicationState.Ready, "a packet to wake it");

            // Sleep on start spares the wake-up's start only: the next start sleeps.
            instance.Module.settings.Limits.SleepOnStart = true;
            instance.App.Stop();
            await instance.WaitForStopped();
            Assert.True(instance.App.Start().Status);
            await instance.WaitForSleeping();
        }

        [Fact]
        public async Task StopAndKillEndTheSleepSoThatItCanSleepAgain()
        {
            using var instance = Sleeper(Instance.FreePort());
            await instance.StartReady();
            Assert.True(instance.App.Sleep().Status);
            await instance.WaitForSleeping();

            instance.App.Stop();
            Assert.Equal(ApplicationState.Stopped, instance.App.State);
            Assert.True(instance.App.Sleep().Status);
            instance.App.Kill();
            Assert.Equal(ApplicationState.Stopped, instance.App.State);
            Assert.True(instance.App.Sleep().Status);
        }

        [Fact]
        public async Task SleepListensOnASteamQueryPortAloneOnceUntilStopped()
        {
            var port = Instance.FreePort();
            var sleep = new UniversalSleep(IPAddress.Loopback, port, 0, GenericModuleConfig.SleepWakeupModes.Any, Utilities.DefaultLogger);
            var ready = new TaskCompletionSource();
            sleep.SleepReady += (s, e) => ready.TrySetResult();
            using (var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                // The application answers the query while it runs.
                sleep.ServerStarted();
                var query = await game.ReceiveAsync();
                await game.SendAsync(System.Text.Encoding.Latin1.GetBytes("\xFF\xFF\xFF\xFFIinfo"), query.RemoteEndPoint);
                await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }

            Assert.True(sleep.Sleep().Status);
            Assert.Equal("Sleep is already running.", sleep.Sleep().Reason);
            sleep.Stop();
            Assert.True(sleep.Sleep().Status);
            sleep.Stop();
        }

        [Fact]
        public async Task TickPutsAnEmptyServerToSleepAfterTheDelay()
        {
            using var instance = Sleeper(Instance.FreePort());
            await instance.StartReady();
            instance.Module.settings.Limits.SleepDelayMinutes = 2;

            instance.App.Tick(null, EventArgs.Empty);
            Assert.Equal(ApplicationState.Ready, instance.App.State);
            instance.App.Tick(null, EventArgs.Empty);

            await instance.WaitForSleeping();
        }
    }
}
