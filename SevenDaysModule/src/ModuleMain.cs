/*
 * Receives the host services through its constructor and loads the module settings there. Init
 * builds the SevenDaysApp wrapper and its WebMethods API. PostInit must follow Init: it takes the
 * SteamCMD helper feature, points it at the configured folder and relays its output. It then calls
 * app.PostInit, which reads module.steamcmd, so that call has to come last.
 */
using System.Collections.Generic;
using ModuleShared;

namespace SevenDaysModule
{
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule
    {
        public ILogger log;
        public IRunningTasksManager taskmgr;
        public SevenDaysConfig settings;
        public IConfigSerializer config;
        public SupportedOS os;
        public steamcmdplugin.Steamcmdhelper steamcmd;
        private SevenDaysApp app;
        public IFeatureManager features;

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            this.taskmgr = taskManager;
            this.config = config;
            this.os = currentPlatform.OS;
            this.features = features;
            settings = config.Load<SevenDaysConfig>();
        }

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new SevenDaysApp(this);
            Application = app;
            APIMethods = new WebMethods(app);
        }

        public override bool HasFrontendContent => false;

        public override void PostInit()
        {
            steamcmd = features.RequestFeature<steamcmdplugin.Steamcmdhelper>();
            // Set before app.PostInit so the helper already works in the folder that ServerPath is
            // built from.
            steamcmd.WorkingDirectory = settings.Server.SteamCMDPath;
            steamcmd.SteamCMDConsoleOutput += (s, e) => {
                app.InjectOuput("SteamCMD", e.Data);
            };
            app.PostInit();
        }

        public override IEnumerable<SettingStore> SettingStores {
            get {
                // Returns the same instance loaded in the constructor, so edits made through the
                // store reach the object the app reads.
                return new List<SettingStore>{settings};
            }
        }
    }
}
