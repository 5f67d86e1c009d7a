using Newtonsoft.Json.Linq;

namespace GenericModule.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavingASettingWritesIniSubsectionsAndJsonkvpAndMergesIntoJson()
        {
            var manifest = new[]
            {
                new { FieldName = "ServerName", ParamFieldName = "server.name", DefaultValue = "Main" },
                new { FieldName = "Motd", ParamFieldName = "server.motd", DefaultValue = (string)null },
            };
            var metaconfig = new object[]
            {
                new { ConfigFile = "game.ini", Subsections = new[] { new { Heading = "Server", SettingMappings = new Dictionary<string, string> { ["Name"] = "ServerName", ["Port"] = "$ApplicationPort1" } } } },
                new { ConfigFile = "settings.json", ConfigType = "json", AutoMap = true },
                new { ConfigFile = "flat.json", Subsections = new[] { new { Heading = "", SettingMappings = new Dictionary<string, string> { ["name"] = "ServerName", ["port"] = "$ApplicationPort1" } } } },
            };
            using var instance = new Instance(new { App = Instance.EchoApp(("ApplicationPort1", 27015)) }, manifest, metaconfig,
                ("app/settings.json", """{ "server": { "name": "Main", "slots": 8, "motd": null } }"""));

            instance.Module.Backing["ServerName"] = "Other";
            instance.Module.SaveChanges("ServerName", "Other");

            Assert.Equal(["[Server]", "Name=Other", "Port=27015"], File.ReadAllLines("app/game.ini"));
            var json = JObject.Parse(File.ReadAllText("app/settings.json"));
            Assert.Equal("Other", (string)json.SelectToken("server.name"));
            Assert.Equal(8, (int)json.SelectToken("server.slots"));
            Assert.Equal(new JObject { ["name"] = "Other", ["port"] = "27015" }, JObject.Parse(File.ReadAllText("app/flat.json")), JToken.EqualityComparer);
        }

        [Fact]
        public async Task SavingSendsALiveSettingChangeToARunningApplication()
        {
            using var instance = Instance.Echo(("SupportsLiveSettingsChanges", true));
            await instance.StartReady();

            instance.Module.Backing["ServerName"] = "Other";
            instance.Module.SaveChanges("ServerName", "Other");

            await instance.WaitForConsole("You said: set ServerName \"Other\"");
        }

        [Fact]
        public void ImportReadsAKvpFileBackIntoTheSettings()
        {
            var manifest = new object[]
            {
                new { FieldName = "MaxPlayers", ParamFieldName = "max-players", DefaultValue = "10" },
                new { FieldName = "Motd", ParamFieldName = "motd", DefaultValue = "Hi", ExcludeFromImport = true },
                new { FieldName = "Seed", ParamFieldName = "level-seed" },
            };
            var metaconfig = new[] { new { ConfigFile = "server.properties", Importable = true, AutoMap = true } };
            using var instance = new Instance(new { App = Instance.EchoApp() }, manifest, metaconfig, ("app/server.properties", "max-players=20\nmotd=Changed\nother=1\nlevel-seed=42\n"));

            var changes = instance.Api.GetType().GetMethod("ImportConfig").Invoke(instance.Api, ["server.properties"]);

            Assert.Equal(new Dictionary<string, string> { ["Meta.GenericModule.MaxPlayers"] = "20", ["Meta.GenericModule.Seed"] = "42" }, changes);
            Assert.Equal("20", instance.Module.Backing["MaxPlayers"]);
            Assert.Equal("Hi", instance.Module.Backing["Motd"]);
        }
    }
}
