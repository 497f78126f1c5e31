/*
 * Keeps the module's stored settings in one Arma3 section. The attributes say how each field
 * appears in the web panel and in provisioning. Arma3App reads the values when it builds the
 * launch command, the BattlEye and server configs, and the RCON timing.
 */
using ModuleShared;
using System;
using System.Collections.Generic;

namespace Arma3Module
{
    public class Arma3Config : SettingStore
    {
        public class Arma3Settings : SettingSectionStore
        {
            /// <summary>
            /// When true, " -autoinit" is added to the launch arguments.
            /// </summary>
            [WebSetting("Start mission immediately (autoinit)", "Begin the mission immediately instead of waiting for players to join", false)]
            public bool AutoInit = false;
            [WebSetting("Admin Password", "The password used to administer the game via the ARMA 3 client.", false, FieldType: "Password")]
            [StoreEncrypted]
            public string AdminPassword = "";
            [WebSetting("Server Name", "The name of your server to show in server lists.")]
            public string ServerName = "ARMA3 Server - Powered by AMP.";
            [WebSetting("Enable Voice Chat", "If enabled, players will be able to use in-game voice chat")]
            public bool EnableVoiceChat = true;
            [WebSetting("MOTD", "Player welcome message.", false, "Textarea")]
            public string Motd = $"Welcome to ARMA 3{System.Environment.NewLine}Powered by AMP";
            [WebSetting("Message Delay", "Number of seconds between each line of the MOTD")]
            public int MotdDelay = 5;
            /// <summary>
            /// Has no WebSetting attribute. The server is installed in a subfolder of this path
            /// named after the Steam app id, and this path is also the steamcmd working directory.
            /// </summary>
            public string SteamCMDPath = "./arma3/";
            [ProvisionSetting("Server IP Binding", "IPAddress", "0.0.0.0")]
            [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource")]
            [WebSetting("IP Binding", "Which IP address the ARMA 3 server should listen on", false, FieldType: "IPAddress")]
            public string IPBinding = "0.0.0.0";
            [ProvisionSetting("Game Port", "UDPPort", 2302)]
            [ReservedPortRange(4)]
            [WebSetting("Game port", "Which port address the ARMA 3 server should listen on", false, FieldType: "UDPPort", FieldSource: "UDP")]
            [RelatedSetting(nameof(IPBinding))]
            public int Port = 2302;
            [WebSetting("RCON port", "Which port address the ARMA 3 server should listen on", false, FieldType: "UDPPort", FieldSource: "UDP")]
            [ProvisionSetting("RCON Port", "UDPPort", 2307)]
            public int RConPort = 2307;

            [WebSetting("Player Limit", "The maximum number of players that may connect to the server.", UnitType: "players")]
            [ProvisionSetting("Player Limit", null, 40)]
            public int PlayerLimit = 40;
            [WebSetting("Server Mods List", "Which mods to load (server side only)")]
            public List<string> ServerMods = new List<string>();
            [WebSetting("Mods List", "Which mods to load (server and client)")]
            public List<string> Mods = new List<string>();
            [WebSetting("Custom Arguments", "User arguments to be added to the end of the arguments list for the server.")]
            public string CustomOpts = "";
            [WebSetting("Use 64 Bit Server", "For larger servers with many players or using larger maps.")]
            public bool Use64Bit = true;
            [WebSetting("RCON connection delay (ms)", "How long AMP should wait before attempting to connect to RCON. Due to a bug in ARMA, connecting too early will cause subsequent attempts to fail.")]
            public int RCONConnectionDelay = 15000;
        }

        public Arma3Settings Arma3 = new Arma3Settings();
    }
}
