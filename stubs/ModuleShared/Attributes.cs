// Stand-in for the host SDK's (ModuleShared) attributes: markers that the host reads, with the constructors
// that the Generic Module uses.
namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class WebSettingAttribute : Attribute
    {
        public enum WebControlType
        {
            Text,
            UserPassword,
            IPAddress,
            HIDDEN
        }

        public string Name { get; }
        public string Description { get; }
        public bool Hidden { get; }
        public string Suffix { get; }
        public bool RequiresRestart { get; }
        public WebControlType Type { get; set; }

        public WebSettingAttribute(string name, string description, bool hidden = false, string suffix = null, bool requiresRestart = false)
        {
            Name = name;
            Description = description;
            Hidden = hidden;
            Suffix = suffix;
            RequiresRestart = requiresRestart;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ProvisionSettingAttribute : Attribute
    {
        public string Name { get; }
        public ProvisionPortType PortType { get; }
        public object DefaultValue { get; }
        public string CustomDescription { get; }
        public ProvisionSettingKind? Kind { get; }

        public ProvisionSettingAttribute(string name, ProvisionPortType portType, object defaultValue = null, string customDescription = null)
        {
            Name = name;
            PortType = portType;
            DefaultValue = defaultValue;
            CustomDescription = customDescription;
        }

        public ProvisionSettingAttribute(ProvisionSettingKind kind)
        {
            Kind = kind;
        }
    }

    public class RelatedSettingAttribute(string settingName) : Attribute
    {
        public string SettingName { get; } = settingName;
    }

    public class IsDirectoryPathAttribute : Attribute { }

    public class AlternativeNamesAttribute(params string[] names) : Attribute
    {
        public string[] Names { get; } = names;
    }

    public class StoreEncryptedAttribute(bool AllowPlaintextRetrievalIfConfigured = false) : Attribute
    {
        public bool AllowPlaintextRetrievalIfConfigured { get; } = AllowPlaintextRetrievalIfConfigured;
    }

    public class StringSelectionSourceAttribute(Type sourceType) : Attribute
    {
        public Type SourceType { get; } = sourceType;
        public string CallbackName { get; set; }
    }

    public class NoWriteIfFalseAttribute : Attribute { }

    public class NoWriteIfEmptyAttribute : Attribute { }

    public class IgnoreSettingAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethodAttribute : Attribute { }

    public class RequiresPermissionsAttribute(object permission) : Attribute
    {
        public object Permission { get; } = permission;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AMPDependencyAttribute(params string[] dependencies) : Attribute
    {
        public string[] Dependencies { get; } = dependencies;
    }

    public class ScheduleableTaskAttribute(string description) : Attribute
    {
        public string Description { get; } = description;
    }

    public class ScheduleableEventAttribute(string description) : Attribute
    {
        public string Description { get; } = description;
    }

    public static class SelectionSources
    {
        // The addresses that an application may bind to: any, loopback and this machine's own.
        public static IEnumerable<string> IPSelectionSourcev6() =>
            new[] { "0.0.0.0", "::", "127.0.0.1", "::1" }.Concat(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString())).Distinct();
    }

    public static class DebugTools { }
}
