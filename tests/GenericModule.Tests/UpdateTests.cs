using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using ModuleShared;

namespace GenericModule.Tests
{
    public class UpdateTests
    {
        // Serves a zip that holds the echo server (or, for a .tar, an archive that holds readme.txt), on 127.0.0.1, and counts the downloads.
        private sealed class ZipServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            public int Downloads;

            public ZipServer()
            {
                var prefix = $"http://127.0.0.1:{Instance.FreePort()}/";
                Url = prefix + "app.zip";
                listener.Prefixes.Add(prefix);
                listener.Start();
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var entry = new StreamWriter(archive.CreateEntry("server.sh").Open()))
                {
                    entry.Write(Instance.EchoServer);
                }
                var tar = new MemoryStream();
                using (var writer = new TarWriter(tar, true))
                {
                    writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "readme.txt") { DataStream = new MemoryStream("From the tar"u8.ToArray()) });
                }
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        Interlocked.Increment(ref Downloads);
                        context.Response.OutputStream.Write((context.Request.Url.AbsolutePath.EndsWith(".tar") ? tar : zip).ToArray());
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }

        private static Instance UpdatingInstance(string url) => new Instance(new
        {
            App = new
            {
                RootDir = "./app/",
                BaseDirectory = "./app/",
                ExecutableLinux = "server.sh",
                UpdateSources = new object[]
                {
                    new { UpdateSourcePlatform = "Both", UpdateSource = "FetchURL", UpdateSourceData = url, UnzipUpdateSource = true, OverwriteExistingFiles = true },
                    new { UpdateSourcePlatform = "Both", UpdateSource = "FetchURL", UpdateSourceData = Path.ChangeExtension(url, ".tar"), UnzipUpdateSource = true },
                    new { UpdateSourcePlatform = "Both", UpdateSource = "CreateFile", UpdateSourceArgs = "{{$FullBaseDir}}motd.txt", UpdateSourceData = "Welcome" },
                    new { UpdateSourcePlatform = "Both", UpdateSource = "SetExecutableFlag", UpdateSourceArgs = "server.sh" },
                    new { UpdateSourcePlatform = "Both", UpdateSource = "CreateFile", UpdateSourceArgs = "skipped.txt", UpdateSourceConditionSetting = "Edition", UpdateSourceConditionValue = "Full" },
                    new { UpdateSourcePlatform = "Both", UpdateSource = "CreateDirectory", UpdateSourceArgs = "once", OneShot = true },
                    new { UpdateSourcePlatform = "Both", UpdateSource = "ExtractArchive", UpdateSourceData = "app/app.zip", UpdateSourceTarget = "copy" },
                }
            }
        }, new[] { new { FieldName = "Edition", DefaultValue = "Lite" } });

        [Fact]
        public async Task UpdateRunsEachStageAndSetsUpBackupExclusions()
        {
            using var server = new ZipServer();
            using var instance = UpdatingInstance(server.Url);

            var task = instance.App.Update();

            await task.WaitForCompletionAsync();
            await instance.WaitForState(ApplicationState.Stopped);
            Assert.Equal(TaskState.Completed, task.State);
            Assert.True(File.GetUnixFileMode("app/server.sh").HasFlag(UnixFileMode.UserExecute));
            Assert.Equal("Welcome", File.ReadAllText("app/motd.txt"));
            Assert.Equal("From the tar", File.ReadAllText("app/readme.txt"));
            Assert.False(File.Exists("skipped.txt"));
            Assert.True(Directory.Exists("once"));
            Assert.True(File.Exists("app/copy/server.sh"));
            await instance.WaitUntil(() => instance.Module.settings.App.UpdateSources.Count == 6, "the OneShot stage to be dropped");
            Assert.True(instance.Module.settings.App.HasSuccessfullyUpdatedAtLeastOnce);
            Assert.Contains("app.zip", File.ReadAllLines("app/.autoExclude"));
        }

        [Fact]
        public async Task AFailingStageFailsTheUpdateWithItsReason()
        {
            // The zip is downloaded under a .bz2 name: tar can't extract it.
            using var server = new ZipServer();
            using var instance = UpdatingInstance(Path.ChangeExtension(server.Url, ".bz2"));

            var task = instance.App.Update();

            await task.WaitForCompletionAsync();
            await instance.WaitForState(ApplicationState.Failed);
            Assert.Equal(TaskState.Failed, task.State);
            Assert.StartsWith("tar returned exit code", task.Reason);
            Assert.False(instance.Module.settings.App.HasSuccessfullyUpdatedAtLeastOnce);
        }

        [Fact]
        public async Task TheFirstStartUpdatesOnceAndThenFollowsTheApplication()
        {
            using var server = new ZipServer();
            using var instance = UpdatingInstance(server.Url);
            var starts = 0;
            instance.App.StateChanged += (s, e) => starts += e.NextState == ApplicationState.Starting ? 1 : 0;

            Assert.IsType<RunningTask>(instance.App.Start());
            await instance.WaitForState(ApplicationState.Ready);
            instance.App.Stop();

            await instance.WaitForStopped();
            Assert.Equal(2, server.Downloads);
            Assert.Equal(1, starts);
        }
    }
}
