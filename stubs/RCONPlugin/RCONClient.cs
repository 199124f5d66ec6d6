// Stand-in for the panel's RCON plugin, which can't be had here: sends a console command to a Source
// server over RCON, through the CoreRCON package.
using CoreRCON;
using System.Net;

namespace RCONPlugin
{
    public static class RCONClient
    {
        /// <summary>
        /// Connects, authenticates with the password, sends the command and returns the server's reply.
        /// </summary>
        public static string SendCommand(string ip, int port, string password, string command)
        {
            using var rcon = new RCON(IPAddress.Parse(ip), (ushort)port, password);
            rcon.ConnectAsync().GetAwaiter().GetResult();
            return rcon.SendCommandAsync(command).GetAwaiter().GetResult();
        }
    }
}
