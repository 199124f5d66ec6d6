/*
 * Holds the settings for a Source dedicated server module as two nested section stores, server
 * setup and SourceTV, which are reached through the SRCDS and SourceTV fields. Each setting is a
 * field with attributes that give its label, help text and, where needed, a command-line token
 * such as "+map" or "-port". GetServerList and GetMapList fill the selection lists for the server
 * type and map settings. Both receive the config instance as an untyped context and read Module
 * from it, so Module must be set before either runs. GetMapList uses GetMapName to turn map file
 * names into bare map names.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using steamcmdplugin;
using System.ComponentModel;

namespace srcdsModule
{
    public class SRCDSConfig : SettingStore
    {
        /// <summary>
        /// Set from outside and read by GetMapList and GetServerList to reach the steamcmd data and
        /// the current app; if it is null, both methods throw.
        /// </summary>
        public ModuleMain Module { get; set; }

        [SettingsGroupName("Server Setup:dns")]
        [Description("Server Settings")]
        public class SRCDSSettings : SettingSectionStore
        {
            /// <summary>
            /// Unlike most settings, this one and the auth key have an empty token argument, so
            /// neither carries a startup token of its own.
            /// </summary>
            [WebSetting("Workshop Collection ID", "ID of the collection to use.", false, "", "", "", false, "", "", "", null, 10)]
            public string workshop_collection;

            [WebSetting("Auth Key", "Authentication key for use with Steam Workshop. [Click Here](https://steamcommunity.com/dev/apikey) to obtain a key.", false, "", "Password", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string workshop_auth_key;

            /// <summary>
            /// Paired with ServerPortBinding through RelatedSetting; the port field points back
            /// here the same way.
            /// </summary>
            [ProvisionSetting("IP Binding", "IPAddress", null, "Game Address", "steam://connect/{0}")]
            [WebSetting("Server IP Address", "Which IP address the SRCDS server should listen on.", false, "", "IPAddress", "", false, "", "", "", null, 10)]
            [RelatedSetting("ServerPortBinding")]
            [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource", false, false)]
            public string ServerIPBinding;

            [ProvisionSetting("Tick Rate", null, 0, null, null)]
            [WebSetting("Tick Rate", "How many ticks-per-second the server should run at. A value of '0' leaves it at the server default", false, "", "", "", false, "", "ticks/second", "", null, 10)]
            public int TickRate = 0; // 0 = LEAVE AT DEFAULT; ANY OTHER ARE VALID SETTINGS AS PARAMETERS

            /// <summary>
            /// Has no WebSetting attribute; GetMapList combines it with the steamcmd app ID to find
            /// the installed game files.
            /// </summary>
            public string SteamCMDPath = "./srcds/";
            public string ExecPath = ".";

            /// <summary>
            /// Choices come from GetMapList, and the inline action refreshes that list through the
            /// setting path "srcdsModule.SRCDSSettings.Map".
            /// </summary>
            [WebSetting("Map name", "The map you want to start", false, "+map", "Combo", "", false, "", "", "", null, 10)]
            [StringSelectionSource(typeof(SRCDSConfig), "GetMapList", false, false)]
            [InlineAction("Core", "RefreshSettingValueList", "Update Maplist", "srcdsModule.SRCDSSettings.Map", false)]
            public string Map = "";

            [ProvisionSetting("Maximum Players", null, 8, null, null)]
            [WebSetting("Max players", "How many people do you want to allow on the server?", false, "+maxplayers", "", "", false, "", "players", "", null, 10)]
            public int Players = 8;

            [WebSetting("Server Name", "The name of the server as it appears in the server list", false, "+hostname", "", "", false, "", "", "", null, 10)]
            public String ServerName = "Source Dedicated Server - Powered by AMP";

            [WebSetting("Server Password", "Password that clients must supply to join the server (blank for no password)", false, "+sv_password", "", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string ServerPassword = "";

            [WebSetting("FastDL URL", "URL for a FastDL location where clients can download mods/maps/other data when connecting to the server.", false, "+sv_downloadurl", "", "", false, "https://example.org/myserverdata/", "", "", null, 10)]
            public string FastDLURL = "";

            [WebSetting("Custom Options", "Additional startup options to be passed to the server.", false, "", "", "", false, "", "", "", null, 10)]
            public Dictionary<string, string> CustomOpts = new Dictionary<string, string>(); // CUSTOM OPTIONS - KEY = PARAMETER; VALUE = VALUE

            /// <summary>
            /// Choices come from GetServerList; the field default and the ProvisionSetting default
            /// are the same string.
            /// </summary>
            [WebSetting("Server type", "The type of game you want to start", false, "", "", "", false, "", "", "", null, 10)]
            [StringSelectionSource(typeof(SRCDSConfig), "GetServerList", false, false)]
            [InlineAction("Core", "UpdateApplication", "Download / Update", "", false)]
            [ProvisionSetting("Game Name", "SteamSRCDSGame", "Team Fortress 2 Dedicated Server", null, null)]
            public string ServerType = "Team Fortress 2 Dedicated Server";

            [WebSetting("Valve Anti Cheat (VAC)", "Protects the server against cheaters.", false, "", "", "", false, "", "", "", null, 10)]
            public bool VAC = true;

            [WebSetting("Game Server Account Token (GSLT)", "Required for some games to be connected to via the internet. [Click Here](https://steamcommunity.com/dev/managegameservers) to obtain a token.", false, "", "Password", "", false, "", "", "", null, 10)]
            [StoreEncrypted(false)]
            public string GSLT = "";

            [WebSetting("Garrys Mod Game Mode", "Which game mode the game should start up with", false, "", "", "", false, "", "", "", null, 10)]
            public string gmod_gamemode = "sandbox";

            /// <summary>
            /// Its default of 27015 matches the ProvisionSetting default.
            /// </summary>
            [ProvisionSetting("Server Port", "UDPPort", 27015, null, null)]
            [WebSetting("Server Port", "Which port the SRCDS server should listen on.", false, "-port", "UDPPort", "", false, "", "UDP", "", null, 10)]
            [RelatedSetting("ServerIPBinding")]
            public int ServerPortBinding = 27015;

            [WebSetting("Server Purity", "How the server should verify the content of clients (sv_pure setting)", false, "+sv_pure", "", "", false, "", "", "", null, 10)]
            public Purity ServerPurity = Purity.WhiteListed_Content;

            [Insecure]
            [WebSetting("Custom RCON Password", "If you need a known, static RCON password.", false, "", "UserPassword", "", false, "", "", "", null, 10)]
            public string CustomRCONPassword = "";

            [WebSetting("Beta Version", "Which beta version should be downloaded (blank for none)", false, "", "", "", false, "", "", "", null, 10)]
            public string BetaVersion = "";

            [WebSetting("CS:GO Gamemode Presets", "What gamemode do you want to run?.", false, "", "", "", false, "", "", "", null, 10)]
            public CSGOGamemodes CSGOGamemode = CSGOGamemodes.Deathmatch;

            /// <summary>
            /// The help text for game_type, game_mode and mapgroup says they apply only when
            /// CSGOGamemode is Custom.
            /// </summary>
            [WebSetting("CS:GO Custom Game Type", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "", null, 10)]
            public int game_type = 1;

            [WebSetting("CS:GO Custom Game Mode", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "", null, 10)]
            public int game_mode = 2;

            [WebSetting("CS:GO Custom Map Group", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "", null, 10)]
            public string mapgroup = "mg_allclassic";
        }

        /// <summary>
        /// No explicit values are given, so the members number from 0 (ClassicCompetitive) to 9
        /// (Custom) in the order listed.
        /// </summary>
        public enum CSGOGamemodes
        {
            ClassicCompetitive,
            ClassicCasual,
            ArmsRace,
            DangerZone,
            Demolition,
            Deathmatch,
            Wingman,
            Guardian,
            CoopStrike,
            Custom
        }

        /// <summary>
        /// The explicit values run from -1 to 2 in the order of the display names, and ServerPurity
        /// is tied to the "+sv_pure" token.
        /// </summary>
        public enum Purity
        {
            [EnumDisplayName("Allow any content", "", "")]
            AllowAll = -1,
            [EnumDisplayName("Don't verify content", "", "")]
            NoVerify = 0,
            [EnumDisplayName("Default and whitelisted content", "", "")]
            WhiteListed_Content = 1, // DEFAULT VALUE
            [EnumDisplayName("Default content only", "", "")]
            Force_Default = 2
        }

        [SettingsGroupName("SourceTV:tv")]
        [Description("Server Settings")]
        public class SourceTVSettings : SettingSectionStore
        {
            [WebSetting("Enable SourceTV", "Required to record replays", false, "+tv_enable", "", "", false, "", "", "", null, 10)]
            public bool EnableSourceTV = false;

            [WebSetting("Auto-record Demos", "Files are given automatic timestamped names", false, "+tv_autorecord", "", "", false, "", "", "", null, 10)]
            public bool AutoRecord = false;

            [WebSetting("Maximum SourceTV Spectators", "Set to 0 to not allow remote SourceTV viewers and to only record locally", false, "+tv_maxclients", "", "", false, "", "spectators", "", null, 10)]
            public int MaxTVClients = 0;

            /// <summary>
            /// Its default of 27020 keeps it apart from the default server port of 27015.
            /// </summary>
            [ProvisionSetting("SourceTV Port", "UDPPort", 27020, null, null)]
            [WebSetting("SourceTV Port", "Which port SourceTV should listen on", false, "+tv_port", "UDPPort", "", false, "", "UDP", "", null, 10)]
            public int SourceTVPort = 27020;

            [WebSetting("Copy demos automatically", "When enabled, any recorded demos will be automatically copied to another location", false, "", "", "", false, "", "", "", null, 10)]
            public bool AutoCopyDemos = false;

            [WebSetting("Demo copy location", "Where copied demos should be stored when Copy Demos Automatically is enabled", false, "", "", "", false, "", "", "", null, 10)]
            public string DemoCopyLocation = "";

            /// <summary>
            /// Tournament mode and its output directory have empty token arguments, as does demo
            /// copying.
            /// </summary>
            [WebSetting("Tournament Mode", "Generates a random server password each start, and logs a connect command in CSV format to a file.", false, "", "", "", false, "", "", "", null, 10)]
            public bool TournamentMode = false;

            [WebSetting("Tournament Output Directory", "Directory to store tournament mode data in", false, "", "", "", false, "", "", "", null, 10)]
            public string TournamentModeOutput = "";
        }

        // METHODS BELOW
        private static string GetMapName(string input)
        {
            // Strips one extension, and a second one for compressed maps. For example,
            // "ctf_2fort.bsp" gives "ctf_2fort", and "ctf_2fort.bsp.bz2" first gives
            // "ctf_2fort.bsp" and then "ctf_2fort".
            string returnstr = Path.GetFileNameWithoutExtension(input);

            // The check is case-insensitive, so ".BZ2" is also stripped twice.
            if (input.ToLower().EndsWith(".bz2"))
                returnstr = Path.GetFileNameWithoutExtension(returnstr); // BZ2 HAS TO BE STRIPPED TWICE, AS THE EXTENSION IS .bsp.bz2, NOT .bz2 ALONE

            return returnstr;
        }

        public static List<string> GetMapList(object context, IApplicationWrapper app)
        {
            // A direct cast, so a context of any other type throws InvalidCastException.
            var Context = (SRCDSConfig)context;
            // Built from the steamcmd current app ID, not the module's CurrentApp checked below.
            // For example, an ID of 123 gives "./srcds/123".
            string steamBase = Path.Combine(Context.SRCDS.SteamCMDPath, Context.Module.steamcmd.CurrentApp.ID.ToString());
            List<string> returnlist = new List<string>();

            // GET CURRENT APP
            var Definition = Context.Module.CurrentApp;
            // Returns an empty list when there is no current app or its game name is empty.
            if (string.IsNullOrEmpty(Definition?.GameName))
                return returnlist;

            // NOW CHECK THAT PATH
            string appDef = (Definition.ID == 90) ? Definition.ModName : Definition.GameName;
            // The maps folder sits under ModName when the definition ID is 90 and under GameName
            // otherwise.
            string appFolder = Path.Combine(steamBase, appDef, "maps");

            // Matches ".bsp" and ".bz2" extensions in any case. If the folder is missing, the list
            // stays empty and the scan goes on.
            if (Directory.Exists(appFolder))
                returnlist = new DirectoryInfo(appFolder).GetFiles()
                    .Where(f => f.Extension.ToLower() == ".bsp" || f.Extension.ToLower() == ".bz2")
                    .Select(f => GetMapName(f.FullName)).ToList();

            // The graphs folder sits inside the maps folder, so it is only found under the same
            // app folder.
            appFolder = Path.Combine(appFolder, "graphs");
            if (Directory.Exists(appFolder))
            {
                // Names already taken from the maps folder are skipped, so a graph adds only maps
                // with no listed map file. Names are checked against the list as it stood before
                // this step.
                var graphs = new DirectoryInfo(appFolder).GetFiles()
                    .Where(f => f.Extension.ToLower() == ".ain" || f.Extension.ToLower() == ".bz2")
                    .Select(f => GetMapName(f.FullName))
                    .Where(r => !returnlist.Contains(r)).ToList();

                returnlist.AddRange(graphs);
            }

            // GET WORKSHOP CONTENT
            appFolder = Path.Combine(steamBase, "steamapps", "workshop", "content", Definition.ClientAppID.ToString());
            // Workshop files are searched one level deep: the direct files of each subfolder of
            // the client app's content folder. The results are added without checking for names
            // already listed.
            if (Directory.Exists(appFolder))
            {
                var maps = new DirectoryInfo(appFolder).GetDirectories()
                    .SelectMany(d => d.GetFiles())
                    .Where(f => f.Extension.ToLower() == ".bsp" || f.Extension.ToLower() == ".bz2")
                    .Select(f => GetMapName(f.FullName)).ToList();

                returnlist.AddRange(maps);
            }

            return returnlist;
        }

        public static List<string> GetServerList(object context, IApplicationWrapper app)
        {
            // Keeps the AppData entries flagged Srcds and returns their Server names in sorted
            // order. Because of the "as" cast, a context of the wrong type throws
            // NullReferenceException instead of a cast error.
            return (context as SRCDSConfig).Module.steamcmd.AppData.Where(ad => ad.Srcds).Select(ad => ad.Server).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// GetMapList reads SteamCMDPath from this instance.
        /// </summary>
        public SRCDSSettings SRCDS = new SRCDSSettings();
        public SourceTVSettings SourceTV = new SourceTVSettings();
    }
}
