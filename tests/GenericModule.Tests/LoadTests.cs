using ModuleShared;

namespace GenericModule.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingMigratesLegacyPortsAndAppliesManifestDefaults()
        {
            var manifest = new object[]
            {
                new { FieldName = "ServerName", DefaultValue = "My Server", ParamFieldName = "name" },
                new { FieldName = "Token", DefaultValue = "{{randomdigits(6)}}" },
                new { FieldName = "Pin", DefaultValue = "{{randomdigits()}}" },
                new { FieldName = "Pvp", InputType = "checkbox", DefaultValue = "True" },
                new { FieldName = "$MaxUsers", DefaultValue = "" },
            };
            using var instance = new Instance(new { App = new { ApplicationPort1 = 27015, RemoteAdminPort = 27020, MaxUsers = 12 } }, manifest);
            var app = instance.Module.settings.App;

            Assert.Equal(new[] { ("ApplicationPort1", 27015), ("RemoteAdminPort", 27020) }, app.Ports.Select(p => (p.Ref, p.Port)));
            Assert.Equal(0, app.ApplicationPort1);
            Assert.Equal("My Server", instance.Module.Backing["ServerName"]);
            Assert.Matches(@"^\d{6}$", instance.Module.Backing["Token"]);
            Assert.Matches(@"^\d{8}$", instance.Module.Backing["Pin"]);
            Assert.Equal(new[] { "True", "False" }, instance.Module.DynamicSettingSpecs.Single(s => s.FieldName == "Pvp").EnumValues.Keys);
            Assert.Equal("12", instance.Module.Backing["$MaxUsers"]);
        }

        [Fact]
        public void LoadingDropsStagesOfAnotherPlatformAndTypesConfigFilesByExtension()
        {
            var stages = new object[]
            {
                new { UpdateStageName = "Windows only", UpdateSourcePlatform = "Windows" },
                new { UpdateStageName = "Everywhere", UpdateSourcePlatform = "Both" },
            };
            var metaconfig = new object[]
            {
                new { ConfigFile = "server.properties", Importable = true },
                new { ConfigFile = "settings.json", Importable = true },
                new { ConfigFile = "game.ini" },
            };
            using var instance = new Instance(new { App = new { UpdateSources = stages, PreStartStages = stages } }, metaconfig: metaconfig);

            Assert.Equal("Everywhere", Assert.Single(instance.Module.settings.App.UpdateSources).UpdateStageName);
            Assert.Equal("Everywhere", Assert.Single(instance.Module.settings.App.PreStartStages).UpdateStageName);
            Assert.Equal(new[] { "kvp", "jsonkvp", "ini" }, instance.Module.MetaConfigFiles.Select(f => f.ConfigType));
            Assert.Equal(new[] { ".properties", ".json" }, instance.Module.settings.Meta.ImportableExtensions);
        }
    }
}
