using ModuleShared;
using RCONPlugin;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace srcdsModule
{
    /// <summary>
    /// A player on the running server.
    /// </summary>
    public class User
    {
        /// <summary>
        /// The player's Steam ID.
        /// </summary>
        public string Id;

        /// <summary>
        /// The player's userid on the server, as kickid and banid take it.
        /// </summary>
        public string SessionID;

        public string Name;
    }

    public class SRCDSApp : IApplicationWrapper
    {
        /// <summary>
        /// A log line of the server that tells a player connected or disconnected: "Name<userid><steamid><team>" connected.
        /// </summary>
        private static readonly Regex PlayerLine = new Regex("\"(.*)<(\\d+)><([^>]*)><[^>]*>\" (connected|disconnected)");

        private readonly ModuleMain module;

        /// <summary>
        /// The running server, or null when it is stopped.
        /// </summary>
        private Process process;

        /// <summary>
        /// The RCON password of this start.
        /// </summary>
        private string rconPassword;

        /// <summary>
        /// The app that was last installed.
        /// </summary>
        public Steamcmdhelper.AppInfo currentApp;

        /// <summary>
        /// The players on the running server.
        /// </summary>
        public List<User> Users = new List<User>();

        public event EventHandler<EventArgs<string>> ConsoleOutput;

        public SRCDSApp(ModuleMain module)
        {
            this.module = module;
        }

        /// <summary>
        /// This is SteamCMDPath/&lt;app ID&gt;, such as .../232250, and it needs currentApp to be
        /// set.
        /// </summary>
        private string InstallFolder { get => Path.Combine(this.module.settings.SRCDS.SteamCMDPath, this.currentApp.ID.ToString()); }

        private string GameFolder { get => Path.Combine(this.InstallFolder, this.currentApp.GameName); }

        private string MapCycleFile { get => Path.Combine(this.GameFolder, "cfg", "mapcycle.txt"); }

        public void PostInit()
        {
            this.SelectApp();
        }

        /// <summary>
        /// Makes the app of the ServerType setting the current one, here and in the SteamCMD helper.
        /// </summary>
        private void SelectApp()
        {
            // Both take the same app, so UpdateApp installs into the folder that InstallFolder
            // names. This is null when no app's Server equals ServerType.
            this.currentApp = this.module.steamcmd.CurrentApp = this.module.steamcmd.AppData.FirstOrDefault(a => a.Server == this.module.settings.SRCDS.ServerType);
        }

        /// <summary>
        /// Downloads or updates the server of the ServerType setting with SteamCMD.
        /// </summary>
        public ActionResult Update()
        {
            // It is selected again on each update, so a changed ServerType takes effect without a
            // restart.
            this.SelectApp();
            if (this.currentApp == null)
            {
                return ActionResult.FailureReason("Unknown server type: " + this.module.settings.SRCDS.ServerType);
            }
            return this.module.steamcmd.UpdateApp(this.module.settings.SRCDS.BetaVersion) ? ActionResult.Success : ActionResult.FailureReason("SteamCMD failed to install " + this.currentApp.Server);
        }

        /// <summary>
        /// Starts the installed server with the command line of the settings.
        /// </summary>
        public ActionResult Start()
        {
            // The process field stays set after the server exits by itself, so an exited process
            // may be started again.
            if (this.process != null && !this.process.HasExited)
            {
                return ActionResult.FailureReason("The server is already running.");
            }
            var srcds = this.module.settings.SRCDS;
            var tv = this.module.settings.SourceTV;
            // With no app the path is "", which File.Exists reports as false, so "no app" and "no
            // executable" give the same failure.
            string exe = this.currentApp == null ? "" : Path.GetFullPath(Path.Combine(this.InstallFolder, srcds.ExecPath, this.module.os == SupportedOS.Windows ? "srcds.exe" : "srcds_run"));
            if (!File.Exists(exe))
            {
                return ActionResult.FailureReason("No server is installed: choose a server type and download it first.");
            }

            // There is a new password on each start unless a custom one is set. NewPassword gives
            // 8 random bytes as 16 hex characters.
            this.rconPassword = string.IsNullOrEmpty(srcds.CustomRCONPassword) ? NewPassword() : srcds.CustomRCONPassword;
            string password = srcds.ServerPassword;
            // In tournament mode a fresh password replaces ServerPassword for this start only, and
            // the setting itself is left as it was. The matching connect command is appended to
            // tournament.csv after a sortable local timestamp.
            if (tv.TournamentMode)
            {
                password = NewPassword();
                File.AppendAllText(Path.Combine(tv.TournamentModeOutput, "tournament.csv"), $"{DateTime.Now:s},connect {srcds.ServerIPBinding}:{srcds.ServerPortBinding}; password {password}{Environment.NewLine}");
            }

            // The handler is attached before BeginOutputReadLine so no line is missed. The
            // redirected output must be read as it comes.
            this.process = Process.Start(new ProcessStartInfo(exe, this.Arguments(password)) { WorkingDirectory = Path.GetDirectoryName(exe), RedirectStandardOutput = true });
            this.process.OutputDataReceived += (s, e) =>
            {
                // Data is null once the output stream ends.
                if (e.Data != null)
                {
                    this.ServerOutput(e.Data);
                }
            };
            this.process.BeginOutputReadLine();
            return ActionResult.Success;
        }

        /// <summary>
        /// The server's command line: the game, the settings whose WebSetting names a parameter, then the others.
        /// </summary>
        /// <param name="serverPassword">The password that clients must supply to join.</param>
        private List<string> Arguments(string serverPassword)
        {
            var srcds = this.module.settings.SRCDS;
            var args = new List<string>();
            void Add(string param, object value)
            {
                // Bools become "1" or "0" and enums their number, so an enum of value 2 gives "2".
                // A null or blank value drops the parameter as well, so no bare flag is left.
                string text = value is bool on ? (on ? "1" : "0") : value is Enum ? Convert.ToInt32(value).ToString() : value?.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    args.AddRange(new[] { param, text });
                }
            }

            Add("-game", this.currentApp.GameName);
            foreach (object section in new object[] { srcds, this.module.settings.SourceTV })
            {
                foreach (var field in section.GetType().GetFields())
                {
                    string param = field.GetCustomAttribute<WebSettingAttribute>()?.ParamFieldName;
                    if (!string.IsNullOrEmpty(param))
                    {
                        // The command line takes this start's password, which may be the
                        // tournament one, instead of the stored setting.
                        Add(param, field.Name == nameof(srcds.ServerPassword) ? serverPassword : field.GetValue(section));
                    }
                }
            }

            Add("+ip", srcds.ServerIPBinding);
            // A TickRate of 0 means the -tickrate parameter is left out.
            Add("-tickrate", srcds.TickRate == 0 ? null : srcds.TickRate);
            if (!srcds.VAC)
            {
                // This is a bare flag with no value, so it bypasses Add.
                args.Add("-insecure");
            }
            Add("+sv_setsteamaccount", srcds.GSLT);
            // App IDs 4020 and 740 are entries of the SteamCMD helper's AppData.
            Add("+gamemode", this.currentApp.ID == 4020 ? srcds.gmod_gamemode : null);
            Add("+host_workshop_collection", srcds.workshop_collection);
            Add("-authkey", srcds.workshop_auth_key);
            if (this.currentApp.ID == 740)
            {
                Add("+game_type", srcds.game_type);
                Add("+game_mode", srcds.game_mode);
                Add("+mapgroup", srcds.mapgroup);
            }
            // Custom options come after the built-in ones, and each key is used as the parameter
            // name.
            foreach (var opt in srcds.CustomOpts)
            {
                Add(opt.Key, opt.Value);
            }
            // RCON needs this password, and WriteLine sends the one kept in rconPassword. "+log
            // on" lets the connect lines that ServerOutput matches be printed.
            Add("+rcon_password", this.rconPassword);
            Add("+log", "on");
            return args;
        }

        private static string NewPassword()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        }

        /// <summary>
        /// Keeps the players from a line that the server printed, and passes the line to the console.
        /// </summary>
        private void ServerOutput(string line)
        {
            var match = PlayerLine.Match(line);
            if (match.Success)
            {
                // Any entry with the same userid is removed first, so a repeated connect does not
                // add a duplicate and a disconnect drops the player.
                this.Users.RemoveAll(u => u.SessionID == match.Groups[2].Value);
                if (match.Groups[4].Value == "connected")
                {
                    this.Users.Add(new User { Name = match.Groups[1].Value, SessionID = match.Groups[2].Value, Id = match.Groups[3].Value });
                }
            }
            // Every line goes on to the console, player lines included.
            this.ConsoleOutput?.Invoke(this, new EventArgs<string>(line));
        }

        /// <summary>
        /// Adds a line from another source, such as SteamCMD, to the console.
        /// </summary>
        public void InjectOuput(string source, string line)
        {
            this.ConsoleOutput?.Invoke(this, new EventArgs<string>($"[{source}] {line}"));
        }

        /// <summary>
        /// Sends a console command to the running server over RCON; its reply goes to the console.
        /// </summary>
        public void WriteLine(string command)
        {
            // Failures, such as no server listening or a wrong password, are logged as a warning
            // and not thrown.
            try
            {
                this.InjectOuput("RCON", RCONClient.SendCommand(this.module.settings.SRCDS.ServerIPBinding, this.module.settings.SRCDS.ServerPortBinding, this.rconPassword, command));
            }
            catch (Exception e)
            {
                this.module.log.Warning($"RCON command '{command}' failed: {e.Message}");
            }
        }

        /// <summary>
        /// Asks the server to quit, kills it if it hasn't after a few seconds, and copies its demos if that is set.
        /// </summary>
        public void Stop()
        {
            if (this.process == null)
            {
                return;
            }
            // The server gets 5 seconds to quit after the RCON quit. After that it is killed along
            // with its child processes.
            this.WriteLine("quit");
            if (!this.process.WaitForExit(5000))
            {
                this.process.Kill(true);
            }
            // Users are cleared because no player stays on a stopped server.
            this.process = null;
            this.Users.Clear();

            var tv = this.module.settings.SourceTV;
            if (tv.AutoCopyDemos)
            {
                // Only .dem files directly in the game folder are copied, and copies of the same
                // name are overwritten.
                foreach (string demo in Directory.GetFiles(this.GameFolder, "*.dem"))
                {
                    File.Copy(demo, Path.Combine(tv.DemoCopyLocation, Path.GetFileName(demo)), true);
                }
            }
        }

        /// <summary>
        /// Records a SourceTV demo.
        /// </summary>
        public ActionResult RecordDemo(string name)
        {
            if (!this.module.settings.SourceTV.EnableSourceTV)
            {
                return ActionResult.FailureReason("SourceTV is not enabled.");
            }
            if (this.process == null)
            {
                return ActionResult.FailureReason("The server is not running.");
            }
            this.WriteLine("tv_record " + name);
            return ActionResult.Success;
        }

        /// <summary>
        /// The maps of the game's cfg/mapcycle.txt, one a line.
        /// </summary>
        public List<string> GetMapCycle()
        {
            // A missing file gives an empty list.
            return File.Exists(this.MapCycleFile) ? File.ReadAllLines(this.MapCycleFile).ToList() : new List<string>();
        }

        public void SaveMapCycle(List<string> maps)
        {
            // The cfg folder is created if it is missing, and the whole file is rewritten.
            Directory.CreateDirectory(Path.GetDirectoryName(this.MapCycleFile));
            File.WriteAllLines(this.MapCycleFile, maps);
        }
    }
}
