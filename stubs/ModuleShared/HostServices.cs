// Stand-in for the AMP host core (GSMyAdmin): the services the host hands to modules and plugins, done plainly.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Architecture = ModuleShared.Architecture;
using ModuleShared;
using Newtonsoft.Json;

namespace GSMyAdmin
{
    /// <summary>Writes each log line to the console.</summary>
    public class ConsoleLogger : ILogger
    {
        private void Write(string level, string message) => Console.WriteLine($"[{level}/{DateTime.Now:HH:mm:ss}] {message}");
        public void Debug(string message) => Write("Debug", message);
        public void Developer(string message) => Write("Developer", message);
        public void Info(string message) => Write("Info", message);
        public void Notice(string message) => Write("Notice", message);
        public void Activity(string message) => Write("Activity", message);
        public void Warning(string message) => Write("Warning", message);
        public void Error(string message) => Write("Error", message);
        public void ConsoleOutput(string message) => Write("Console", message);
        public void WriteException(Exception ex) => Write("Error", ex?.ToString());
    }

    /// <summary>Keeps each SettingStore as JSON in a file named after its type in the working directory.</summary>
    public class JsonConfigSerializer : IConfigSerializer
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace, Formatting = Formatting.Indented, Converters = { new IPAddressConverter() } };

        /// <summary>Keeps an IP address setting as its text.</summary>
        private class IPAddressConverter : JsonConverter<System.Net.IPAddress>
        {
            public override void WriteJson(JsonWriter writer, System.Net.IPAddress value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
            public override System.Net.IPAddress ReadJson(JsonReader reader, Type objectType, System.Net.IPAddress existingValue, bool hasExistingValue, JsonSerializer serializer) => reader.Value == null ? null : System.Net.IPAddress.Parse((string)reader.Value);
        }

        public static string FileFor(Type StoreType) => Path.GetFullPath(StoreType.Name + ".json");

        public T Load<T>(string Name = "", bool CreateIfMissing = true, T Existing = null) where T : SettingStore, new()
        {
            var store = Existing ?? new T();
            var file = FileFor(typeof(T));
            if (File.Exists(file))
            {
                var text = File.ReadAllText(file);
                JsonConvert.DeserializeObject<T>(text, Settings); // a file that doesn't parse throws here and leaves the store as it was
                JsonConvert.PopulateObject(text, store, Settings);
            }
            return store;
        }

        public void Save(SettingStore Store, string Name = "")
        {
            File.WriteAllText(FileFor(Store.GetType()), JsonConvert.SerializeObject(Store, Settings));
        }
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        private readonly ConcurrentDictionary<Guid, RunningTask> tasks = new ConcurrentDictionary<Guid, RunningTask>();

        public IEnumerable<RunningTask> Tasks => tasks.Values.ToList();

        public RunningTask CreateTask(string Name, string Description, bool FastTask = false, bool Hidden = false, bool Cancellable = false)
        {
            var task = new RunningTask { Name = Name, Description = Description, FastTask = FastTask };
            tasks[task.Id] = task;
            task.Ended += (s, e) => tasks.TryRemove(task.Id, out _);
            return task;
        }
    }

    /// <summary>Features registered by type; a request for a type gets the registered one, or null.</summary>
    public class FeatureManager : IFeatureManager
    {
        private readonly ConcurrentDictionary<Type, object> features = new ConcurrentDictionary<Type, object>();

        public IEnumerable<KeyValuePair<Type, object>> Features => features.ToList();
        public void RegisterFeature<T>(T Feature) => features[typeof(T)] = Feature;
        public T RequestFeature<T>() => features.TryGetValue(typeof(T), out var f) ? (T)f : default;
        public bool GetFeatureIsAvailable<T>() => features.ContainsKey(typeof(T));
    }

    /// <summary>The machine this runs on.</summary>
    public class PlatformInfo : IPlatformInfo
    {
        public ProcessorInfo CPUInfo { get; } = new ProcessorInfo { ModelName = RuntimeInformation.ProcessArchitecture.ToString(), Cores = Environment.ProcessorCount, Threads = Environment.ProcessorCount };
        public int InstalledRAMMB { get; } = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public SupportedOS OS { get; } = OperatingSystem.IsWindows() ? SupportedOS.Windows : OperatingSystem.IsMacOS() ? SupportedOS.MacOS : SupportedOS.Linux;
        public string PlatformName { get; } = RuntimeInformation.OSDescription;
        public Architecture SystemType { get; } = RuntimeInformation.OSArchitecture switch {
            System.Runtime.InteropServices.Architecture.Arm64 => Architecture.AArch64,
            System.Runtime.InteropServices.Architecture.X86 => Architecture.x86,
            System.Runtime.InteropServices.Architecture.Arm => Architecture.ARM,
            _ => Architecture.x86_64 };
        public VirtualizationType Virtualization { get; } = VirtualizationType.Unknown;
        public long GetFreeDiskSpaceMB(string baseDirectory = null) => new DriveInfo(Path.GetFullPath(baseDirectory ?? ".")).AvailableFreeSpace / (1024 * 1024);
        public int GetFreeRAMMB() => (int)((GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false)) / (1024 * 1024));
        public int GetLoadAvg() => 0;
        public int GetThreadQueueLength() => (int)System.Threading.ThreadPool.PendingWorkItemCount;
    }

    public class AuditLogEntry : IAuditLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string User { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
    }

    public class AuditLog : IAuditLog
    {
        private readonly List<AuditLogEntry> entries = new List<AuditLogEntry>();

        public void AddAuditLogEntry(object Category, string Message)
        {
            lock (entries) { entries.Add(new AuditLogEntry { Timestamp = DateTime.UtcNow, User = AMPSession.Current?.Username, Category = Category?.ToString(), Message = Message }); }
        }

        public IEnumerable<IAuditLogEntry> GetAuditLogEntries(DateTime? Before, int Count)
        {
            lock (entries) { return entries.Where(e => Before == null || e.Timestamp < Before).OrderByDescending(e => e.Timestamp).Take(Count).ToList(); }
        }
    }

    public class AMPInstanceInfo : IAMPInstanceInfo
    {
        public Guid InstanceId { get; set; } = Guid.NewGuid();
        public string InstanceName { get; set; } = Path.GetFileName(Directory.GetCurrentDirectory());
        public string FriendlyName { get; set; } = Path.GetFileName(Directory.GetCurrentDirectory());
    }
}
