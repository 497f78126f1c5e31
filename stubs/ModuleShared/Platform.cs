// Stand-in for the AMP host SDK (ModuleShared): platform, host services, ports and data types the parts exchange.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ModuleShared
{
    [Flags]
    public enum SupportedOS { None = 0, Windows = 1, Linux = 2, MacOS = 4, All = Windows | Linux | MacOS }

    [Flags]
    public enum Architecture { None = 0, x86_64 = 1, AArch64 = 2, x86 = 4, ARM = 8, All = x86_64 | AArch64 | x86 | ARM }

    public enum VirtualizationType { Unknown, None, Container, VirtualMachine }

    public class ProcessorInfo
    {
        public string ModelName { get; set; }
        public int Cores { get; set; }
        public int Threads { get; set; }
    }

    public interface IPlatformInfo
    {
        ProcessorInfo CPUInfo { get; }
        int InstalledRAMMB { get; }
        SupportedOS OS { get; }
        string PlatformName { get; }
        Architecture SystemType { get; }
        VirtualizationType Virtualization { get; }
        long GetFreeDiskSpaceMB(string baseDirectory = null);
        int GetFreeRAMMB();
        int GetLoadAvg();
        int GetThreadQueueLength();
    }

    public interface ILogger
    {
        void Debug(string message);
        void Developer(string message);
        void Info(string message);
        void Notice(string message);
        void Activity(string message);
        void Warning(string message);
        void Error(string message);
        void ConsoleOutput(string message);
        void WriteException(Exception ex);
        void WriteExceptionDebug(Exception ex) => Debug(ex?.ToString());
        void Debug(FormattableString message) => Debug(message.ToString());
        void Developer(FormattableString message) => Developer(message.ToString());
        void Info(FormattableString message) => Info(message.ToString());
        void Notice(FormattableString message) => Notice(message.ToString());
        void Warning(FormattableString message) => Warning(message.ToString());
        void Error(FormattableString message) => Error(message.ToString());
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string Name, string Description, bool FastTask = false, bool Hidden = false, bool Cancellable = false);
        IEnumerable<RunningTask> Tasks { get; }
    }

    public interface IFeatureManager
    {
        void RegisterFeature<T>(T Feature);
        T RequestFeature<T>();
        bool GetFeatureIsAvailable<T>();
    }

    public interface IAuditLogEntry
    {
        DateTime Timestamp { get; }
        string User { get; }
        string Category { get; }
        string Message { get; }
    }

    public interface IAuditLog
    {
        void AddAuditLogEntry(object Category, string Message);
        IEnumerable<IAuditLogEntry> GetAuditLogEntries(DateTime? Before, int Count);
    }

    public interface IAMPInstanceInfo
    {
        Guid InstanceId { get; }
        string InstanceName { get; }
        string FriendlyName { get; }
    }

    public enum PortProtocol { TCP = 0, UDP = 1, Both = 2 }

    public class PortRequirement
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Ref { get; set; }
        public int Port { get; set; }
        public int Range { get; set; } = 1;
        public PortProtocol Protocol { get; set; }
    }

    public class PortSummary
    {
        public int Port { get; set; }
        public PortProtocol Protocol { get; set; }
        public string Name { get; set; }
        public bool Listening { get; set; }
    }

    /// <summary>A setting asked for when an instance is made: node Part.Section.Field.</summary>
    public class ProvisionSettingInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Node { get; set; }
        public string FieldType { get; set; }
        public string CustomFieldType { get; set; }
        public object DefaultValue { get; set; }
        public int ValType { get; set; }
        public int ValueRange { get; set; } = 1;
        public string RelatedSetting { get; set; }
        public bool IsObsoleted { get; set; }
        public string Endpoint { get; set; }
        public string EndpointURI { get; set; }
    }

    public class MetricInfo
    {
        public int RawValue { get; set; }
        public int MaxValue { get; set; }
        public int Percent { get; set; }
        public string Units { get; set; }
        public string Color { get; set; }
    }

    public class SimpleTimespan
    {
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
    }

    public enum AMPExitCode { Unknown = -1, Normal = 0 }
    public enum AMPReleaseStreams { Mainline, Development, Preview }
    public enum ManagementModes { Standard, Container }
    [Flags]
    public enum ContainerSupport { None = 0, Supported = 1, Required = 2 }

    public interface IPermissionsTreeNode
    {
        string Name { get; }
        string Node { get; }
        string Description { get; }
        IList<IPermissionsTreeNode> Children { get; }
    }
}
