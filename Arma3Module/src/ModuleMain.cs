/*
 * Module entry point that the host builds with its services. The constructor loads settings. Init
 * creates the Arma3App and its WebMethods. PostInit gets the steamcmd feature, points it at the
 * install path and forwards its console output, then finishes the app's setup. Tick keeps the RCON
 * session active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using ModuleShared;
using RCONPlugin;

namespace Arma3Module
{
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule, IUpdateInterval
    {
        public ILogger log;
        public IRunningTasksManager taskmgr;
        public Arma3Config settings;
        public IConfigSerializer config;
        public SupportedOS os;
        public steamcmdplugin.Steamcmdhelper steamcmd;
        private Arma3App app;
        public IFeatureManager features;

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            this.taskmgr = taskManager;
            this.config = config;
            this.os = currentPlatform.OS;
            this.features = features;
            // Loaded in the constructor so settings exist before Init creates the app, which reads
            // them.
            settings = config.Load<Arma3Config>();
        }

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new Arma3App(this);
            Application = app;
            APIMethods = new WebMethods(app);
        }

        public override bool HasFrontendContent => false;

        public override void PostInit()
        {
            // steamcmd must be assigned before app.PostInit, which uses it at once.
            steamcmd = features.RequestFeature<steamcmdplugin.Steamcmdhelper>();
            steamcmd.WorkingDirectory = settings.Arma3.SteamCMDPath;
            steamcmd.SteamCMDConsoleOutput += (s, e) => {
                app.InjectOuput("SteamCMD", e.Data);
            };
            app.PostInit();
        }

        public void Tick(object sender, EventArgs e)
        {
            // Runs in the background without being awaited: one ping now and another 30 s later.
            // Exceptions from Ping are not seen by the caller.
            Task.Run(async () => {
                await app.Ping();
                await Task.Delay(30000);
                await app.Ping();
            });
        }

        public override IEnumerable<SettingStore> SettingStores {
            get {
                return new List<SettingStore>{settings};
            }
        }
    }
}
