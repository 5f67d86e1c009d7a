/*
 * Loads one application module's settings, strips out entries that don't match the running OS and
 * architecture, and reads two JSON manifests. One manifest lists the dynamic setting specs and the
 * other lists the application config files. The constructor fills in defaults in the Backing
 * dictionary. Init and PostInit then create the application wrapper and web methods and attach the
 * SteamCMD helper. SaveChanges persists the settings and pushes every value out to the config
 * files, either by merging into the existing files or by regenerating them. ImportMetaconfigs
 * reads edited files back into Backing. Each spec's ParamFieldName is the key, path or placeholder
 * in a file, and its FieldName is the key in Backing.
 */
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using static steamcmdplugin.Steamcmdhelper;
using Formatting = Newtonsoft.Json.Formatting;

namespace GenericModule
{
    /// <summary>
    /// Module entry point; it declares steamcmdplugin and RCONPlugin as dependencies, and the
    /// SteamCMD helper is requested from the feature manager in PostInit.
    /// </summary>
    [AMPDependency(new string[] { "steamcmdplugin", "RCONPlugin" })]
    public class ModuleMain : AppModule, IDynamicSettingsProvider
    {
        public readonly ILogger log;
        public readonly IConfigSerializer config;
        public readonly IPlatformInfo platform;
        public readonly IRunningTasksManager taskManager;
        // Used only in PostInit to look up the SteamCMD helper and an optional update provider.
        private readonly IFeatureManager features;
        // Stays null until Init runs, so SaveChanges, WriteMetaconfigs and ImportMetaconfigs,
        // which read its State and BaseDirectory, must not be called before Init.
        private GenericApp app;

        // Loaded once in the constructor, changed in place afterwards, and written back in
        // SaveChanges.
        public GenericModuleConfig settings;
        // Stays null unless an update source uses SteamCMD and the feature manager supplies the
        // helper.
        public steamcmdplugin.Steamcmdhelper steam;
        private const string SettingsManifest = "configmanifest.json";
        private const string MetaConfigManifest = "metaconfig.json";

        // Never null once the constructor has run: a missing or unreadable manifest leaves an
        // empty sequence.
        public IEnumerable<DynamicSettingSpec> DynamicSettingSpecs { get; private set; }
        // Same rule as DynamicSettingSpecs; it is empty when metaconfig.json is missing or fails
        // to parse.
        public IEnumerable<MetaConfigFile> MetaConfigFiles { get; private set; }
        // A live view of the loaded settings dictionary rather than a copy, so every write through
        // Backing changes what config.Save stores.
        public IDictionary<string, string> Backing { get { return settings.App.AppSettings; } }
        public override bool HasFrontendContent { get; } = true;

        public ModuleMain(ILogger log, IConfigSerializer config,
            IPlatformInfo platform, IRunningTasksManager taskManager,
            IFeatureManager features, IAMPInstanceInfo info)
        {
            this.log = log;
            this.platform = platform;
            this.taskManager = taskManager;
            this.features = features;

            this.config = config;
            // Legacy ports are moved before anything else reads settings.App.Ports.
            settings = config.Load<GenericModuleConfig>("", true);
            MigrateLegacyPorts(settings);

            // Entries are removed from the loaded object itself. After the next save, the stored
            // lists keep only sources and stages whose platform and architecture flags include
            // this machine.
            if (settings.App.UpdateSources.Any())
            {
                settings.App.UpdateSources.RemoveAll(s => !s.UpdateSourcePlatform.HasFlag(platform.OS));
                settings.App.UpdateSources.RemoveAll(s => !s.UpdateSourceArch.HasFlag(platform.SystemType));
            }

            if (settings.App.PreStartStages.Any())
            {
                settings.App.PreStartStages.RemoveAll(s => !s.UpdateSourcePlatform.HasFlag(platform.OS));
                settings.App.PreStartStages.RemoveAll(s => !s.UpdateSourceArch.HasFlag(platform.SystemType));
            }

            if (File.Exists(SettingsManifest))
            {
                try
                {
                    // Reads the spec list from the working directory. A parse failure lands in the
                    // catch below, and specs already seen by the loop keep the changes made to
                    // them.
                    DynamicSettingSpecs = JsonConvert.DeserializeObject<List<DynamicSettingSpec>>(File.ReadAllText(SettingsManifest));
                    foreach (var spec in DynamicSettingSpecs)
                    {
                        // Seeds only keys that are absent, so values the user has already saved
                        // are never replaced by a new GUID or new random digits.
                        if (!Backing.ContainsKey(spec.FieldName) && spec.DefaultValue != null)
                        {
                            Backing[spec.FieldName] = GetDefaultValue(spec.DefaultValue);
                        }

                        // A checkbox with no choices of its own gets the pair "True"/"False".
                        // These match the strings a JSON boolean gives when it is imported.
                        if (spec.InputType == "checkbox")
                        {
                            if (spec.EnumValues == null || !spec.EnumValues.Any())
                            {
                                spec.EnumValues ??= new Dictionary<string, string>();
                                spec.EnumValues.Add("True", "True");
                                spec.EnumValues.Add("False", "False");
                            }
                        }

                        // The merge and import routines look settings up by ParamFieldName, so
                        // filling it in from FieldName lets a spec match a file key of the same
                        // name without any extra manifest entry.
                        if (string.IsNullOrEmpty(spec.ParamFieldName) && !string.IsNullOrEmpty(spec.FieldName))
                        {
                            spec.ParamFieldName = spec.FieldName;
                        }

                        // Special is resolved once, here, against the current OS.
                        if (!string.IsNullOrWhiteSpace(spec.Special))
                        {
                            spec.Special = settings.App.GetTemplatedValue(spec.Special, platform.OS);
                        }
                    }

                    //Patch the MaxUsers to match the users backing value
                    if (Backing.ContainsKey("$MaxUsers"))
                    {
                        // A blank $MaxUsers is filled from MaxUsers; otherwise the Backing string
                        // wins. For example, "16" sets MaxUsers to 16.
                        if (string.IsNullOrWhiteSpace(Backing["$MaxUsers"]))
                        {
                            Backing["$MaxUsers"] = settings.App.MaxUsers.ToString();
                        }
                        else
                        {
                            settings.App.MaxUsers = Backing["$MaxUsers"].CoerceInto<int>();
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("unable to read settings manifest file.");
                    log.WriteException(ex);
                    // Keeps any list that was already assigned before the failure, so the property
                    // never ends up null.
                    DynamicSettingSpecs ??= Enumerable.Empty<DynamicSettingSpec>();
                }
            }
            else
            {
                DynamicSettingSpecs = Enumerable.Empty<DynamicSettingSpec>();
            }

            if (File.Exists(MetaConfigManifest))
            {
                try
                {
                    MetaConfigFiles = JsonConvert.DeserializeObject<List<MetaConfigFile>>(File.ReadAllText(MetaConfigManifest));
                    foreach (var spec in MetaConfigFiles)
                    {
                        // ToLower makes "Server.JSON" resolve the same way as "server.json".
                        var ext = Path.GetExtension(spec.ConfigFile).ToLower();

                        // An "auto" type is chosen from the extension: .json becomes "jsonkvp"
                        // (the generated form, not the merged "json"), .properties becomes "kvp",
                        // and .ini stays "ini". Any other extension uses its bare name, so
                        // "game.xml" becomes "xml" and a file with no extension gets an empty type
                        // that every switch below ignores.
                        if (spec.ConfigType == "auto")
                        {
                            spec.ConfigType = ext switch
                            {
                                ".json" => "jsonkvp",
                                ".properties" => "kvp",
                                ".ini" => "ini",
                                _ => ext.TrimStart('.')
                            };
                        }
                    }

                    settings.Meta.ImportableExtensions.Clear();
                    // The list is rebuilt from the distinct extensions of importable files, in
                    // their original case, for example ".ini" and ".json".
                    settings.Meta.ImportableExtensions = MetaConfigFiles.Where(f => f.Importable).Select(f => Path.GetExtension(f.ConfigFile)).Distinct().ToList();
                }
                catch (Exception ex)
                {
                    log.Error("unable to read meta config manifest file.");
                    log.WriteException(ex);
                    MetaConfigFiles ??= Enumerable.Empty<MetaConfigFile>();
                }
            }
            else
            {
                MetaConfigFiles = Enumerable.Empty<MetaConfigFile>();
            }

            // Both directories must exist before any config file is written below them.
            if (!Directory.Exists(settings.App.BaseDirectory)) { Directory.CreateDirectory(settings.App.BaseDirectory); }
            if (!Directory.Exists(settings.App.RootDir)) { Directory.CreateDirectory(settings.App.RootDir); }

            // Runs in the background without being awaited, so the constructor returns before the
            // external IP lookup finishes.
            Task.Run(settings.App.TryGetExternalIP);
        }

        // Turns a manifest default of the form {{name(arg)}} into a generated value.
        // "{{NewGuid()}}" gives a fresh GUID and "{{RandomDigits(4)}}" gives four digits such as
        // "0371". An empty argument gives 8 digits. An unknown name or non-matching text is
        // returned unchanged. When a token does match, the generated value replaces the whole
        // default.
        private string GetDefaultValue(string defaultValue)
        {
            if (!defaultValue.Match(@"{{(\w+)\((.*?)\)}}", out Match m))
            {
                return defaultValue;
            }

            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                case "newguid":
                    return Guid.NewGuid().ToString();
                case "randomdigits":
                    return RandomDigits(m.Groups[2].Length > 0 ? m.Groups[2].Value.CoerceInto<int>() : 8);
                default:
                    return defaultValue;
            }
        }

        // Builds the number one decimal digit at a time, so leading zeros are kept and the result
        // is a string of exactly numberOfDigits characters; zero or a negative count gives "".
        private string RandomDigits(int numberOfDigits)
        {
            var r = new Random();
            var num = "";
            for (int i = 0; i < numberOfDigits; i++)
            {
                num += r.Next(0, 10).ToString();
            }
            return num;
        }

        // Moves the four fixed legacy port fields into the Ports list, keyed by Ref, and zeroes
        // each field it moves. This method does not save; the zeroed fields reach storage only on
        // the next config.Save.
        private void MigrateLegacyPorts(GenericModuleConfig settings)
        {
            void AddOrUpdatePortRequirement(string Name, string Ref, int Port)
            {
                // A port already present under the same Ref is overwritten rather than duplicated.
                // ApplicationPort1 = 7777 therefore either updates the "ApplicationPort1" entry or
                // adds it with the name "Application Port 1".
                var existing = settings.App.Ports.FirstOrDefault(p => p.Ref == Ref);
                if (existing != null)
                {
                    existing.Port = Port;
                }
                else
                {
                    settings.App.Ports.Add(new PortRequirement()
                    {
                        Name = Name,
                        Ref = Ref,
                        Port = Port
                    });
                }
            };

            var changes = 0;
            if (settings.App.ApplicationPort1 > 0)
            {
                AddOrUpdatePortRequirement("Application Port 1", "ApplicationPort1", settings.App.ApplicationPort1);
                settings.App.ApplicationPort1 = 0;
                changes++;
            }
            if (settings.App.ApplicationPort2 > 0)
            {
                AddOrUpdatePortRequirement("Application Port 2", "ApplicationPort2", settings.App.ApplicationPort2);
                settings.App.ApplicationPort2 = 0;
                changes++;
            }
            if (settings.App.ApplicationPort3 > 0)
            {
                AddOrUpdatePortRequirement("Application Port 3", "ApplicationPort3", settings.App.ApplicationPort3);
                settings.App.ApplicationPort3 = 0;
                changes++;
            }
            if (settings.App.RemoteAdminPort > 0)
            {
                AddOrUpdatePortRequirement("Application Admin Port", "RemoteAdminPort", settings.App.RemoteAdminPort);
                settings.App.RemoteAdminPort = 0;
                changes++;
            }

            if (changes > 0)
            {
                log.Info($"{changes} Legacy ports migrated.");
            }
        }

        // Creates the wrapper that the rest of this class reaches through the app field, and the
        // web API methods; both receive this module.
        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new GenericApp(this);
            Application = app;
            APIMethods = new WebMethods(this);
        }

        // Runs after Init, because the SteamCMD event handlers it attaches forward output and
        // progress to the app.
        public override void PostInit()
        {
            // The helper is requested only when at least one update source that survived the
            // platform filter uses SteamCMD.
            if (settings.App.UpdateSources.Any(src => src.UpdateSource == GenericModuleConfig.UpdateSteps.SteamCMD))
            {
                steam = features.RequestFeature<steamcmdplugin.Steamcmdhelper>();
                // The early return also skips the update provider lookup below, so a missing Steam
                // helper leaves app.UpdateProvider unset.
                if (steam == null)
                {
                    log.Error("Steam helper not available");
                    return;
                }
                steam.WorkingDirectory = settings.App.RootDir;
                // SteamCMD console lines are shown in the application output under the "SteamCMD"
                // source.
                steam.SteamCMDConsoleOutput += (s, e) => app.InjectOuput("SteamCMD", e.Data);
                steam.UpdateProgressChange += app.ProgressChange;
            }

            if (features.GetFeatureIsAvailable<IUpdateProvider>())
            {
                app.UpdateProvider = features.RequestFeature<IUpdateProvider>();
            }
        }

        // Exposes the single settings object as the module's only setting store.
        public override IEnumerable<SettingStore> SettingStores => new GenericModuleConfig[] { settings }.EnumerableFrom();

        // The order matters: MaxUsers is synced from Backing, the settings are saved, and the
        // config files are regenerated. Only then, when the application is running and supports
        // live changes, is the changed key sent to its console.
        public void SaveChanges(string key, string value)
        {
            if (Backing.ContainsKey("$MaxUsers"))
            {
                // TryParse writes 0 into MaxUsers when the Backing text is not a valid integer.
                int.TryParse(Backing["$MaxUsers"], out settings.App.MaxUsers);
            }

            config.Save(settings, "");
            WriteMetaconfigs();

            if (app.State != ApplicationState.Running || !settings.App.SupportsLiveSettingsChanges) { return; }

            if (!string.IsNullOrWhiteSpace(key))
            {
                // The format receives the key as {0} and the value as {1}. A format "set {0} {1}"
                // with key "MaxPlayers" and value "10" sends "set MaxPlayers 10".
                var command = string.Format(settings.App.LiveSettingChangeCommandFormat, key, value);
                app.WriteLine(command);
            }
        }

        // Reads importable config files back into Backing and returns only the values that
        // changed, keyed "Meta.GenericModule.<FieldName>". With no argument every importable file
        // is read. Otherwise only the file whose templated path, after a leading "./" or ".\" is
        // removed, equals ConfigFile is read.
        public IDictionary<string, string> ImportMetaconfigs(string ConfigFile = null)
        {
            IEnumerable<MetaConfigFile> files = MetaConfigFiles.Where(c => c.Importable);
            // The regex removes one leading "./" or ".\". For example, "./Config/server.ini" is
            // compared as "Config/server.ini".
            files = ConfigFile == null ? files : files.Where(c => settings.App.GetTemplatedValue(c.ConfigFile, platform.OS).RegexReplace(@"(?:^\.[\\\/])?(.+)", "$1") == ConfigFile);

            Dictionary<string, string> settingsToPatch = new Dictionary<string, string>();
            foreach (var configFile in files)
            {
                var fullPath = Path.Combine(app.BaseDirectory, settings.App.GetTemplatedValue(configFile.ConfigFile, platform.OS));

                // Missing files are skipped here, so ImportConfigFile is never reached for them
                // from this method.
                if (!File.Exists(fullPath)) { continue; }

                settingsToPatch.UpdateRange(ImportConfigFile(fullPath, configFile));
            }

            return settingsToPatch;
        }

        // Writes every listed file, not only the importable ones. AutoMap files are edited in
        // place, and the others are rebuilt from their subsections by type. An unrecognised type
        // is skipped without a message.
        public void WriteMetaconfigs()
        {
            foreach (var configFile in MetaConfigFiles)
            {
                var fullPath = Path.Combine(app.BaseDirectory, settings.App.GetTemplatedValue(configFile.ConfigFile, platform.OS));
                // Creates missing parent folders so the merges and the StreamWriter can write
                // nested paths.
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                if (configFile.AutoMap)
                {
                    MergeConfigFile(fullPath, configFile);
                    continue;
                }

                switch (configFile.ConfigType)
                {
                    case "ini":
                        WriteConfigFile(fullPath, configFile.Subsections, configFile.ConfigFormat, configFile, configFile.ConfigHeaderFormat);
                        break;
                    case "kvp":
                        WriteConfigFile(fullPath, configFile.Subsections, configFile.ConfigFormat, configFile);
                        break;
                    case "jsonkvp":
                        // jsonkvp always uses a tab-indented "key":"value" line inside braces; the
                        // file's own ConfigFormat and header format are not used.
                        WriteConfigFile(fullPath, configFile.Subsections, "\t\"{0}\":\"{1}\"", configFile, null, "{", "}");
                        break;
                    default:
                        break;
                }
            }
        }

        // Dispatches an in-place merge by ConfigType. Only "template" may start without the target
        // file, because it reads ConfigFileTemplate and writes the target from scratch. An
        // exception from the parsers or the KVP regex check is not caught here.
        private void MergeConfigFile(string finalPath, MetaConfigFile fileInfo)
        {
            if (!File.Exists(finalPath) && fileInfo.ConfigType != "template")
            {
                log.Warning($"Tried to merge config file {finalPath} but the file does not exist.");
                return;
            }

            switch (fileInfo.ConfigType)
            {
                case "json":
                    MergeJSON(finalPath, fileInfo);
                    break;
                case "ini":
                    MergeINI(finalPath, fileInfo);
                    break;
                case "xml":
                    MergeXML(finalPath);
                    break;
                case "kvp":
                    MergeKVP(finalPath, fileInfo);
                    break;
                case "template":
                    MergeTemplate(finalPath, fileInfo);
                    break;
                default:
                    log.Warning($"Tried to merge config file {finalPath} but this file type is not supported for automatic merging.");
                    break;
            }
        }

        // Parses one file into FieldName/value pairs with the matching importer. It then copies
        // into Backing only the pairs whose spec exists, is not ExcludeFromImport, and differs
        // from the current Backing value. For example, ServerName "Test" in the file against "Old"
        // in Backing sets Backing and records Changes["Meta.GenericModule.ServerName"] = "Test".
        private IDictionary<string, string> ImportConfigFile(string finalPath, MetaConfigFile fileInfo)
        {
            if (!File.Exists(finalPath) && fileInfo.ConfigType != "template")
            {
                log.Warning($"Tried to import config file {finalPath} but the file does not exist.");
                return null;
            }

            IDictionary<string, string> buffer;
            var Changes = new Dictionary<string, string>();
            switch (fileInfo.ConfigType)
            {
                case "json":
                    buffer = ImportJSON(finalPath, fileInfo);
                    break;
                case "ini":
                    buffer = ImportINI(finalPath, fileInfo);
                    break;
                case "kvp":
                    buffer = ImportKVP(finalPath, fileInfo);
                    break;
                case "xml":
                    buffer = ImportXML(finalPath);
                    break;
                default:
                    buffer = new Dictionary<string, string>();
                    log.Warning($"Tried to merge config file {finalPath} but this file type is not supported for automatic importing.");
                    break;
            }

            foreach (var kvp in buffer.ToList())
            {
                var spec = DynamicSettingSpecs.FirstOrDefault(dss => dss.FieldName == kvp.Key);

                // A missing Backing key compares as null, so any value read from the file counts
                // as a change.
                if (spec!= null && !spec.ExcludeFromImport && Backing.ValueOrDefault(kvp.Key, null) != kvp.Value)
                {
                    log.Debug($"Importing {kvp.Key} with value {kvp.Value}");
                    Backing[kvp.Key] = kvp.Value;
                    Changes["Meta.GenericModule." + kvp.Key] = kvp.Value;
                }
            }

            return Changes;
        }

        // Rebuilds the target from ConfigFileTemplate. Each {{token}} whose text equals a spec's
        // ParamFieldName is replaced by that setting's current value, and unknown tokens are left
        // as written. The regex is non-greedy, so "{{A}}:{{B}}" gives two tokens.
        private void MergeTemplate(string finalPath, MetaConfigFile fileInfo)
        {
            Encoding e = fileInfo.GetEncoding();
            var file = File.ReadAllText(fileInfo.ConfigFileTemplate, e);

            log.Info($"Merging config file {finalPath} (Template) using {e.EncodingName} encoding.");

            var regex = new Regex(@"{{(.+?)}}");

            var patched = regex.Replace(file, m =>
            {
                var node = m.Groups[1].Value;

                var value = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);

                if (value == null)
                {
                    log.Developer($"No merge available for {node}");
                    return m.Value;
                }

                log.Debug($"Merged setting {value.FieldName} using {node}");

                return settings.App.GetValue(value.FieldName, platform.OS);
            });

            File.WriteAllText(finalPath, patched, e);
            log.Debug($"Finished merging {finalPath}");
        }

        // Rewrites an INI file line by line. Lines starting with "#" and section headers are
        // copied unchanged. A parameter line inside a section is looked up as "Section.key" and
        // rewritten with the current value when a spec matches. All other lines, including
        // parameters before the first header, are kept verbatim.
        private void MergeINI(string finalPath, MetaConfigFile fileInfo)
        {
            Encoding e = fileInfo.GetEncoding();

            string[] lines = File.ReadAllLines(finalPath, e);

            StringBuilder final = new StringBuilder();
            string sect = null;

            log.Info($"Merging config file {finalPath} (INI format) using {e.EncodingName} encoding.");

            // Group 1 is taken as the key, so a custom ConfigFormatRegex must make the key its
            // first-numbered group. In the default regex the value group is optional, so "Port="
            // also matches.
            var paramRegex = string.IsNullOrWhiteSpace(fileInfo.ConfigFormatRegex) ? @"^(?<key>.+?)=(?<value>.+?)?$" : fileInfo.ConfigFormatRegex;
            var paramFormat = string.IsNullOrWhiteSpace(fileInfo.ConfigFormat) ? @"{0}={1}" : fileInfo.ConfigFormat;
            var sectRegex = string.IsNullOrWhiteSpace(fileInfo.ConfigHeaderRegex) ? @"^\[(.+?)\]$" : fileInfo.ConfigHeaderRegex;

            foreach (string line in lines)
            {
                if (line.StartsWith("#"))
                {
                    final.AppendLine(line);
                    continue;
                }

                if (line.Match(sectRegex, out var mSect))
                {
                    sect = mSect.Groups[1].Value;
                    final.AppendLine(line);
                    continue;
                }

                if (line.Match(paramRegex, out var mParam) && !string.IsNullOrEmpty(sect))
                {
                    // "Port=7777" under "[Server]" is looked up as "Server.Port" and, when a spec
                    // matches, is written back as "Port=<current value>" in paramFormat,
                    // discarding the original spacing.
                    var fqn = sect + "." + mParam.Groups[1].Value;
                    var value = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == fqn);
                    if (value == null)
                    {
                        log.Developer($"No merge available for {fqn}");
                        final.AppendLine(line);
                    }
                    else
                    {
                        log.Debug($"Merged setting {value.FieldName} using {fqn}");
                        final.AppendLine(string.Format(paramFormat, mParam.Groups[1].Value, settings.App.GetValue(value.FieldName, platform.OS)));
                    }
                    continue;
                }

                final.AppendLine(line);
            }

            File.WriteAllText(finalPath, final.ToString(), e);
            log.Debug($"Finished merging {finalPath}");
        }

        // Uses the same parsing as MergeINI but writes nothing. It returns FieldName to raw value
        // for each "Section.key" that matches a spec. A line with no value yields "", and later
        // duplicates overwrite earlier ones.
        private IDictionary<string, string> ImportINI(string finalPath, MetaConfigFile fileInfo)
        {
            Encoding e = fileInfo.GetEncoding();

            string[] lines = File.ReadAllLines(finalPath, e);

            Dictionary<string, string> final = new Dictionary<string, string>();
            string sect = null;

            log.Info($"Importing config file {finalPath} (INI format).");

            var paramRegex = string.IsNullOrWhiteSpace(fileInfo.ConfigFormatRegex) ? @"^(?<key>.+?)=(?<value>.+?)?$" : fileInfo.ConfigFormatRegex;
            var sectRegex = string.IsNullOrWhiteSpace(fileInfo.ConfigHeaderRegex) ? @"^\[(.+?)\]$" : fileInfo.ConfigHeaderRegex;

            foreach (string line in lines)
            {
                if (line.StartsWith("#"))
                {
                    continue;
                }

                if (line.Match(sectRegex, out var mSect))
                {
                    sect = mSect.Groups[1].Value;
                    continue;
                }

                if (line.Match(paramRegex, out var mParam) && !string.IsNullOrEmpty(sect))
                {
                    var fqn = sect + "." + mParam.Groups[1].Value;
                    var value = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == fqn);
                    if (value == null)
                    {
                        log.Developer($"No import available for {fqn}");

                    }
                    else
                    {
                        log.Debug($"Imported setting {value.FieldName} using {fqn}");
                        final[value.FieldName] = mParam.Groups["value"].Value;
                    }
                    continue;
                }
            }

            log.Debug($"Finished importing {finalPath}");

            return final;
        }

        // Edits a key/value file in place using the manifest's regex to read lines and
        // ConfigFormat to write them back. Matching keys get the current setting value;
        // non-matching lines and unknown keys are copied unchanged.
        private void MergeKVP(string finalPath, MetaConfigFile fileInfo)
        {
            Encoding e = fileInfo.GetEncoding();
            Regex regex = new Regex(fileInfo.ConfigFormatRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant);

            string[] groupNames = regex.GetGroupNames();

            // GetGroupNames always includes "0" for the whole match, so a valid regex yields
            // exactly "0", "key" and "value". Any extra group throws here before the file is read.
            if (groupNames.GetLength(0) != 3 || !groupNames.Contains("key") || !groupNames.Contains("value"))
            {
                throw new Exception("KVP Match regex must contain exactly 2 capture groups called 'key' and 'value'.");
            }

            string[] lines = File.ReadAllLines(finalPath, e);
            StringBuilder final = new StringBuilder();

            log.Info($"Merging config file {finalPath} (KVP format) using {e.EncodingName} encoding.");

            foreach (string line in lines)
            {
                if (line.Match(regex, out Match m))
                {
                    var node = m.Groups["key"].Value;
                    var value = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);
                    if (value == null)
                    {
                        log.Developer($"No merge available for {node}");
                        final.AppendLine(line);
                        continue;
                    }
                    log.Debug($"Merged setting {value.FieldName} using {node}");
                    // ConfigFormat receives the key as {0} and the value as {1}. With "{0}={1}", a
                    // "port" spec gives "port=<value>".
                    final.AppendLine(string.Format(fileInfo.ConfigFormat, node, settings.App.GetValue(value.FieldName, platform.OS)));
                }
                else
                {
                    final.AppendLine(line);
                }
            }

            File.WriteAllText(finalPath, final.ToString(), e);
            log.Debug($"Finished merging {finalPath}");
        }

        // Uses the same regex rules as MergeKVP and returns FieldName to value for every matching
        // line whose key is a spec's ParamFieldName; other lines are ignored.
        private IDictionary<string, string> ImportKVP(string finalPath, MetaConfigFile fileInfo)
        {
            Encoding e = fileInfo.GetEncoding();
            Regex regex = new Regex(fileInfo.ConfigFormatRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant);

            string[] groupNames = regex.GetGroupNames();

            if (groupNames.GetLength(0) != 3 || !groupNames.Contains("key") || !groupNames.Contains("value"))
            {
                throw new Exception("KVP Match regex must contain exactly 2 capture groups called 'key' and 'value'.");
            }

            string[] lines = File.ReadAllLines(finalPath, e);
            Dictionary<string, string> final = new Dictionary<string, string>();

            log.Info($"Importing config file {finalPath} (KVP format).");

            foreach (string line in lines)
            {
                if (line.Match(regex, out Match m))
                {
                    var node = m.Groups["key"].Value;
                    var value = DynamicSettingSpecs.FirstOrDefault(s => s.ParamFieldName == node);
                    if (value == null)
                    {
                        log.Developer($"No merge available for {node}");
                        continue;
                    }
                    log.Debug($"Imported setting {value.FieldName} using {node}");
                    final[value.FieldName] = m.Groups["value"].Value;
                }
            }

            log.Debug($"Finished importing {finalPath}");

            return final;
        }

        // Treats each non-empty ParamFieldName as an XPath expression and writes the current value
        // into the first node it selects. Every spec is tried, so a spec meant for another file
        // logs a warning here. The MetaConfigFile encoding plays no part in loading or saving.
        private void MergeXML(string finalPath)
        {
            XmlDocument file = new XmlDocument();
            file.Load(finalPath);
            log.Info($"Merging config file {finalPath} (XML format)");
            foreach (DynamicSettingSpec node in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
            {
                var n = file.SelectSingleNode(node.ParamFieldName);
                if (n != null)
                {
                    log.Debug($"Merged setting {node.FieldName} using {node.ParamFieldName}");
                    switch (n.NodeType)
                    {
                        // Setting InnerText on an element replaces all of its child nodes with a
                        // single text node.
                        case XmlNodeType.Element:
                            n.InnerText = settings.App.GetValue(node.FieldName, platform.OS);
                            break;
                        // Text, CDATA and attribute nodes hold their content in Value instead.
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            n.Value = settings.App.GetValue(node.FieldName, platform.OS);
                            break;
                        default:
                            n.Value = settings.App.GetValue(node.FieldName, platform.OS);
                            break;
                    }
                }
                else
                {
                    log.Warning($"No XML document node could be found for {node.ParamFieldName}");
                }
            }

            file.Save(finalPath);
            log.Debug($"Finished merging {finalPath}");
        }

        // Mirrors MergeXML: element nodes yield InnerText and other nodes yield Value, keyed by
        // FieldName.
        private IDictionary<string, string> ImportXML(string finalPath)
        {
            XmlDocument file = new XmlDocument();
            file.Load(finalPath);
            log.Info($"Importing config file {finalPath} (XML format)");
            Dictionary<string, string> final = new Dictionary<string, string>();
            foreach (DynamicSettingSpec node in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
            {
                var n = file.SelectSingleNode(node.ParamFieldName);
                if (n != null)
                {
                    log.Debug($"Imported setting {node.FieldName} using {node.ParamFieldName}");
                    switch (n.NodeType)
                    {
                        case XmlNodeType.Element:
                            final[node.FieldName] = n.InnerText;
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            final[node.FieldName] = n.Value;
                            break;
                        default:
                            final[node.FieldName] = n.Value;
                            break;
                    }
                }
                else
                {
                    log.Warning($"No XML document node could be found for {node.ParamFieldName}");
                }
            }

            log.Debug($"Finished importing {finalPath}");

            return final;
        }

        // Treats each non-empty ParamFieldName as a JSONPath for SelectToken. It replaces each
        // found token with the current value converted to that token's type, so a number stays a
        // number. The whole file is then written back indented, which also reformats untouched
        // parts.
        private void MergeJSON(string finalPath, MetaConfigFile fileInfo)
        {
            Encoding e = fileInfo.GetEncoding();
            JObject file = JObject.Parse(File.ReadAllText(finalPath, e));

            log.Info($"Merging config file {finalPath} (JSON format) using {e.EncodingName} encoding.");

            foreach (DynamicSettingSpec node in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
            {
                var n = file.SelectToken(node.ParamFieldName);
                if (n != null)
                {
                    log.Debug($"Merged setting {node.FieldName} using {node.ParamFieldName}");
                    n.Replace(new JValue(GetTokenTypedValue(node.FieldName, n.Type)));
                }
            }

            File.WriteAllText(finalPath, file.ToString(Formatting.Indented), e);
            log.Debug($"Finished merging {finalPath}");
        }

        // Reads the token at each spec's path, keeping only fields already present in Backing. A
        // string token yields its text without quotes, and a boolean yields "True" or "False".
        private IDictionary<string, string> ImportJSON(string finalPath, MetaConfigFile fileInfo)
        {
            Encoding e = fileInfo.GetEncoding();
            JObject file = JObject.Parse(File.ReadAllText(finalPath, e));

            Dictionary<string, string> final = new Dictionary<string, string>();

            log.Info($"Importing config file {finalPath} (JSON format)");

            foreach (DynamicSettingSpec node in DynamicSettingSpecs.Where(s => !string.IsNullOrWhiteSpace(s.ParamFieldName)))
            {
                var n = file.SelectToken(node.ParamFieldName);
                if (n != null && Backing.ContainsKey(node.FieldName))
                {
                    log.Debug($"Imported setting {node.FieldName} using {node.ParamFieldName}");
                    final.Add(node.FieldName, n.ToString());
                }
            }

            log.Debug($"Finished importing {finalPath}");

            return final;
        }

        // Converts the stored string to match the existing JSON token type. "7777" becomes 7777
        // for an Integer token and "True" becomes true for a Boolean token. Null, Undefined and
        // None tokens become null, and any other type keeps the string.
        private object GetTokenTypedValue(string FieldName, JTokenType TokenType)
        {
            var value = settings.App.GetValue(FieldName, platform.OS);

            try
            {
                return TokenType switch
                {
                    JTokenType.Boolean => Convert.ToBoolean(value),
                    JTokenType.Integer => Convert.ToInt32(value),
                    JTokenType.Float => Convert.ToSingle(value),
                    JTokenType.String => value,
                    JTokenType.Null => null,
                    JTokenType.Undefined => null,
                    JTokenType.None => null,
                    JTokenType.Object => value,
                    _ => value,
                };
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                // A value that can't be converted falls back to false, 0 or 0.0f by type after a
                // warning. "abc" or "3000000000" for an Integer token writes 0.
                log.Warning($"Unable to express {value} from {FieldName} as {TokenType}");

                return TokenType switch
                {
                    JTokenType.Boolean => false,
                    JTokenType.Integer => 0,
                    JTokenType.Float => 0.0f,
                    _ => value,
                };
            }
        }

        // Regenerates a whole file, truncating any existing content, from the optional file
        // header, each subsection, and the optional footer. Any failure is logged and swallowed,
        // so one bad file does not stop the rest of WriteMetaconfigs.
        private void WriteConfigFile(string finalPath, IEnumerable<MetaConfigSubsection> subsections, string configFormat, 
            MetaConfigFile fileInfo, string headerFormat = null, string fileHeader = null, string fileFooter = null)
        {
            try
            {
                Encoding e = fileInfo.GetEncoding();

                log.Info($"Writing config file {finalPath} using {e.EncodingName} encoding.");

                using StreamWriter sw = new StreamWriter(finalPath, false, e);

                if (!string.IsNullOrEmpty(fileHeader))
                {
                    sw.WriteLine(fileHeader);
                }

                // Values come from the shared variables; a name with no variable is written
                // literally in place of its value.
                var variables = settings.App.GetSharedVariables();
                var lines = new List<string>();

                foreach (var s in subsections)
                {
                    // With the "ini" header format "[{0}]", a subsection headed Server starts with
                    // "[Server]".
                    if (!string.IsNullOrWhiteSpace(headerFormat))
                    {
                        lines.Add(string.Format(headerFormat, s.Heading));
                    }

                    // AutoMap adds every spec not passed on the command line, named by FieldName.
                    // The jsonkvp values are escaped so quotes and backslashes keep the JSON
                    // valid.
                    if (s.AutoMap)
                    {
                        DynamicSettingSpecs
                          .Where(s => !s.IncludeInCommandLine)
                          .Select(s => new { name = s.FieldName, value = variables.ContainsKey(s.FieldName) ? variables[s.FieldName] : s.FieldName })
                          .Select(n => string.Format(configFormat, n.name, fileInfo.ConfigType == "jsonkvp" ? HttpUtility.JavaScriptStringEncode(n.value) : n.value))
                          .ForEach(lines.Add);
                    }

                    // Each mapping key is the name written to the file, and each mapping value is
                    // the variable whose value is written.
                    s.SettingMappings
                      .Select(kvp => new { name = kvp.Key, value = variables.ContainsKey(kvp.Value) ? variables[kvp.Value] : kvp.Value })
                      .Select(n => string.Format(configFormat, n.name, fileInfo.ConfigType == "jsonkvp" ? HttpUtility.JavaScriptStringEncode(n.value) : n.value))
                      .ForEach(lines.Add);
                }

                // JSON entries are separated by commas, with none after the last.
                lines.Select((line, i) => fileInfo.ConfigType == "jsonkvp" && i < lines.Count - 1 ? line + "," : line).ForEach(sw.WriteLine);

                if (!string.IsNullOrEmpty(fileFooter))
                {
                    sw.WriteLine(fileFooter);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged in full but not rethrown, so SaveChanges still
                // completes.
                log.Error("Unable to write application specific configuration files.");
                log.WriteException(ex);
            }
        }
    }
}
