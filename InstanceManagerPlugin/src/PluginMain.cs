/*
 * Wires the instance manager plugin into the host. The constructor stores the host services it
 * receives and builds a shared object mapper. Init then creates the local instance manager from
 * those same services and registers it as a feature.
 */
using ModuleShared;
using GSMyAdmin.Remote;
using GSMyAdmin;
using GSMyAdmin.Authentication;
using AutoMapper;

namespace InstanceManagerPlugin
{
    [AMPDependency("SystemUserManagerPlugin")]
    public class PluginMain : AMPPlugin
    {
        readonly ILogger log;
        readonly IAuditLog audit;
        readonly IPlatformInfo platform;
        readonly IFeatureManager features;
        readonly IAuthenticationProvider auth;
        readonly IAMPInstanceInfo instance;
        readonly IRunningTasksManager tasks;

        internal static AutoMapper.IMapper mapper;

        public PluginMain(ILogger log, IAuditLog audit, IPlatformInfo platformInfo, IRunningTasksManager taskManager, IFeatureManager features, IAuthenticationProvider auth, IAMPInstanceInfo instance)
        {
            // The first map requires every InstanceSummary member to be mapped, and the second
            // requires every InstanceSummary member to be used; the assert below throws during
            // construction if either check fails.
            var config = new AutoMapper.MapperConfiguration(cfg =>
            {
                cfg.CreateMap<AMPInstanceBase, InstanceSummary>(MemberList.Destination);
                cfg.CreateMap<InstanceSummary, RemoteAMPInstance>(MemberList.Source);

            });
            config.AssertConfigurationIsValid();
            // Static, so each construction replaces it; RemoteInstanceManager.UpdateInstances
            // reads it and needs a PluginMain to exist first.
            mapper = config.CreateMapper();

            this.log = log;
            this.audit = audit;
            this.platform = platformInfo;
            this.features = features;
            this.auth = auth;
            this.instance = instance;
            this.tasks = taskManager;
}
        public override void Init(out WebMethodsBase APIMethods)
        {
            LocalInstanceManager lim = new LocalInstanceManager(log, audit, platform, tasks, features, auth, instance);
            // Null means the plugin publishes no web methods of its own.
            APIMethods = null;
            features.RegisterFeature<LocalInstanceManager>(lim);
        }

        public override bool HasFrontendContent => false;
    }
}
