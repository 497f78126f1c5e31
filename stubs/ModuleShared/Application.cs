// Stand-in for the AMP host SDK (ModuleShared): modules, plugins, the application wrapper and its console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public abstract class AppModule
    {
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public abstract void PostInit();
        public virtual bool HasFrontendContent => false;
        public abstract IEnumerable<SettingStore> SettingStores { get; }
    }

    public abstract class AMPPlugin
    {
        public abstract void Init(out WebMethodsBase APIMethods);
        public virtual void PostInit() { }
        public virtual bool HasFrontendContent => false;
        public virtual IEnumerable<SettingStore> SettingStores => new List<SettingStore>();
    }

    public abstract class WebMethodsBase { }

    public enum ApplicationState
    {
        Undefined = -1, Offline = 0, Starting = 10, PreparingForLaunch = 15, Running = 20, Ready = Running,
        Stopping = 30, Restarting = 40, Updating = 50, Sleeping = 60, Failed = 100
    }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        ActionResult Sleep();
        RunningTask Update();
        bool IsGameServerInstalled();
        string ApplicationName { get; }
        string ModuleName { get; }
        string BaseDirectory { get; set; }
    }

    public interface IHasReadableConsole
    {
        IEnumerable<ConsoleEntry> GetEntries();
        event EventHandler<ConsoleEntry> ConsoleEntryAdded;
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
        event EventHandler<UserEventArgs> UserJoins;
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public class SimpleUser
    {
        public string Id { get; set; }
        public string SessionID { get; set; }
        public string Name { get; set; }
        public DateTime JoinTime { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public IPEndPoint RemoteEndpoint { get; set; }
    }

    public class UserEventArgs : EventArgs
    {
        public SimpleUser User { get; }
        public UserEventArgs(SimpleUser user) { User = user; }
    }

    public class ConsoleEntry : EventArgs
    {
        public DateTime Timestamp { get; set; }
        public string Source { get; set; }
        public string Type { get; set; }
        public string Contents { get; set; }
    }

    /// <summary>The server process an application runs.</summary>
    public class AMPProcess : Process { }

    /// <summary>Host-side base of an application: state, process, console entries and output handlers.</summary>
    public abstract class AppServerBase
    {
        private readonly List<ConsoleEntry> entries = new List<ConsoleEntry>();
        private readonly List<(Regex regex, MethodInfo method)> handlers;

        protected AppServerBase(object context)
        {
            handlers = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (m, a: m.GetCustomAttribute<MessageHandlerAttribute>()))
                .Where(p => p.a != null)
                .OrderBy(p => p.a.Order)
                .Select(p => (new Regex(p.a.Pattern, p.a.Options), p.m)).ToList();
        }

        private ApplicationState state = ApplicationState.Offline;
        public virtual ApplicationState State {
            get => state;
            set { if (state != value) { state = value; StateChanged?.Invoke(this, EventArgs.Empty); } }
        }

        public event EventHandler StateChanged;
        public event EventHandler<ConsoleEntry> ConsoleEntryAdded;

        public AMPProcess ApplicationProcess { get; set; }

        /// <summary>Calls the first [MessageHandler] whose pattern matches the line; false when none matched.</summary>
        public bool ProcessOutput(string line)
        {
            if (line == null) { return false; }
            foreach (var (regex, method) in handlers)
            {
                var match = regex.Match(line);
                if (match.Success)
                {
                    return (bool)method.Invoke(this, new object[] { match });
                }
            }
            return false;
        }

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            lock (entries) { entries.Add(entry); }
            ConsoleEntryAdded?.Invoke(this, entry);
        }

        public void InjectOuput(string source, string text)
        {
            AddConsoleEntry(new ConsoleEntry { Contents = text, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });
        }

        public IEnumerable<ConsoleEntry> GetEntries()
        {
            lock (entries) { return entries.ToList(); }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandlerAttribute : Attribute
    {
        public string Pattern { get; }
        public int Order { get; }
        public RegexOptions Options { get; }
        public MessageHandlerAttribute(string Pattern, int Order = 0, RegexOptions Options = RegexOptions.None)
        {
            this.Pattern = Pattern; this.Order = Order; this.Options = Options;
        }
    }

    public interface IUpdateInterval
    {
        void Tick(object sender, EventArgs e);
    }
}
