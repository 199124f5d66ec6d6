/*
 * Exposes JSON-callable actions, each passed on to the SRCDSApp given to the constructor. Kick and
 * ban find a user by Id and send a console command that uses the session ID. The map-cycle methods
 * load the current list, change it and save the whole list back.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace srcdsModule
{
    public class WebMethods : WebMethodsBase
    {
        private readonly IRunningTasksManager taskMgr;
        private readonly ILogger log;
        private readonly SRCDSApp app;

        public WebMethods(IRunningTasksManager taskMgr, ILogger log, SRCDSApp app)
        {
            this.taskMgr = taskMgr;
            this.log = log;
            this.app = app;
        }

        [JSONMethod]
        public ActionResult RecordDemo(string Name)
        {
            return app.RecordDemo(Name);
        }

        [JSONMethod]
        [UserAction("Ban player")]
        public void BanUserByID(string ID)
        {
            // An unknown ID returns silently, and only the first matching user is acted on.
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.WriteLine("banid 0 " + user.SessionID);
        }

        [JSONMethod]
        [UserAction("Kick player")]
        public void KickUserByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.WriteLine("kickid " + user.SessionID);
        }

        [JSONMethod]
        public List<string> GetMapCycle()
        {
            return app.GetMapCycle();
        }

        [JSONMethod]
        public void ReplaceMapList(string[] MapList)
        {
            var maps = app.GetMapCycle();
            maps.Clear();
            // The saved cycle is exactly MapList; a null MapList throws before anything is saved.
            maps.AddRange(MapList);
            app.SaveMapCycle(maps);
        }

        [JSONMethod]
        public void MoveMapEntry(int Index, int NewIndex)
        {
            var maps = app.GetMapCycle();
            var map = maps[Index];
            maps.RemoveAt(Index);
            // NewIndex is applied after the removal. For example, [a,b,c] with Index 0 and
            // NewIndex 2 gives [b,c] and then [b,c,a]. An index out of range throws, and the list
            // is not saved.
            maps.Insert(NewIndex, map);

            app.SaveMapCycle(maps);
        }

        [JSONMethod]
        public void InsertMapEntry(string MapName)
        {
            var maps = app.GetMapCycle();
            // Appends to the end without checking for duplicates.
            maps.Add(MapName);
            app.SaveMapCycle(maps);
        }

        [JSONMethod]
        public void RemoveMapEntry(int Index)
        {
            var maps = app.GetMapCycle();
            maps.RemoveAt(Index);
            app.SaveMapCycle(maps);
        }
    }
}
