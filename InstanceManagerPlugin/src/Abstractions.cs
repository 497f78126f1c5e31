using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ModuleShared;
using System.Runtime.CompilerServices;
using System.Net;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// Base model for an instance, serialised with Newtonsoft.Json. Properties marked JsonIgnore
    /// hold runtime-only state and are not persisted. Linked operations go through
    /// SourceInstanceManager.
    /// </summary>
    public abstract class AMPInstanceBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Flags this instance as participating  in the default daemon
        /// </summary>
        [DisplayName("As Service")]
        public bool Daemon { get; set; }

        /// <summary>
        /// Flags this instance to attempt to be restarted when AMP restarts in the event that the underlying
        /// application stops running.
        /// </summary>
        public bool DaemonAutostart { get; set; }

        /// <summary>
        /// Arguments with their values required to provision an instance
        /// </summary>
        public Dictionary<string, string> DeploymentArgs { get; set; }

        /// <summary>
        /// Flags that some arguments have been updated.
        /// </summary>
        public Dictionary<string, string> PendingSettingChanges { get; set; }

        /// <summary>
        /// Identifier (GUID) for the instance:
        /// </summary>
        public Guid InstanceID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Target ID for linking with Manager instances
        /// </summary>
        public Guid TargetID { get; set; } = Guid.Empty;

        /// <summary>
        /// User ID for the creator of this instance
        /// </summary>
        public Guid CreatedBy { get; set; } = Guid.Empty;

        /// <summary>
        /// Friendly Name for this instance:
        /// </summary>
        [DisplayName("Friendly Name")]
        public string FriendlyName { get; set; }

        /// <summary>
        /// Description for this instance:
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Get the provisioning parameters for the specified plugin
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ProvisionSettingInfo> GetProvisionArgs()
        {
            // Without a manager this returns an empty sequence, not null.
            return SourceInstanceManager?.GetProvisionArguments(Module) ?? Enumerable.Empty<ProvisionSettingInfo>();
        }

        /// <summary>
        /// Get the provisioning parameters for all registered plugins
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ProvisionSettingInfo> GetAllProvisionArgs()
        {
            // Plugin arguments come first, in Plugins order, followed by the module's own
            // arguments. A missing manager contributes nothing, rather than throwing.
            return Plugins.Select(p => SourceInstanceManager?.GetProvisionArguments(p) ?? Enumerable.Empty<ProvisionSettingInfo>())
                .SelectMany(p => p).Concat(SourceInstanceManager?.GetProvisionArguments(Module) ?? Enumerable.Empty<ProvisionSettingInfo>());
        }

        /// <summary>
        /// The group with which the instance has been categorised
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Flags whether the instance is using HTTP or HTTPS
        /// </summary>
        public bool IsHTTPS { get; set; }

        /// <summary>
        /// The IP that the service is trying to listen on
        /// </summary>
        public string IP { get; set; } = "0.0.0.0";

        /// <summary>
        /// The port that the service is trying to listen on
        /// </summary>
        public int Port { get; set; } = 8080;

        /// <summary>
        /// Version of AMP used by the instance
        /// </summary>
        public Version AMPVersion { get; set; }

        /// <summary>
        /// Build number of AMP used by the instance
        /// </summary>
        public string AMPBuild { get; set; }

        /// <summary>
        /// Previous version of the instance
        /// </summary>
        public Version PreviousVersion { get; set; }

        /// <summary>
        /// Previous build of the instance
        /// </summary>
        public string PreviousBuild { get; set; }

        /// <summary>
        /// Display name for the instance:
        /// </summary>
        [DisplayName("Instance Name")]
        public string InstanceName { get; set; }

        /// <summary>
        /// The application module the application uses
        /// </summary>
        [DisplayName("App Module")]
        public string Module { get; set; }

        /// <summary>
        /// Display name for the module
        /// </summary>
        public string ModuleDisplayName { get; set; }

        /// <summary>
        /// The state of the underlying application
        /// </summary>
        [JsonIgnore]
        public virtual ApplicationState AppState { get; set; } = ApplicationState.Undefined;

        /// <summary>
        /// Flags whether the application is running or not
        /// </summary>
        [JsonIgnore]
        public virtual bool Running
        {
            // With no manager attached, the instance reports not running.
            get => SourceInstanceManager?.InstanceIsRunning(this) ?? false;

            // Assignments are discarded. The value always comes from the manager.
            set
            {
                //This is only present to make the serialiser happy
                return;
            }
        }

        /// <summary>
        /// Gets the uptime for the underlying application
        /// </summary>
        [JsonIgnore]
        public virtual SimpleTimespan Uptime { get; set; } = new SimpleTimespan();

        /// <summary>
        /// Determines which OS this instance will support - only set at creation time
        /// </summary>
        public SupportedOS OS { get; set; }

        /// <summary>
        /// The path to the underlying application's files:
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Tags this instance with several groups identifiers
        /// </summary>
        public List<string> Tags { get; set; } = new List<string>();

        public string Tag { get; set; }

        public override string ToString()
        {
            // Used for display and logs, in the form "<InstanceName> - <InstanceID>".
            return string.Format("{0} - {1}", InstanceName, InstanceID);
        }

        /// <summary>
        /// Disk space used by data created by the underlying application
        /// </summary>
        public int DiskUsageMB { get; set; }

        /// <summary>
        /// Provisioning license
        /// </summary>
        [JsonIgnore]
        public string ProvisionLicence { get; set; }

        /// <summary>
        /// Provisioning password
        /// </summary>
        [JsonIgnore]
        public string ProvisionPassword { get; set; }

        /// <summary>
        /// User that the underlying web panel will be provisioned with
        /// </summary>
        [JsonIgnore]
        public string ProvisionUsername { get; set; }

        /// <summary>
        /// Flags whether the instance is currently suspended
        /// </summary>
        public bool Suspended { get; set; }

        /// <summary>
        /// Name of the operating system user that owns the instance
        /// </summary>
        public string User { get; set; }

        #region Management Actions
        /// <summary>
        /// Start an underlying application
        /// </summary>
        /// <returns></returns>
        public virtual Task<ActionResult> Start()
        {
            return SourceInstanceManager.StartInstance(InstanceID);
        }

        /// <summary>
        /// Stop an instance's underlying application
        /// </summary>
        /// <returns></returns>
        public virtual Task<bool> Stop()
        {
            return SourceInstanceManager.StopInstance(InstanceID);
        }

        /// <summary>
        /// Suspends an instance (forcibly stops it if it is running, and blocks starting)
        /// </summary>
        /// <returns></returns>
        public virtual Task Suspend()
        {
            return SourceInstanceManager.SetSuspendInstance(InstanceID, true);
        }

        /// <summary>
        /// Removes the suspend state of an instance and allows it to be started again
        /// </summary>
        /// <returns></returns>
        public virtual Task Unsuspend()
        {
            return SourceInstanceManager.SetSuspendInstance(InstanceID, false);
        }

        public virtual Task<ActionResult> Upgrade()
        {
            // This uses a null-conditional call, so it returns a null Task when no manager is
            // attached. Start, Stop and the suspend calls dereference the manager directly
            // instead.
            return SourceInstanceManager?.UpgradeInstance(InstanceID, false, null, false);
        }
        public virtual Task<ActionResult> ModifyCustomFirewallRule(Guid instanceId, int PortNumber, int Range, PortProtocol Protocol, string Description, bool Open)
        {
            return SourceInstanceManager.ModifyCustomFirewallRule(instanceId, PortNumber, Range, Protocol, Description, Open);
        }
        #endregion

        #region Linkage methods

        /// <summary>
        /// The instance manager that's managing this instance.
        /// <para>
        /// <b>Note</b>: The instance manager is updated at instance retrival time. <br/>
        /// this means that changes to instance manager plugins won't be picked up
        /// by existing instances cached in memory.
        /// </para>
        /// </summary>
        [JsonIgnore]
        public abstract IInstanceManager SourceInstanceManager { get; }
        #endregion

        /// <summary>
        /// Updates the underlying instance
        /// </summary>
        public abstract void SaveChanges();

        /// <summary>
        /// Updates the instance's data by querying it's plugin
        /// </summary>
        public abstract void Refresh();

        [JsonIgnore]
        public bool AutoConfigure { get; set; }

        public bool TagsUsedForConfiguration { get; set; }

        public bool MatchVersion { get; set; }

        public AMPReleaseStreams ReleaseStream { get; set; }

        public ManagementModes ManagementMode { get; set; }

        /// <summary>
        /// Installs the instance as a service if supported by the underlying module type
        /// </summary>
        public abstract void InstallDaemon();

        /// <summary>
        /// Uninstalls the instance from being a service if the instance is currently installed as a service
        /// </summary>
        public abstract void UninstallDaemon();

        internal void FirePropertyChanged([CallerMemberName] string PropertyName = "")
        {
            // CallerMemberName supplies the name of the calling property when no name is passed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Flag this instance not to be added to the firewall. Usually combined with deployment args set to IP Any
        /// </summary>
        public bool ExcludeFromFirewall { get; set; }

        [JsonIgnore]
        public abstract IEnumerable<EndpointInfo> ApplicationEndpoints { get; set; }

        public bool AutomaticUPnP { get; set; }

        /// <summary>
        /// Should this instance be container-managed?
        /// </summary>
        public bool IsContainerInstance { get; set; } = false;

        /// <summary>
        /// How much memory is the instance allowed?
        /// </summary>
        public int ContainerMemoryMB { get; set; } = 0;

        /// <summary>
        /// How much swap is the instance allowed?
        /// </summary>
        public int ContainerSwapMB { get; set; } = 0;

        /// <summary>
        /// What memory policy should we apply to the container?
        /// </summary>
        public ContainerMemoryPolicy ContainerMemoryPolicy { get; set; }

        /// <summary>
        /// How many CPU cores (they can be fractional) should we assign to the instance?
        /// </summary>
        public float ContainerCPUs { get; set; } = 0f;

        /// <summary>
        /// The specific docker image to use. Leave blank for auto-selection
        /// </summary>
        public string SpecificDockerImage { get; set; } = null;

        /// <summary>
        /// Forces the instance to use Docker for operation
        /// </summary>
        public bool ForceDocker { get; set; } = false;

        /// <summary>
        /// Use a read-only root for the container, and pass through the data volume as the provisioning path
        /// </summary>
        public bool DockerBaseReadOnly { get; set; } = false;

        /// <summary>
        /// Whether a container instance uses the host's network
        /// </summary>
        public bool UseHostModeNetwork { get; set; } = true;

        /// <summary>
        /// Contains packages to be installed in a container instance
        /// </summary>
        public List<string> ExtraContainerPackages { get; set; } = new List<string>();

        /// <summary>
        /// Custom mount binds: Enumerable of "host_path|mount_path"
        /// </summary>
        public Dictionary<string, string> CustomMountBinds { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// DEPRECATED: Only present here to fix previous releases which used off-model data
        /// </summary>
        public string OverlayPath { get; set; } = null;

        /// <summary>
        /// A list of ports to be provisioned for this instance specifically. When working with containers for example, this is required to expose a port,
        /// even when the underlying process is using host network mode
        /// </summary>
        public List<PortUsage> CustomPorts { get; set; } = new List<PortUsage>();

        [JsonIgnore]
        public string UseDockerImage
        {
            get
            {
                // A whitespace-only value counts as blank, so the image is chosen from Module.
                if (string.IsNullOrWhiteSpace(SpecificDockerImage))
                {
                    return (Module == "McMyAdmin" || Module == "Minecraft") ? "caldanix/ampbase:java" : "caldanix/ampbase";
                }
                return SpecificDockerImage;
            }
        }

        protected AMPInstanceBase()
        {

        }

        [JsonIgnore]
        internal string Protocol => IsHTTPS ? "https" : "http";
        [JsonIgnore]
        internal string BrowsableHost => IP == "0.0.0.0" ? "127.0.0.1" : (IP == "::" ? "[::1]" : (IP.Contains(":") ? $"[{IP}]" : IP));

        [JsonIgnore]
        public virtual string URL => $"{Protocol}://{BrowsableHost}:{Port}/";

        /// <summary>
        /// The plugins that the instance should get by default
        /// </summary>
        public List<string> Plugins { get; set; } = new List<string>()
        {
            "FileManagerPlugin",
            "EmailSenderPlugin",
            "WebRequestPlugin",
            "LocalFileBackupPlugin",
            "CommonCorePlugin"
        };

        private PortProtocol GetPortProtocol(string FieldType)
        {
            switch (FieldType)
            {
                case "TCPUDPPort":
                    return PortProtocol.Both;
                case "TCPPort":
                    return PortProtocol.TCP;
                case "UDPPort":
                    return PortProtocol.UDP;
            }
            // Unrecognised field types fall back to TCP.
            return PortProtocol.TCP;
        }

        public virtual IEnumerable<PortUsage> GetPortUsage()
        {
            var args = GetAllProvisionArgs();
            var portList = args.FirstOrDefault(a => a.CustomFieldType == "PortList");
            IEnumerable<PortUsage> allPortsNow = null;
            // The advanced port list is used only when a PortList argument exists and the instance
            // has a value stored for it. DeploymentArgs must be non-null here, because ContainsKey
            // is called on it directly.
            if (portList != null && DeploymentArgs.ContainsKey(portList.Node))
            {
                //If we have an advanced list, then do not include obsoleted provisioning args.
                args = args.Where(a => !a.IsObsoleted);
                // The JSON is parsed now, but the Select and Where run later, each time the result
                // is enumerated. Entries whose port is zero or negative are dropped.
                allPortsNow =
                    JsonConvert.DeserializeObject<List<PortRequirement>>(DeploymentArgs[portList.Node]).Select(p => PortUsage.FromPortRequirement(p, this))
                        .Where(p => p.PortNumber > 0);
            }

            // The result is a deferred query. Every enumeration calls GetAllProvisionArgs again
            // and reads DeploymentArgs as they are at that moment. Union removes duplicates using
            // PortUsage's default equality. The PortNumber > 0 filter is applied after CustomPorts
            // are merged in, so custom ports of 0 are dropped too.
            var allPorts = args.Where(a => a != null && (a.CustomFieldType == "TCPPort" || a.CustomFieldType == "UDPPort" || a.CustomFieldType == "TCPUDPPort")).Select(a => new PortUsage
            {
                Verified = DeploymentArgs.ContainsKey(a.Node),
                PortNumber = (DeploymentArgs.ContainsKey(a.Node) ? DeploymentArgs[a.Node] : a.DefaultValue.ToString()).CoerceInto<int>(),
                Protocol = GetPortProtocol(a.CustomFieldType),
                ByInstance = this,
                ProvisionNodeName = a.Node,
                Description = a.Description,
                Range = a.ValueRange,
                AssociatedAddress = GetRelatedAddress(a)
            }).Union(CustomPorts).Where(p => p.PortNumber > 0);

            if (allPortsNow != null)
            {
                allPorts = allPorts.Union(allPortsNow);
            }

            return allPorts;
        }
        public virtual IEnumerable<PortSummary> GetPortSummaries()
        {
            return GetPortUsage().Select(p => p.ToSummary());
        }

        public void SetPortUsage(Dictionary<string, int> PortMappings)
        {
            var args = GetAllProvisionArgs();
            var portList = args.FirstOrDefault(a => a.CustomFieldType == "PortList");
            if (portList != null && DeploymentArgs.ContainsKey(portList.Node))
            {
                // Obsoleted single-port settings are skipped only when the advanced list is
                // present, which matches GetPortUsage.
                args = args.Where(a => !a.IsObsoleted);
                var ports = JsonConvert.DeserializeObject<List<PortRequirement>>(DeploymentArgs[portList.Node]);
                // The loop iterates a copy, while the port objects it changes are the same ones
                // serialised below.
                foreach (var port in ports.ToList())
                {
                    // The key is the list's node name, a dot, a literal dollar sign (the "$" sits
                    // inside the interpolated text), then the port's Ref. For example, node
                    // "Ports" and Ref "Game" give "Ports.$Game". Callers must build their
                    // PortMappings keys in exactly this shape, or the mapping is silently ignored.
                    var key = $"{portList.Node}.${port.Ref}";

                    if (PortMappings.ContainsKey(key))
                    {
                        port.Port = PortMappings[key];
                    }
                }

                // The whole list is serialised back even when no key matched, so DeploymentArgs
                // always holds the re-serialised form afterwards.
                DeploymentArgs[portList.Node] = JsonConvert.SerializeObject(ports);
            }

            // Single-port settings are matched by their bare node name, with no prefix. Mappings
            // for nodes that aren't port settings are ignored.
            foreach (var port in args.Where(a => a != null && (a.CustomFieldType == "TCPPort" || a.CustomFieldType == "UDPPort" || a.CustomFieldType == "TCPUDPPort")).Where(fp => PortMappings.ContainsKey(fp.Node)))
            {
                DeploymentArgs[port.Node] = PortMappings[port.Node].ToString();
            }
        }

        private IPAddress GetRelatedAddress(ProvisionSettingInfo settingInfo)
        {
            // If there is no related setting, or it has no stored value, the port is treated as
            // bound to every address.
            if (settingInfo.RelatedSetting == null || !DeploymentArgs.ContainsKey(settingInfo.RelatedSetting))
            {
                return IPAddress.Any;
            }

            return DeploymentArgs[settingInfo.RelatedSetting].CoerceInto<IPAddress>();
        }

        /// <summary>
        /// This starts one second in the past, and the cache refreshes only after more than 2
        /// seconds have elapsed. A read in roughly the first second after construction therefore
        /// returns the default false without querying the manager.
        /// </summary>
        private DateTime LastRunningUpdate = DateTime.UtcNow.AddSeconds(-1);
        private bool CachedRunning;

        /// <summary>
        /// Throttle updates requests on the original property. 
        /// Useful inside template designs.
        /// </summary>
        [JsonIgnore]
        public bool RunningThrottledUpdates
        {
            get
            {

                var now = DateTime.UtcNow;
                // This queries the manager at most once per 2-second window. Reads inside the
                // window return the cached value.
                if (now.Subtract(LastRunningUpdate).TotalSeconds > 2)
                {
                    CachedRunning = Running;
                    LastRunningUpdate = now;
                }
                return CachedRunning;
            }
        }

        public string DisplayImageSource { get; set; }

        /// <summary>
        /// The last time that a re-activation attempt was made
        /// </summary>
        public DateTime? LastReactivationAttempt { get; set; }

        /// <summary>
        /// Contains metrics and their display-tier equivalents that is fetched by the webfetcher plugin
        /// </summary>
        [JsonIgnore]
        public IDictionary<string, MetricInfo> Metrics { get; set; } = new Dictionary<string, MetricInfo>();

        /// <summary>
        /// -1 is the default when no datastore value is set.
        /// </summary>
        public int DatastoreId { get; set; } = -1;

        /// <summary>
        /// HMAC required to issue metrics to this instance
        /// </summary>
        public string MetricsPublishingHMAC { get; set; } = string.Empty;
    }

    public static class InstanceExtensions
    {
        public static string GetNodeName(this AMPInstanceBase instance, Enum permission)
        {
            // Permission nodes take the form "Instances.<InstanceID>.<enum value name>". The
            // InstanceSummary overload below must keep the same format, so that both resolve to
            // the same permission.
            return $"Instances.{instance.InstanceID}.{permission}";
        }

        public static string GetNodeName(this InstanceSummary instance, Enum permission)
        {
            return $"Instances.{instance.InstanceID}.{permission}";
        }

        public static bool SessionHasPermissionTo(this AMPInstanceBase instance, Enum doWhat, IWebSession session)
        {
            // A missing session throws rather than being treated as having no permission.
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            return session.HasPermission(instance.GetNodeName(doWhat));
        }

        public static bool SessionHasPermissionTo(this InstanceSummary instance, Enum doWhat, IWebSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            return session.HasPermission(instance.GetNodeName(doWhat));
        }

    }
}
