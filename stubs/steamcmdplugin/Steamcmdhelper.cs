// Stand-in for the panel's SteamCMD plugin, which can't be had here: the few Source dedicated servers it
// knows, and an update that runs steamcmd from the PATH.
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        public class AppInfo
        {
            public int ID;
            public string Server;
            public string GameName;
            public string ModName;
            public int ClientAppID;
            public bool Srcds;
        }

        /// <summary>
        /// The apps that SteamCMD can install.
        /// </summary>
        public List<AppInfo> AppData = new List<AppInfo>
        {
            new AppInfo { ID = 232250, Server = "Team Fortress 2 Dedicated Server", GameName = "tf", ClientAppID = 440, Srcds = true },
            new AppInfo { ID = 740, Server = "Counter-Strike: Global Offensive Dedicated Server", GameName = "csgo", ClientAppID = 730, Srcds = true },
            new AppInfo { ID = 4020, Server = "Garry's Mod Dedicated Server", GameName = "garrysmod", ClientAppID = 4000, Srcds = true },
            new AppInfo { ID = 232330, Server = "Counter-Strike: Source Dedicated Server", GameName = "cstrike", ClientAppID = 240, Srcds = true },
            new AppInfo { ID = 232370, Server = "Half-Life 2: Deathmatch Dedicated Server", GameName = "hl2mp", ClientAppID = 320, Srcds = true },
            new AppInfo { ID = 90, Server = "Half-Life Dedicated Server", GameName = "valve", ModName = "valve", ClientAppID = 70 },
        };

        /// <summary>
        /// The folder under which each app is installed, in a folder named by its ID.
        /// </summary>
        public string WorkingDirectory;

        public AppInfo CurrentApp;

        public event EventHandler<EventArgs<string>> SteamCMDConsoleOutput;

        /// <summary>
        /// Installs or updates CurrentApp with steamcmd, raising each line it prints.
        /// </summary>
        /// <param name="beta">The beta version to install (blank for none).</param>
        /// <returns>Whether steamcmd succeeded.</returns>
        public bool UpdateApp(string beta)
        {
            string id = this.CurrentApp.ID.ToString();
            var args = new List<string> { "+force_install_dir", Path.Combine(this.WorkingDirectory, id), "+login", "anonymous", "+app_update", id };
            if (!string.IsNullOrEmpty(beta))
            {
                args.AddRange(new[] { "-beta", beta });
            }
            args.AddRange(new[] { "validate", "+quit" });

            using var process = Process.Start(new ProcessStartInfo("steamcmd", args) { RedirectStandardOutput = true });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                this.SteamCMDConsoleOutput?.Invoke(this, new EventArgs<string>(line));
            }
            process.WaitForExit();
            return process.ExitCode == 0;
        }
    }
}
