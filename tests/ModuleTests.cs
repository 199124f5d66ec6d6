/*
 * These xUnit tests drive the module through ModuleMain the way the example host does, each in a
 * fresh temporary folder that holds both the config file and the SteamCMD installs. Load builds
 * the module, calls Init, queues every console line, and overrides the folder, IP and port before
 * PostInit. Tests that need a running server call StartServer, which installs it, starts it and
 * waits for its start-up line. Server output arrives on another thread, so WaitFor and WaitForLine
 * poll rather than read at once. Dispose stops any server a test left running.
 */
using ModuleShared;
using srcdsModule;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace srcdsModule.Tests
{
    /// <summary>
    /// The module's jobs, through ModuleMain as the example loads it; steamcmd from stubs/steamcmd must be on the PATH.
    /// </summary>
    public class ModuleTests : IDisposable
    {
        /// <summary>
        /// This folder is also used as SteamCMDPath, so each app installs into dir/&lt;app ID&gt;.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The queue is concurrent because ConsoleOutput is raised from the server process's output
        /// thread while the test thread reads it.
        /// </summary>
        private readonly ConcurrentQueue<string> console = new ConcurrentQueue<string>();
        private ModuleMain module;
        private IApplicationWrapper app;
        private WebMethods web;

        private string ConfigFile { get => Path.Combine(this.dir, "config.json"); }

        /// <summary>
        /// Creates the module and calls Init, then points its files at the test's folder and the server at 127.0.0.1, then PostInit.
        /// </summary>
        private void Load(Action<SRCDSConfig> setup = null)
        {
            // Linux is fixed whatever the host, so Start looks for srcds_run.
            this.module = new ModuleMain(new ConsoleLogger(), new ConfigSerializer(this.ConfigFile), SupportedOS.Linux, null, new FeatureManager(), null);
            this.module.Init(out this.app, out WebMethodsBase methods);
            this.web = (WebMethods)methods;
            this.app.ConsoleOutput += (s, e) => this.console.Enqueue(e.Data);
            this.module.settings.SRCDS.SteamCMDPath = this.dir;
            this.module.settings.SRCDS.ServerIPBinding = "127.0.0.1";
            // Port 0 has the OS choose a free loopback port. The listener is stopped at once so
            // the server can bind that port, which also serves RCON.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.module.settings.SRCDS.ServerPortBinding = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // setup runs after the defaults above, so it can override them, and before PostInit,
            // so the app PostInit selects follows any ServerType it sets.
            setup?.Invoke(this.module.settings);
            this.module.PostInit();
        }

        /// <summary>
        /// Installs and starts the server, and waits for its start-up line.
        /// </summary>
        private string StartServer()
        {
            Assert.True(this.app.Update().Status);
            Assert.True(this.app.Start().Status);
            // The first console line containing "command line:" is returned so callers can check
            // the arguments the server received.
            return this.WaitForLine("command line:");
        }

        private string WaitForLine(string part)
        {
            string line = null;
            // Enumerating a ConcurrentQueue walks a snapshot, so lines may keep arriving; the
            // assignment inside the lambda keeps the match for the caller.
            WaitFor(() => (line = this.console.FirstOrDefault(l => l.Contains(part))) != null);
            return line;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart (about 10 seconds), then asserts once more so a
            // wait that never succeeds fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            // app is null when a test never called Load.
            this.app?.Stop();
        }

        [Fact]
        public void InitPicksAndSavesANonLoopbackAddress()
        {
            // Load is skipped, so the address read back is the one Init chose and saved itself.
            var module = new ModuleMain(new ConsoleLogger(), new ConfigSerializer(this.ConfigFile), SupportedOS.Linux, null, new FeatureManager(), null);
            module.Init(out _, out _);

            string ip = new ConfigSerializer(this.ConfigFile).Load<SRCDSConfig>("", true).SRCDS.ServerIPBinding;
            Assert.Equal(module.settings.SRCDS.ServerIPBinding, ip);
            Assert.True(IPAddress.TryParse(ip, out _));
            Assert.NotEqual("127.0.0.1", ip);
        }

        [Fact]
        public void CSGOPresetSetsAndSavesModeTypeAndMapGroup()
        {
            this.Load();
            this.module.settings.SRCDS.CSGOGamemode = SRCDSConfig.CSGOGamemodes.Wingman;
            // The field is set and the event raised, as the panel does; the saved file is then
            // read to show the handler both filled Wingman's preset (2, 0, mg_active) and saved
            // it.
            this.module.settings.OnSettingModified(nameof(SRCDSConfig.SRCDSSettings.CSGOGamemode), SRCDSConfig.CSGOGamemodes.Wingman);

            var saved = new ConfigSerializer(this.ConfigFile).Load<SRCDSConfig>("", true).SRCDS;
            Assert.Equal((2, 0, "mg_active"), (saved.game_mode, saved.game_type, saved.mapgroup));

            // The field still holds Wingman, yet the Deathmatch preset is expected, so the handler
            // goes by the event's new value.
            this.module.settings.OnSettingModified(nameof(SRCDSConfig.SRCDSSettings.CSGOGamemode), SRCDSConfig.CSGOGamemodes.Deathmatch);
            Assert.Equal((2, 1, "mg_allclassic"), (this.module.settings.SRCDS.game_mode, this.module.settings.SRCDS.game_type, this.module.settings.SRCDS.mapgroup));
        }

        [Fact]
        public void StartsFromSettingsTakesACommandOverRconAndStops()
        {
            this.Load(s =>
            {
                s.SRCDS.ServerName = "Test Server";
                s.SRCDS.Map = "cp_dustbowl";
                s.SRCDS.VAC = false;
            });
            string line = this.StartServer();
            int port = this.module.settings.SRCDS.ServerPortBinding;
            Assert.Contains($"Server \"Test Server\" on map cp_dustbowl, port {port}", line);
            // The expected order is -game, then the parameter-bearing settings, then +ip,
            // -insecure and +rcon_password. The blank ServerPassword and zero TickRate are left
            // out because Add skips blank or null values.
            Assert.Contains($"-game tf +map cp_dustbowl +maxplayers 8 +hostname Test Server -port {port} +sv_pure 1 +tv_enable 0", line);
            Assert.Contains("+ip 127.0.0.1 -insecure +rcon_password ", line);
            Assert.DoesNotContain("+sv_password", line);
            Assert.DoesNotContain("-tickrate", line);
            // A second Start while the process runs is refused.
            Assert.Contains("already running", this.app.Start().Reason);

            this.app.WriteLine("say hello");
            this.WaitForLine("Command: say hello");
            // The RCON reply comes back through InjectOuput, prefixed "[RCON]".
            this.WaitForLine("[RCON] ok");

            this.app.Stop();
            // After Stop nothing listens on the port any more, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void StartFailsWhenNothingIsInstalled()
        {
            this.Load();
            var result = this.app.Start();
            Assert.False(result.Status);
            Assert.Contains("No server is installed", result.Reason);
            // A failed start writes nothing to the console.
            Assert.Empty(this.console);
        }

        [Fact]
        public void ServerListHoldsTheSrcdsServersSorted()
        {
            this.Load();
            // Only the apps marked Srcds are expected, sorted, so the Half-Life server is absent.
            Assert.Equal(new[] { "Counter-Strike: Global Offensive Dedicated Server", "Counter-Strike: Source Dedicated Server", "Garry's Mod Dedicated Server", "Half-Life 2: Deathmatch Dedicated Server", "Team Fortress 2 Dedicated Server" }, SRCDSConfig.GetServerList(this.module.settings, this.app));
        }

        [Fact]
        public void UpdateInstallsTheChosenServerAndRefusesAnUnknownOne()
        {
            this.Load(s => s.SRCDS.ServerType = "Counter-Strike: Source Dedicated Server");
            Assert.True(this.app.Update().Status);
            Assert.True(File.Exists(Path.Combine(this.dir, "232330", "srcds_run")));
            this.WaitForLine("[SteamCMD] Success! App '232330' fully installed.");
            // Update itself reselects the app from ServerType, and that app also becomes the
            // module's CurrentApp.
            Assert.Equal(232330, this.module.CurrentApp.ID);

            // The field is changed without raising SettingModified; Update still fails, because it
            // looks the app up again.
            this.module.settings.SRCDS.ServerType = "No Such Server";
            var result = this.app.Update();
            Assert.False(result.Status);
            Assert.Contains("No Such Server", result.Reason);
        }

        [Fact]
        public void MapListHoldsMapsGraphsAndWorkshopMaps()
        {
            this.Load();
            // The default server here is TF2 (232250, game folder tf), and its workshop maps sit
            // under content/440, the client's app ID.
            string maps = Path.Combine(this.dir, "232250", "tf", "maps");
            string workshop = Path.Combine(this.dir, "232250", "steamapps", "workshop", "content", "440", "123");
            Directory.CreateDirectory(Path.Combine(maps, "graphs"));
            Directory.CreateDirectory(workshop);
            // Expected: ctf_2fort from its .bsp and its graph (listed once), cp_well from the
            // .bz2, and pl_goldrush from its graph alone. readme.txt, notes.nav and preview.jpg
            // are left out.
            foreach (string file in new[] { "ctf_2fort.bsp", "cp_well.bsp.bz2", "readme.txt", "graphs/ctf_2fort.ain", "graphs/pl_goldrush.ain", "graphs/notes.nav" })
            {
                File.WriteAllText(Path.Combine(maps, file), "");
            }
            File.WriteAllText(Path.Combine(workshop, "koth_workshop.bsp"), "");
            File.WriteAllText(Path.Combine(workshop, "preview.jpg"), "");

            var list = SRCDSConfig.GetMapList(this.module.settings, this.app);
            // The list is sorted here, so its own order is not checked.
            Assert.Equal(new[] { "cp_well", "ctf_2fort", "koth_workshop", "pl_goldrush" }, list.OrderBy(m => m));
        }

        [Fact]
        public void KickAndBanRemoveAPlayerWhoJoined()
        {
            this.Load();
            this.StartServer();
            var users = ((SRCDSApp)this.app).Users;
            // The players, one with a space in its name, are joined through console commands, and
            // Users fills from the connect lines the server prints.
            this.app.WriteLine("join Alice [U:1:5]");
            this.app.WriteLine("join Bob Smith [U:1:7]");
            WaitFor(() => users.Count == 2);

            this.web.KickUserByID("[U:1:5]");
            WaitFor(() => users.Select(u => u.Name).SequenceEqual(new[] { "Bob Smith" }));

            this.web.BanUserByID("[U:1:7]");
            // The ban reaches the server as a banid command, and the disconnect line that follows
            // empties Users.
            this.WaitForLine("Command: banid 0 3");
            WaitFor(() => users.Count == 0);
        }

        [Fact]
        public void DemoIsRecordedWithSourceTVAndCopiedAtStop()
        {
            string copies = Directory.CreateTempSubdirectory().FullName;
            this.Load(s =>
            {
                s.SourceTV.AutoCopyDemos = true;
                s.SourceTV.DemoCopyLocation = copies;
            });
            // The checks run in order: SourceTV disabled is reported before a stopped server.
            Assert.Contains("SourceTV", this.web.RecordDemo("match1").Reason);
            this.module.settings.SourceTV.EnableSourceTV = true;
            Assert.Contains("not running", this.web.RecordDemo("match1").Reason);

            this.StartServer();
            Assert.True(this.web.RecordDemo("match1").Status);
            this.app.Stop();
            // Stop copied the recorded demo from the game folder into DemoCopyLocation.
            Assert.True(File.Exists(Path.Combine(copies, "match1.dem")));
        }

        [Fact]
        public void TournamentModeGivesANewPasswordAndLogsTheConnectCommand()
        {
            this.Load(s =>
            {
                s.SRCDS.ServerPassword = "usual";
                s.SourceTV.TournamentMode = true;
                s.SourceTV.TournamentModeOutput = this.dir;
            });
            string line = this.StartServer();

            var csv = File.ReadAllLines(Path.Combine(this.dir, "tournament.csv"));
            // The CSV holds a single line. The generated password captured from it must be the one
            // passed as +sv_password, replacing "usual".
            var match = Regex.Match(csv.Single(), $"^[^,]+,connect 127.0.0.1:{this.module.settings.SRCDS.ServerPortBinding}; password (\\w+)$");
            Assert.True(match.Success);
            Assert.Contains("+sv_password " + match.Groups[1].Value, line);
            Assert.DoesNotContain("usual", line);
        }

        [Fact]
        public void MapCycleCallsEditTheGamesMapCycleFile()
        {
            this.Load();
            Assert.Empty(this.web.GetMapCycle());
            this.web.ReplaceMapList(new[] { "ctf_2fort", "cp_well", "pl_goldrush" });
            // Traced: [ctf_2fort, cp_well, pl_goldrush], then the move gives [cp_well,
            // pl_goldrush, ctf_2fort], the insert appends koth_harvest, and removing index 1 drops
            // pl_goldrush.
            this.web.MoveMapEntry(0, 2);
            this.web.InsertMapEntry("koth_harvest");
            this.web.RemoveMapEntry(1);

            var expected = new[] { "cp_well", "ctf_2fort", "koth_harvest" };
            // The file and GetMapCycle agree, so each edit was written to mapcycle.txt.
            Assert.Equal(expected, File.ReadAllLines(Path.Combine(this.dir, "232250", "tf", "cfg", "mapcycle.txt")));
            Assert.Equal(expected, this.web.GetMapCycle());
        }
    }
}
