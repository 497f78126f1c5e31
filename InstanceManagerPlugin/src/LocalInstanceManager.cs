/*
 * Keeps the list of local instances in a JSON file and controls each one as a child process of
 * this host program. The constructor loads the file and links each instance back to this manager.
 * Changes to suspension, version, daemon flag or custom ports are written back through
 * SaveLocalInstances. StartInstance runs HostCommand in the instance's folder, and the process it
 * keeps on the instance is what InstanceIsRunning and StopInstance use. Provisioning settings are
 * found by reflection over the module's setting stores, and endpoints are built from them and the
 * instance's deployment arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GSMyAdmin.Authentication;
using ModuleShared;
using Newtonsoft.Json;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// Manages the instances on this machine: each one is this host program run again in the instance's path
    /// with the instance's module and plugins. The instances are kept in instances.json in the working directory.
    /// </summary>
    public class LocalInstanceManager : IInstanceManager
    {
        readonly ILogger log;
        /// <summary>
        /// Resolved once, at construction, against the working directory of that moment.
        /// </summary>
        readonly string instancesFile = System.IO.Path.GetFullPath("instances.json");
        readonly List<LocalAMPInstance> localInstances = new List<LocalAMPInstance>();
        /// <summary>
        /// Replace makes deserialisation replace collections created by constructors instead of
        /// adding to them, so default entries are not doubled.
        /// </summary>
        static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace, Formatting = Formatting.Indented };

        public IPlatformInfo Platform { get; }

        /// <summary>
        /// A read-only wrapper over the live list, so later changes show through it.
        /// </summary>
        public IReadOnlyList<LocalAMPInstance> Instances => localInstances.AsReadOnly();

        /// <summary>
        /// The instances as the API shows them, with their running state.
        /// </summary>
        public IEnumerable<InstanceSummary> GetInstances()
        {
            return localInstances.Select(InstanceSummary.CreateFrom).ToList();
        }

        /// <summary>
        /// The program and leading arguments that run this host again: the apphost itself, or dotnet with the host's dll.
        /// </summary>
        internal string[] HostCommand { get; set; } = System.IO.Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet"
            ? new[] { Environment.ProcessPath, Environment.GetCommandLineArgs()[0] }
            : new[] { Environment.ProcessPath };

        public LocalInstanceManager(ILogger log, IAuditLog audit, IPlatformInfo platform, IRunningTasksManager tasks, IFeatureManager features, IAuthenticationProvider auth, IAMPInstanceInfo instance)
        {
            this.log = log;
            Platform = platform;

            if (File.Exists(instancesFile))
            {
                // If the file is missing, the list starts empty.
                localInstances = JsonConvert.DeserializeObject<List<LocalAMPInstance>>(File.ReadAllText(instancesFile), jsonSettings);
            }

            foreach (var i in localInstances)
            {
                // Each loaded instance gets a back-reference to this manager, and entries without
                // deployment arguments get an empty map, so lookups such as those in
                // GetApplicationEndpoints do not hit null.
                i.ReferenceInstanceManager = this;
                i.DeploymentArgs ??= new Dictionary<string, string>();
            }
        }

        public void SaveLocalInstances()
        {
            lock (localInstances)
            {
                // The whole list is rewritten on each save, and the lock keeps two saves from
                // writing the file at the same time.
                File.WriteAllText(instancesFile, JsonConvert.SerializeObject(localInstances, jsonSettings));
            }
        }

        LocalAMPInstance GetInstance(Guid InstanceID)
        {
            return localInstances.Find(i => i.InstanceID == InstanceID);
        }

        public bool InstanceIsRunning(AMPInstanceBase Spec)
        {
            // Running means a known process that has not exited; a spec that is not local, or has
            // no process, counts as not running.
            return (Spec as LocalAMPInstance)?.KnownProcess is Process p && !p.HasExited;
        }

        public Task<ActionResult> StartInstance(Guid instanceId)
        {
            var instance = GetInstance(instanceId);
            if (instance == null)
            {
                return Task.FromResult(ActionResult.FailureReason("No such instance."));
            }
            if (instance.Suspended)
            {
                return Task.FromResult(ActionResult.FailureReason($"{instance.InstanceName} is suspended and cannot be started."));
            }
            if (InstanceIsRunning(instance))
            {
                return Task.FromResult(ActionResult.FailureReason($"{instance.InstanceName} is already running."));
            }

            log.Activity($"Starting instance {instance.InstanceName}...");
            Directory.CreateDirectory(instance.Path);
            var start = new ProcessStartInfo(HostCommand[0]) { WorkingDirectory = instance.ResolvedPath, UseShellExecute = false, RedirectStandardInput = true };
            // Arguments are any host dll, then the module, then each plugin, for example "dotnet
            // Host.dll GenericModule FileManagerPlugin"; ArgumentList quotes each one separately.
            foreach (var arg in HostCommand.Skip(1).Append(instance.Module).Concat(instance.Plugins))
            {
                start.ArgumentList.Add(arg);
            }
            // The returned process is kept on the instance, and InstanceIsRunning and StopInstance
            // rely on it.
            instance.KnownProcess = Process.Start(start);
            instance.Refresh();
            return Task.FromResult(ActionResult.Success);
        }

        public async Task<bool> StopInstance(Guid instanceId)
        {
            var instance = GetInstance(instanceId);
            // An unknown ID also returns false, because InstanceIsRunning receives null.
            if (!InstanceIsRunning(instance))
            {
                return false;
            }

            log.Activity($"Stopping instance {instance.InstanceName}...");
            // Kills the whole process tree and waits for it to exit before refreshing the
            // instance.
            instance.KnownProcess.Kill(true);
            await instance.KnownProcess.WaitForExitAsync();
            instance.Refresh();
            return true;
        }

        public async Task SetSuspendInstance(Guid instanceId, bool Suspended)
        {
            var instance = GetInstance(instanceId);
            if (instance == null)
            {
                return;
            }
            if (Suspended)
            {
                // Suspending stops a running instance first, while unsuspending does not start it.
                await StopInstance(instanceId);
            }

            instance.Suspended = Suspended;
            SaveLocalInstances();
            log.Activity($"Instance {instance.InstanceName} {(Suspended ? "suspended" : "unsuspended")}.");
        }

        public async Task<ActionResult> UpgradeInstance(Guid instanceId, bool restartIfWasRunning = false, RunningTask withTask = null, bool skipCache = false)
        {
            var instance = GetInstance(instanceId);
            if (instance == null)
            {
                withTask?.End(TaskState.Failed, "No such instance.");
                return ActionResult.FailureReason("No such instance.");
            }

            // StopInstance's result says whether the instance was running, which decides the
            // restart below.
            var wasRunning = await StopInstance(instanceId);
            // The upgrade records the running host's assembly version and informational version on
            // the instance, keeping the old values in the Previous fields.
            var host = Assembly.GetEntryAssembly();
            instance.PreviousVersion = instance.AMPVersion;
            instance.PreviousBuild = instance.AMPBuild;
            instance.AMPVersion = host.GetName().Version;
            instance.AMPBuild = host.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            SaveLocalInstances();
            log.Activity($"Upgraded instance {instance.InstanceName} to {instance.AMPVersion}.");

            // Restarts only if the instance was running and a restart was asked for; otherwise it
            // succeeds, and any task given is ended with the outcome.
            var result = wasRunning && restartIfWasRunning ? await StartInstance(instanceId) : ActionResult.Success;
            withTask?.End(result.Status ? TaskState.Completed : TaskState.Failed, result.Reason);
            return result;
        }

        public void InstallDaemon(LocalAMPInstance instance, bool uninstall)
        {
            instance.Daemon = !uninstall;
            SaveLocalInstances();
            instance.Refresh();
        }

        public Task<ActionResult> ModifyCustomFirewallRule(Guid instanceId, int PortNumber, int Range, PortProtocol Protocol, string Description, bool Open)
        {
            var instance = GetInstance(instanceId);
            if (instance == null)
            {
                return Task.FromResult(ActionResult.FailureReason("No such instance."));
            }

            var rule = new PortUsage { PortNumber = PortNumber, Range = Range, Protocol = Protocol, Description = Description, IsUserDefined = true, Verified = true, ByInstance = instance };
            // The rule is removed in both cases, only Open adds the new one, and the list is saved
            // either way.
            instance.CustomPorts.Remove(rule);
            if (Open)
            {
                instance.CustomPorts.Add(rule);
            }
            SaveLocalInstances();
            return Task.FromResult(ActionResult.Success);
        }

        /// <summary>
        /// The [ProvisionSetting] fields of the setting stores in the module or plugin of this name.
        /// </summary>
        public IEnumerable<ProvisionSettingInfo> GetProvisionArguments(string ModuleName)
        {
            Assembly part;
            try
            {
                // Load failures derived from IOException, such as a missing assembly, give an
                // empty result.
                part = Assembly.Load(ModuleName);
            }
            catch (IOException)
            {
                return Enumerable.Empty<ProvisionSettingInfo>();
            }

            var result = new List<ProvisionSettingInfo>();
            // Each concrete SettingStore subclass is instantiated, so its sections' fields can
            // supply their initial values as defaults.
            foreach (var storeType in part.GetTypes().Where(t => t.IsSubclassOf(typeof(SettingStore)) && !t.IsAbstract))
            {
                var store = Activator.CreateInstance(storeType);
                // Only public fields whose type derives from SettingSectionStore count as
                // sections.
                foreach (var section in storeType.GetFields().Where(f => f.FieldType.IsSubclassOf(typeof(SettingSectionStore))))
                {
                    var sectionValues = section.GetValue(store);
                    // Nodes take the form Module.Section.Field, for example
                    // "GenericModule.App.MaxUsers".
                    var prefix = $"{ModuleName}.{section.Name}.";
                    foreach (var field in section.FieldType.GetFields())
                    {
                        var provision = field.GetCustomAttribute<ProvisionSettingAttribute>();
                        if (provision == null)
                        {
                            continue;
                        }
                        var related = field.GetCustomAttribute<RelatedSettingAttribute>();
                        result.Add(new ProvisionSettingInfo
                        {
                            Name = field.Name,
                            Description = provision.Description,
                            Node = prefix + field.Name,
                            FieldType = field.FieldType.Name,
                            CustomFieldType = provision.FieldType,
                            DefaultValue = provision.DefaultValue ?? field.GetValue(sectionValues),
                            ValueRange = field.GetCustomAttribute<ReservedPortRangeAttribute>()?.Range ?? 1,
                            RelatedSetting = related == null ? null : prefix + related.Setting,
                            IsObsoleted = field.IsDefined(typeof(ObsoleteAttribute)),
                            Endpoint = provision.Endpoint,
                            EndpointURI = provision.EndpointURI
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The endpoints named by the instance's provision arguments: the named setting's value, with the port of the setting related to it.
        /// </summary>
        public Task<IEnumerable<EndpointInfo>> GetApplicationEndpoints(Guid instanceId)
        {
            var instance = GetInstance(instanceId);
            // An unknown ID gives an empty list and so no endpoints.
            var args = instance?.GetAllProvisionArgs().ToList() ?? new List<ProvisionSettingInfo>();
            // A deployment argument wins over the default, and the default is converted with the
            // invariant culture.
            string ValueOf(ProvisionSettingInfo a) => instance.DeploymentArgs.TryGetValue(a.Node, out var v) ? v : Convert.ToString(a.DefaultValue, System.Globalization.CultureInfo.InvariantCulture);

            var endpoints = args.Where(a => a.Endpoint != null).Select(a =>
            {
                // The port is the setting whose RelatedSetting names this one; for example, a
                // value of "h" and a port of 8080 give "h:8080".
                var port = args.FirstOrDefault(p => p.RelatedSetting == a.Node);
                var endpoint = port == null ? ValueOf(a) : $"{ValueOf(a)}:{ValueOf(port)}";
                // EndpointURI is a format string in which {0} is replaced by the endpoint.
                return new EndpointInfo { DisplayName = a.Endpoint, Endpoint = endpoint, Uri = a.EndpointURI == null ? null : string.Format(a.EndpointURI, endpoint) };
            }).ToList();
            return Task.FromResult<IEnumerable<EndpointInfo>>(endpoints);
        }
    }
}
