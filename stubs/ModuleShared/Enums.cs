// Stand-in for the host SDK's (ModuleShared) enums, written from the Generic Module's callers.
namespace ModuleShared
{
    public enum ApplicationState
    {
        Stopped,
        PreStart,
        Starting,
        Ready,
        Running = Ready,
        Restarting,
        Stopping,
        Sleepifying,
        Sleeping,
        Installing,
        Updating,
        MidUpdate,
        Failed
    }

    public enum TaskState
    {
        Running,
        Completed,
        Failed,
        Cancelled
    }

    [Flags]
    public enum SupportedOS
    {
        Windows = 1,
        LinuxAmd64 = 2,
        Linux = LinuxAmd64,
        Both = Windows | Linux
    }

    [Flags]
    public enum Architecture
    {
        X86 = 1,
        Arm = 2,
        All = X86 | Arm
    }

    public enum Aarch64Support
    {
        Unsupported,
        Supported
    }

    public enum ContainerSupport
    {
        Compatible,
        Incompatible
    }

    public enum VirtualizationType
    {
        None,
        AMPInABox
    }

    public enum ProvisionPortType
    {
        TCPUDPPort,
        IPAddress,
        PortList
    }

    public enum ProvisionSettingKind
    {
        AppPlatformPort
    }
}
