// Stand-in for the host library's server and for the game server behind it: dvars and commands
// stay in memory, and nothing goes over the network.
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System.Collections.Generic;

namespace SharedLibraryCore
{
    /// <summary>
    /// One game server, known to the host by its endpoint.
    /// </summary>
    public class Server
    {
        public enum Game
        {
            IW4,
            T5,
            T5M
        }

        private readonly List<EFClient> clients = new List<EFClient>();

        public Server(long endPoint, Game gameName, ILogger logger)
        {
            EndPoint = endPoint;
            GameName = gameName;
            Logger = logger;
        }

        /// <summary>
        /// The address and port packed into one number, e.g. 12700128960 for 127.0.0.1:28960.
        /// </summary>
        public long EndPoint { get; }
        public Game GameName { get; }
        public ILogger Logger { get; }
        /// <summary>
        /// The dvars set on the game server, by name.
        /// </summary>
        public Dictionary<string, string> Dvars { get; } = new Dictionary<string, string>();
        /// <summary>
        /// The commands sent to the game server, in order.
        /// </summary>
        public List<string> Commands { get; } = new List<string>();

        /// <summary>
        /// The clients on the server; the list is live, so a caller joins or drops one through it.
        /// </summary>
        public List<EFClient> GetClientsAsList()
        {
            return clients;
        }
    }
}
