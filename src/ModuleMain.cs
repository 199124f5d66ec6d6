using ModuleShared;
using RCONPlugin;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace srcdsModule
{
    [AMPDependencyAttribute("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule
    {
        /// <summary>
        /// The instance of the logger that is used for this module.
        /// </summary>
        public ILogger log;
        
        /// <summary>
        /// The instance of the running task manager used in the webmethods.
        /// </summary>
        public IRunningTasksManager taskmgr;
        
        /// <summary>
        /// The settings of the SRCDS server.
        /// </summary>
        public SRCDSConfig settings;
        
        /// <summary>
        /// Instance of an object that is used for serializing and deserializing configuration files.
        /// </summary>
        public IConfigSerializer config;
        
        /// <summary>
        /// The operating system we are currently running on.
        /// </summary>
        public SupportedOS os;

        /// <summary>
        /// The instance of the SteamCMD Helper instance that was provided via a plugin
        /// </summary>
        public Steamcmdhelper steamcmd;

        /// <summary>
        /// The feature manager used to resolve plugin features.
        /// </summary>
        private readonly IFeatureManager features;

        /// <summary>
        /// The running instance of the app.
        /// </summary>
        private SRCDSApp app;

        /// <summary>
        /// Pushes messages to other plugins.
        /// </summary>
        public IPluginMessagePusher messages;

        /// <summary>
        /// Gets an object containing information about the app that was last installed.
        /// </summary>
        public Steamcmdhelper.AppInfo CurrentApp { get => app.currentApp; }

        /// <summary>
        /// Construct and inject dependent objects.
        /// </summary>
        /// <param name="log">The instance of the logger that is used for this module.</param>
        /// <param name="config">Instance of an object that is used for serializing and deserializing configuration files.</param>
        /// <param name="currentPlatform">The operating system we are currently running on.</param>
        /// <param name="taskManager">The instance of the running task manager used in the webmethods.</param>
        /// <param name="features">The feature manager</param>
        public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform, IRunningTasksManager taskManager, IFeatureManager features, IPluginMessagePusher messages) : base()
        {
            this.log = log;
            this.config = config;
            this.features = features;
            this.messages = messages;
            this.taskmgr = taskManager;
            this.os = currentPlatform;
        }
        
        /// <summary>
        /// Initializes the module. Should be called only once at the beginning of the program.
        /// </summary>
        /// <param name="Application">The object that will contain the running application.</param>
        /// <param name="APIMethods">The web methods object that contains all the web methods of the module.</param>
        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            //Loads settings
            this.settings = config.Load<SRCDSConfig>("", true);
            // This gives the settings a reference back to this module before the change handler is
            // attached.
            this.settings.Module = this;
            this.settings.SettingModified += Settings_SettingModified;

            //Select an IP address if user has not configured one yet.
            if (string.IsNullOrWhiteSpace(this.settings.SRCDS.ServerIPBinding))
            {
                this.settings.SRCDS.ServerIPBinding = SelectionSources.SpecificIPSelectionSource().Keys.FirstOrDefault(ip => ip!="127.0.0.1");
                this.config.Save(this.settings);
            }

            //Creates app object
            this.app = new SRCDSApp(this);

            //Sets output variables
            Application = this.app;
            // The web methods act on the same app instance that is handed back as Application.
            APIMethods = new WebMethods(this.taskmgr, this.log, this.app);
        }

        private void Settings_SettingModified(object sender, SettingModifiedEventArgs e)
        {
            // Only a change to CSGOGamemode rewrites the derived values. The cast assumes NewValue
            // is a boxed CSGOGamemodes. Every other setting change goes straight to the save
            // below.
            if (e.SettingName != null && e.SettingName == nameof(this.settings.SRCDS.CSGOGamemode) && e.NewValue != null)
            {
                SRCDSConfig.CSGOGamemodes newGamemode = (SRCDSConfig.CSGOGamemodes)e.NewValue;

                // Each gamemode maps to a fixed game_mode, game_type and mapgroup triple. For
                // example, Deathmatch gives mode 2, type 1 and "mg_allclassic". An unlisted
                // gamemode leaves the previous three values as they were.
                switch (newGamemode)
                {
                    case SRCDSConfig.CSGOGamemodes.ArmsRace:
                        this.settings.SRCDS.game_mode = 0;
                        this.settings.SRCDS.game_type = 1;
                        this.settings.SRCDS.mapgroup = "mg_armsrace";
                        break;
                    case SRCDSConfig.CSGOGamemodes.ClassicCasual:
                        this.settings.SRCDS.game_mode = 0;
                        this.settings.SRCDS.game_type = 0;
                        this.settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.ClassicCompetitive:
                        this.settings.SRCDS.game_mode = 1;
                        this.settings.SRCDS.game_type = 0;
                        this.settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.Deathmatch:
                        this.settings.SRCDS.game_mode = 2;
                        this.settings.SRCDS.game_type = 1;
                        this.settings.SRCDS.mapgroup = "mg_allclassic";
                        break;
                    case SRCDSConfig.CSGOGamemodes.Demolition:
                        this.settings.SRCDS.game_mode = 1;
                        this.settings.SRCDS.game_type = 1;
                        this.settings.SRCDS.mapgroup = "mg_demolition";
                        break;
                    case SRCDSConfig.CSGOGamemodes.Wingman:
                        this.settings.SRCDS.game_mode = 2;
                        this.settings.SRCDS.game_type = 0;
                        this.settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.Guardian:
                        this.settings.SRCDS.game_mode = 0;
                        this.settings.SRCDS.game_type = 4;
                        this.settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.DangerZone:
                        this.settings.SRCDS.game_mode = 0;
                        this.settings.SRCDS.game_type = 6;
                        this.settings.SRCDS.mapgroup = "mg_active";
                        break;
                    case SRCDSConfig.CSGOGamemodes.CoopStrike:
                        this.settings.SRCDS.game_mode = 1;
                        this.settings.SRCDS.game_type = 4;
                        this.settings.SRCDS.mapgroup = "mg_active";
                        break;
                    default:
                        break;
                }
            }

            // This runs for every modified setting, so the gamemode and its derived values are
            // saved together in one write.
            this.config.Save(this.settings);
        }

        public override bool HasFrontendContent { get => true; }

        public override void PostInit()
        {
            // A null result or an object of another type both end here. The local steamcmd shadows
            // the field until it is assigned below.
            if (!(this.features.RequestFeature<Steamcmdhelper>() is Steamcmdhelper steamcmd))
            {
                throw new NullReferenceException("SteamCMD Helper Plugin couldn't be loaded (Feature manager did not resolve a Steamcmdhelper). Please check your AMP logs.");
            }
            // The working directory is set and the field is assigned before app.PostInit, so both
            // are in place when the app finishes starting.
            steamcmd.WorkingDirectory = this.settings.SRCDS.SteamCMDPath;
            this.steamcmd = steamcmd;

            this.steamcmd.SteamCMDConsoleOutput += (object s, EventArgs<string> e) =>
            {
                // SteamCMD output goes into the app's console stream, tagged with the source
                // "SteamCMD".
                app.InjectOuput("SteamCMD", e.Data);
            };

            app.PostInit();
        }

        public override IEnumerable<SettingStore> SettingStores
        {
            // Each read builds a new list that holds only this module's settings.
            get => new List<SettingStore>() { this.settings };
        }
    }
}
