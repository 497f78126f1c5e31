/*
 * Holds the module's persisted settings as two nested sections, Updates and Server, each deriving
 * from SettingSectionStore. Public fields carry the defaults a fresh instance starts with, and
 * attributes such as WebSetting, ProvisionSetting and StoreEncrypted are attached to most of them.
 * Enum types declared inside ServerConfig give many fields a closed set of choices. The one
 * method, the static WorldTypesSelectionSource, supplies the names of one of those enums to the
 * StringSelectionSource attribute on GameWorld. Nothing here reads or changes the fields after
 * construction.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SevenDaysModule
{
    /// <summary>
    /// Root of the settings tree; its only members are the two section fields at the bottom, so
    /// every setting is reached through either Updates or Server.
    /// </summary>
    public class SevenDaysConfig : ModuleShared.SettingStore
    {
        /// <summary>
        /// Two boolean flags with WebSetting attributes, plus two URL strings that carry no
        /// attributes at all and simply start at fixed addresses.
        /// </summary>
        public class UpdatesConfig : ModuleShared.SettingSectionStore
        {
            /// <summary>
            /// Both flags default to false, so a newly built store asks for neither the alternate
            /// release stream nor the extra install.
            /// </summary>
            [WebSetting("Use experimental release stream", "Uses the experimental release stream when updating the server via steamcmd", false, "", "", "", false, "", "", "", null, 10)]
            public bool UseExperimentalBeta = false;
            [WebSetting("Install UMod", "Auto-installs UMod when the server is updated", false, "", "", "", false, "", "", "", null, 10)]
            public bool InstallUMod = false;

            /// <summary>
            /// Unlike the flags above, these two strings have no label or description metadata
            /// attached; their values come only from the initializers or whatever the store loads.
            /// </summary>
            public string UModDownloadURL = "https://umod.org/games/7-days-to-die/download";
            public string UModCompilerURL = "https://umod-01.nyc3.digitaloceanspaces.com/Compiler.x86_x64";
        }

        /// <summary>
        /// Server launch and gameplay settings: plain fields whose initializers are the defaults,
        /// enum-typed fields for closed choices, and string fields where free text must be allowed.
        /// </summary>
        public class ServerConfig : ModuleShared.SettingSectionStore
        {
            /// <summary>
            /// Among the enums in this section, only GameWorlds, ServerRegion and GameModeSetting
            /// carry WriteAsString. GameWorlds is not the type of any field; it only feeds names to
            /// WorldTypesSelectionSource and the GameWorld default.
            /// </summary>
            [WriteAsString]
            public enum GameWorlds
            {
                Navezgane,
                RWG
            }

            /// <summary>
            /// Ignores both parameters and returns the GameWorlds member names in declaration
            /// order, here "Navezgane" then "RWG"; adding a member to the enum adds it to this list
            /// with no other change. GameWorld refers to this method through nameof, so renaming it
            /// fails at compile time instead of silently breaking the link.
            /// </summary>
            public static IEnumerable<string> WorldTypesSelectionSource(object context, ModuleShared.IApplicationWrapper app)
            {
                return Enum.GetNames(typeof(GameWorlds));
            }

            /// <summary>
            /// Every member has an explicit contiguous value from 0 to 9, so reordering the lines
            /// leaves each region's number unchanged; an inserted member must be given a number not
            /// already used.
            /// </summary>
            [WriteAsString]
            public enum ServerRegion
            {
                NorthAmericaEast = 0,
                NorthAmericaWest = 1,
                CentralAmerica = 2,
                SouthAmerica = 3,
                Europe = 4,
                Russia = 5,
                Asia = 6,
                MiddleEast = 7,
                Africa = 8,
                Oceania = 9
            }

            /// <summary>
            /// Has a single member, GameModeSurvival, with the implicit value 0.
            /// </summary>
            [WriteAsString]
            public enum GameModeSetting
            {
                GameModeSurvival
            }

            /// <summary>
            /// Values come from position, Easiest=0 through Hardest=5, so the Normal default is 2;
            /// inserting or reordering members shifts these numbers for every stored value.
            /// </summary>
            public enum GameDifficultySetting
            {
                Easiest, Easier, Normal, Hard, Harder, Hardest
            }

            /// <summary>
            /// Implicit values are NoKilling=0, AlliesOnly=1, StrangersOnly=2 and Everyone=3, so
            /// the StrangersOnly default is 2.
            /// </summary>
            public enum PlayerKillingModeSetting
            {
                NoKilling, AlliesOnly, StrangersOnly, Everyone
            }

            /// <summary>
            /// Exponential is pinned to 2 and FullProtection follows it as 3, while Linear stays 0;
            /// no member has the value 1, so casting 1 to LandDecay yields an unnamed value.
            /// </summary>
            public enum LandDecay
            {
                Linear, Exponential = 2, FullProtection
            }

            /// <summary>
            /// Shared by the four zombie speed fields; positions give Walk=0, Jog=1, Run=2,
            /// Sprint=3 and Nightmare=4, so the defaults below are 0, 2, 3 and 3.
            /// </summary>
            public enum ZombiesRunSetting
            {
                Walk, Jog, Run, Sprint, Nightmare
            }

            /// <summary>
            /// Unlisted=0, FriendsOnly=1 and Public=2; only the member whose identifier runs two
            /// words together gets an EnumDisplayName, here "Friends Only".
            /// </summary>
            public enum ServerVisibilityModes
            {
                Unlisted,
                [EnumDisplayName("Friends Only")]
                FriendsOnly,
                Public
            }

            /// <summary>
            /// Off is both the first member, value 0, and the field default, so an unset value and
            /// the explicit default coincide.
            /// </summary>
            public enum ZombieFeralSenseSetting
            {
                Off,
                Day,
                Night,
                All
            }

            /// <summary>
            /// The Enemy Difficulty description text quotes these numbers (0 and 1), so renumbering
            /// this enum would make that text disagree with the values.
            /// </summary>
            public enum EnemyDifficultySetting
            {
                Normal,
                Feral
            }

            /// <summary>
            /// The DropOnQuit field has no initializer, so it starts at Nothing (0), whereas
            /// DropOnDeath is set to Everything explicitly.
            /// </summary>
            public enum DropOnQuitSetting
            {
                Nothing,
                Everything,
                [EnumDisplayName("Toolbelt Only")]
                ToolbeltOnly,
                [EnumDisplayName("Backpack Only")]
                BackpackOnly
            }

            /// <summary>
            /// The first four members and their values (0 to 3) match DropOnQuitSetting, and
            /// DeleteAll=4 exists only here; the two enums are separate types, so a value of one
            /// cannot be assigned to the other without a cast.
            /// </summary>
            public enum DropOnDeathSetting
            {
                Nothing, Everything,
                [EnumDisplayName("Toolbelt Only")]
                ToolbeltOnly,
                [EnumDisplayName("Backpack Only")]
                BackpackOnly,
                [EnumDisplayName("Delete All")]
                DeleteAll
            }

            /// <summary>
            /// Has no attributes, like SaveGameFolder and AdminFileName further down; as a relative
            /// path, it resolves against the process working directory if used as a file path.
            /// </summary>
            public string SteamCMDPath = "./7d2d/";

            [WebSetting("Suppress Garbage", "Removes unnecessary data from the main log.", false, "", "", "", false, "", "", "", null, 10)]
            public bool SuppressGarbage = true;

            [ProvisionSetting("IP Binding", "IPAddress")]
            [WebSetting("Server IP Binding", "IP you want the server to listen on.", false, "", "", "", false, "", "", "", null, 10)]
            [StringSelectionSource(typeof(ModuleShared.SelectionSources), nameof(ModuleShared.SelectionSources.IPSelectionSource))]
            public string ServerIP = "0.0.0.0";

            /// <summary>
            /// The third ProvisionSetting argument equals the field initializer, 26900, as it also
            /// does for TelnetPort (27000) and WebServicePort (8082); change both together or the
            /// two defaults disagree. RelatedSetting names ServerIP through nameof, so renaming
            /// that field is caught by the compiler.
            /// </summary>
            [ProvisionSetting("Game Port", "TCPUDPPort", 26900)]
            [RelatedSetting(nameof(SevenDaysConfig.ServerConfig.ServerIP))]
            [WebSetting("Server Port", "Port you want the server to listen on.", false, "", "TCPUDPPort", "", false, "", "UDP", "", null, 10)]
            [ReservedPortRange(5)]
            public int ServerPort = 26900;

            /// <summary>
            /// Defaults to FriendsOnly, value 1 in ServerVisibilityModes.
            /// </summary>
            [WebSetting("Server Is Visibility", "Should this server register to master server", false, "", "", "", false, "", "", "", null, 10)]
            public ServerVisibilityModes ServerVisibility = ServerVisibilityModes.FriendsOnly;

            [WebSetting("Server Name", "Whatever you want the name to be.", false, "", "", "", false, "", "", "", null, 10)]
            public string ServerName = "My Game Host";

            [WebSetting("Server Password", "Password to gain entry to the server", false, "", "Password", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string ServerPassword = "";

            [WebSetting("Custom Telnet Password", "Custom telnet password if needed to connect external services", false, "", "RandomPassword", "rcon", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string CustomTelnetPassword = "";

            [WebSetting("Maximum Players", "Maximum Concurrent Players (8 is the most supported by TFP.)", false, "", "", "", false, "", "players", "", null, 10)]
            public int ServerMaxPlayerCount = 8;

            [WebSetting("Server Description", "Whatever you want the description to be.", false, "", "", "", false, "", "", "", null, 10)]
            public string ServerDescription = "A 7 Days to Die server - Powered by AMP";

            [WebSetting("Website URL", "Website URL for the server", false, "", "", "", false, "", "", "", null, 10)]
            public string ServerWebsiteURL = "http://caldanix.com/AMP";

            /// <summary>
            /// Typed as string rather than GameWorlds, so a value outside the enum can be kept. The
            /// initializer stores the member name "Navezgane" produced by ToString, matching the
            /// first entry WorldTypesSelectionSource lists.
            /// </summary>
            [WebSetting("Game World", "Navezgane, RWG, or your own value", false, "", "Combo", "", false, "", "", "", null, 10)]
            [StringSelectionSource(typeof(ServerConfig), nameof(ServerConfig.WorldTypesSelectionSource))]
            public string GameWorld = GameWorlds.Navezgane.ToString();

            [WebSetting("World Generation Seed", "", false, "", "", "", false, "", "", "", null, 10)]
            public string WorldGenSeed = "PoweredByAMP";

            [WebSetting("World Generation Size", "", false, "", "", "", false, "", "", "", null, 10)]
            public int WorldGenSize = 6144;

            [WebSetting("Party shared kill range", "The distance you must be within to receive party shared kill xp and quest party kill objective credit.", false, "", "", "", false, "", "units", "", null, 10)]
            public int PartySharedKillRange = 100;

            [WebSetting("Game Name", "Whatever you want the game name to be - also controls the random generation seed.", false, "", "", "", false, "", "", "", null, 10)]
            public string GameName = "My Game";

            /// <summary>
            /// Has no WebSetting, unlike its neighbours, and no initializer, so it starts as
            /// GameModeSurvival; with a one-member enum, no other named value exists.
            /// </summary>
            public GameModeSetting GameMode;

            [WebSetting("Game Difficulty", "", false, "", "", "", false, "", "", "", null, 10)]
            public GameDifficultySetting GameDifficulty = GameDifficultySetting.Normal;

            [WebSetting("Zombie movement speed", "How fast zombies move during the day", false, "", "", "", false, "", "", "", null, 10)]
            public ZombiesRunSetting ZombieMove = ZombiesRunSetting.Walk;

            [WebSetting("Zombie night movement speed", "How fast zombies move during the night", false, "", "", "", false, "", "", "", null, 10)]
            public ZombiesRunSetting ZombieMoveNight = ZombiesRunSetting.Run;

            [WebSetting("Feral Zombie movement speed", "How fast feral zombies move", false, "", "", "", false, "", "", "", null, 10)]
            public ZombiesRunSetting ZombieFeralMove = ZombiesRunSetting.Sprint;

            [WebSetting("Zombie blood moon speed", "How fast zombies move during a blood moon", false, "", "", "", false, "", "", "", null, 10)]
            public ZombiesRunSetting ZombieBMMove = ZombiesRunSetting.Sprint;

            /// <summary>
            /// No initializer, so it starts as false.
            /// </summary>
            [WebSetting("Build Create", "Cheat mode on/off", false, "", "", "", false, "", "", "", null, 10)]
            public bool BuildCreate;

            /// <summary>
            /// DayNightLength is in real minutes and DayLightLength in in-game hours; with the
            /// defaults 60 and 18, the lit part is 18 of 24 hours, which is 45 real minutes per
            /// day.
            /// </summary>
            [WebSetting("Day Night Length", "real time minutes per in game day: 60 minutes", false, "", "", "", false, "", "minutes", "", null, 10)]
            public int DayNightLength = 60;

            [WebSetting("Day Light Length", "in game hours the sun shines per day: 18 hours day light per day", false, "", "", "", false, "", "in-game hours", "", null, 10)]
            public int DayLightLength = 18;

            [WebSetting("Player Killing Mode", "Can friendly players damage each other (PvP)", false, "", "", "", false, "", "", "", null, 10)]
            public PlayerKillingModeSetting PlayerKillingMode = PlayerKillingModeSetting.StrangersOnly;

            [WebSetting("Persistent Player Profiles", "If disabled a player can join with any selected profile. If true they will join with the last profile they joined with", false, "", "", "", false, "", "", "", null, 10)]
            public bool PersistentPlayerProfiles = true;

            [WebSetting("Player Safe Zone Level", "If a player is less or equal this level he will create a safe zone (no enemies) when spawned", false, "", "", "", false, "", "", "", null, 10)]
            public int PlayerSafeZoneLevel = 5;

            [WebSetting("Player Safe Zone Hours", "Hours in world time this safe zone exists", false, "", "", "", false, "", "hours", "", null, 10)]
            public int PlayerSafeZoneHours = 5;

            /// <summary>
            /// This group, from ControlPanelPort through TerminalWindowEnabled, has no attributes
            /// at all. The four port defaults in this section, 26900, 27000, 8080 and 8082, are all
            /// different.
            /// </summary>
            public int ControlPanelPort = 8080;

            public string ControlPanelPassword = "";

            public bool ControlPanelEnabled = false;

            public bool TelnetEnabled = true;

            [ProvisionSetting("RCON Port", "TCPPort", 27000)]
            [WebSetting("Telnet Port", "Port of the telnet server", false, "", "", "", false, "", "TCP", "", null, 10)]
            public int TelnetPort = 27000;

            public int TelnetFailedLoginsBlocktime = 10;

            public int TelnetFailedLoginLimit = 10;

            public bool TerminalWindowEnabled = true;

            [ProvisionSetting("Map Web Service Port", "TCPPort", 8082)]
            [WebSetting("Map Web Service Port", "Which port should be used for the map viewer service", false, "", "", "", false, "", "TCP", "", null, 10)]
            public int WebServicePort = 8082;

            /// <summary>
            /// A separate field from CustomTelnetPassword above; this one has no attributes and a
            /// non-empty placeholder default.
            /// </summary>
            public string TelnetPassword = "CHANGEME";

            public string AdminFileName = "serveradmin.xml";

            [WebSetting("Restart on failure", "Automatically restart the server if it stops unexpectedly", false, "", "", "", false, "", "", "", null, 10)]
            public bool RestartOnFailure = true;

            [WebSetting("Drop On Quit", "What players should drop when they quit the game", false, "", "", "", false, "", "", "", null, 10)]
            public DropOnQuitSetting DropOnQuit;

            [WebSetting("Drop On Death", "What players should drop when they die", false, "", "", "", false, "", "", "", null, 10)]
            public DropOnDeathSetting DropOnDeath = DropOnDeathSetting.Everything;

            /// <summary>
            /// The third WebSetting argument is true on both bedroll fields and on
            /// ServerMaxAllowedViewDistance, and false on every other WebSetting in this section.
            /// </summary>
            [WebSetting("Bedroll Deadzone Size", "Size of bedroll deadzone, no zombies will spawn inside this area.", true, "", "", "", false, "", "units", "", null, 10)]
            public int BedrollDeadZoneSize = 15;

            [WebSetting("Bedroll Expiry Time", "Number of days a bedroll stays active after owner was last online", true, "", "", "", false, "", "stays", "", null, 10)]
            public int BedrollExpiryTime = 45;

            [WebSetting("EnemySpawnMode", "Whether or not enemies can spawn", false, "", "", "", false, "", "", "", null, 10)]
            public bool EnemySpawnMode = true;

            [WebSetting("Enemy Difficulty", "0 = Normal, 1 = Feral", false, "", "", "", false, "", "", "", null, 10)]
            public EnemyDifficultySetting EnemyDifficulty;

            /// <summary>
            /// LootAbundance, the three block damage fields and XPMultiplier are whole-number
            /// percentages that all default to 100, meaning one times the base rate.
            /// </summary>
            [WebSetting("Loot Abundance", "Percentage in whole numbers", false, "", "", "", false, "", "%", "", null, 10)]
            public int LootAbundance = 100;

            [WebSetting("Loot Respawn Days", "Days in whole numbers", false, "", "", "", false, "", "days", "", null, 10)]
            public int LootRespawnDays = 30;

            /// <summary>
            /// The default of 7 is odd, as its description requires.
            /// </summary>
            [WebSetting("Land Claim Size", "Size in blocks that is protected by a keystone (Must be an odd number)", false, "", "", "", false, "", "", "", null, 10)]
            public int LandClaimSize = 7;

            [WebSetting("Land Claim Dead Zone", "Keystones must be this many blocks apart (unless you are friends with the other player)", false, "", "", "", false, "", "", "", null, 10)]
            public int LandClaimDeadZone = 30;

            [WebSetting("Land Claim Expiry Time", "The number of days a player can be offline before their claims expire and are no longer protected", false, "", "", "", false, "", "days", "", null, 10)]
            public int LandClaimExpiryTime = 3;

            [WebSetting("Land Claim Online Durability Modifier", "How much protected claim area block hardness is increased when a player is online. 0 means infinite (no damage will ever be taken)", false, "", "", "", false, "", "x", "", null, 10)]
            public int LandClaimOnlineDurabilityModifier = 4;

            [WebSetting("Land Claim Offline Durability Modifier", "How much protected claim area block hardness is increased when a player is offline. 0 means infinite (no damage will ever be taken)", false, "", "", "", false, "", "x", "", null, 10)]
            public int LandClaimOfflineDurabilityModifier = 4;

            [WebSetting("Air Drop Frequency", "How often airdrop occur in game-hours", false, "", "", "", false, "", "hours", "", null, 10)]
            public int AirDropFrequency = 72;

            [WebSetting("Air Drop Marker", "Sets if a marker is added to map/compass for air drops.", false, "", "", "", false, "", "", "", null, 10)]
            public bool AirDropMarker = false;

            [WebSetting("Max Spawned Zombies", "Making this number too large (more than about 80) may cause servers to run at poor framerates which will effect lag and play quality for clients.", false, "", "", "", false, "", "zombies", "", null, 10)]
            public int MaxSpawnedZombies = 60;

            [WebSetting("Max Spawned Animals", "If your server has a large number of players you can increase this limit to add more wildlife", false, "", "", "", false, "", "animals", "", null, 10)]
            public int MaxSpawnedAnimals = 50;

            /// <summary>
            /// With this default of 0 and BloodMoonFrequency's default of 7, the descriptions put a
            /// blood moon on every 7th day with no random deviation.
            /// </summary>
            [WebSetting("Blood Moon Range", "How many days can the actual blood moon day randomly deviate from the above setting. Setting this to 0 makes blood moons happen exactly each Nth day as specified by the Blood Moon Frequency", false, "", "", "", false, "", "days", "", null, 10)]
            public int BloodMoonRange = 0;

            /// <summary>
            /// Both slot counts default to 0; the slot permission defaults differ, 0 for admin
            /// slots and 100 for reserved slots.
            /// </summary>
            [WebSetting("Server Admin Slots", "", false, "", "", "", false, "", "slots", "", null, 10)]
            public int ServerAdminSlots = 0;

            [WebSetting("Server Admin Slots Permission", "", false, "", "", "", false, "", "", "", null, 10)]
            public int ServerAdminSlotsPermission = 0;

            [WebSetting("Server Reserved Slots", "", false, "", "", "", false, "", "slots", "", null, 10)]
            public int ServerReservedSlots = 0;

            /// <summary>
            /// The default of 12 sits at the top of the 6 to 12 range given in its description.
            /// </summary>
            [WebSetting("Maxmimum allowed view distance", "Max viewdistance a client may request (6 - 12). High impact on memory usage and performance.", true, "", "", "", false, "", "sectors", "", null, 10)]
            public int ServerMaxAllowedViewDistance = 12;

            [WebSetting("Blood Moon Frequency", "What frequency (in days) should a blood moon take place", false, "", "", "", false, "", "days", "", null, 10)]
            public int BloodMoonFrequency = 7;

            /// <summary>
            /// Kept as a signed int so that -1, the value its description gives for never showing
            /// the warning, can be stored.
            /// </summary>
            [WebSetting("Blood Moon Warning", "The Hour number that the red day number begins on a blood moon day. Setting this to -1 makes the red never show", false, "", "", "", false, "", "", "", null, 10)]
            public int BloodMoonWarning = 8;

            [WebSetting("Blood Moon Enemy Count", "", false, "", "", "", false, "", "enemies", "", null, 10)]
            public int BloodMoonEnemyCount = 8;

            [WebSetting("Land Claim Count", "Maximum allowed land claims per player", false, "", "", "", false, "", "claims", "", null, 10)]
            public int LandClaimCount = 1;

            /// <summary>
            /// Defaults to Linear, value 0 in LandDecay.
            /// </summary>
            [WebSetting("Land Claim Decay Mode", "Controls how offline players land claims decay.", false, "", "", "", false, "", "", "", null, 10)]
            public LandDecay LandClaimDecayMode = LandDecay.Linear;

            [WebSetting("Block Damage by Players", "How much damage players to blocks as a percentage", false, "", "", "", false, "", "%", "", null, 10)]
            public int BlockDamagePlayer = 100;

            [WebSetting("Block Damage by AIs", "How much damage AIs to blocks as a percentage", false, "", "", "", false, "", "%", "", null, 10)]
            public int BlockDamageAI = 100;

            [WebSetting("Blood Moon Block Damage by AIs", "How much damage AIs to blocks as a percentage during blood moons", false, "", "", "", false, "", "%", "", null, 10)]
            public int BlockDamageAIBM = 100;

            [WebSetting("XP Multiplier", "XP gain multiplier as a percentage", false, "", "", "", false, "", "%", "", null, 10)]
            public int XPMultiplier = 100;

            [WebSetting("Anticheat Enabled", "Enables/Disables EasyAntiCheat", false, "", "", "", false, "", "", "", null, 10)]
            public bool EACEnabled = true;

            [WebSetting("Server Reserved Slots Permission", "", false, "", "", "", false, "", "", "", null, 10)]
            public int ServerReservedSlotsPermission = 100;

            [WebSetting("Server Server Confirmation Text", "", false, "Textarea", "", "", false, "", "", "", null, 10)]
            public string ServerLoginConfirmationText = "Powered by AMP";

            public string SaveGameFolder = "./saves";

            /// <summary>
            /// The default of 512 KiB/s is 512 × 1024 = 524,288 bytes per second.
            /// </summary>
            [WebSetting("Max World Transfer Speed (KiB/s)", "Maximum (!) speed in kiB/s the world is transferred at to a client on first connect if it does not have the world yet. Maximum is about 1300 kiB/s, even if you set a higher value.", false, "", "", "", false, "", "KiB/sec", "", null, 10)]
            public int ServerMaxWorldTransferSpeedKiBs = 512;

            [WebSetting("Disabled Network Protocols", "Which networking protocols should be disabled. Dedicated servers without a NAT should disable SteamNetworking", false, "", "", "", false, "", "", "", null, 10)]
            public string ServerDisabledNetworkProtocols = "";

            /// <summary>
            /// The enable flag defaults to false, while the other three DynamicMesh fields start at
            /// true, 3 and 3.
            /// </summary>
            [WebSetting("Enable Dynamic Imposters", "Dynamic Imposters increases the range at which changes (bases, POIs, etc) are visible from.", false, "", "", "", false, "", "", "", null, 10)]
            public bool DynamicMeshEnabled = false;

            [WebSetting("Claimed Land Only", "Only use Dynamic Imposters in player Land Claimed areas", false, "", "", "", false, "", "", "", null, 10)]
            public bool DynamicMeshLandClaimOnly = true;

            [WebSetting("Land Claim Chunk Radius", "Dynamic Mesh Land Claim Base chunk radius size", false, "", "", "", false, "", "chunks", "", null, 10)]
            public int DynamicMeshLandClaimBuffer = 3;

            [WebSetting("Concurrently processed imposters", "How many items can be processed concurrently, higher values use more RAM", false, "", "", "", false, "", "imposters", "", null, 10)]
            public int DynamicMeshMaxItemCache = 3;

            [WebSetting("Zombie Feral Sense", "When zombies have Feral Sense enabled.", false, "", "", "", false, "", "", "", null, 10)]
            public ZombieFeralSenseSetting ZombieFeralSense = ZombieFeralSenseSetting.Off;

            /// <summary>
            /// Defaults to NorthAmericaEast, value 0.
            /// </summary>
            [WebSetting("Server Region", "Where in the world the server is located", false, "", "", "", false, "", "", "", null, 10)]
            public ServerRegion Region = ServerRegion.NorthAmericaEast;

            [WebSetting("Twitch Server Permission", "Required permission level to use twitch integration on the server", false, "", "", "", false, "", "", "", null, 10)]
            public int TwitchServerPermission = 90;

            [WebSetting("Twitch Blood Moon Allowed", "If the server allows twitch actions during a blood moon. This could cause server lag with extra zombies being spawned during blood moon.", false, "", "", "", false, "", "", "", null, 10)]
            public bool TwitchBloodMoonAllowed = true;

            /// <summary>
            /// A free-form string defaulting to "English"; unlike Region, it is not tied to an enum
            /// or a selection source.
            /// </summary>
            [WebSetting("Server Language", "The primary spoken language of the server, should be the English name of the language,  e.g. not 'Deutsch' but 'German'. This is a filter name only and DOES NOT SET the language for players.", false, "", "", "", false, "", "", "", null, 10)]
            public string Language = "English";
        }

        /// <summary>
        /// Both sections are created inline, so neither is null on a newly constructed
        /// SevenDaysConfig.
        /// </summary>
        public UpdatesConfig Updates = new UpdatesConfig();
        public ServerConfig Server = new ServerConfig();
    }
}
