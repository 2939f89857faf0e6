using SharedLibraryCore;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DynamicMapReservoir.Example
{
    /// <summary>
    /// Plays the host's part with the stand-in in stubs/SharedLibraryCore: loads the plug-in with
    /// the settings in Configuration/, then raises the named events on one stand-in server.
    /// Arguments: endpoint, game (IW4, T5 or T5M), then event names such as Start or Connect.
    /// </summary>
    class Program
    {
        static async Task Main(string[] args)
        {
            var manager = new ConsoleManager();
            IPlugin plugin = new DynamicMapReservoir(new JsonConfigurationHandlerFactory(Path.Combine(Directory.GetCurrentDirectory(), "Configuration")));
            await plugin.OnLoadAsync(manager);

            var server = new Server(long.Parse(args[0]), Enum.Parse<Server.Game>(args[1]), manager.GetLogger(0));
            var clients = server.GetClientsAsList();
            foreach (var name in args.Skip(2))
            {
                var type = Enum.Parse<GameEvent.EventType>(name);
                if (type == GameEvent.EventType.Connect)
                {
                    clients.Add(new EFClient { State = EFClient.ClientState.Connected });
                }
                else if (type == GameEvent.EventType.Disconnect)
                {
                    clients.Remove(clients.FirstOrDefault());
                }
                await plugin.OnEventAsync(new GameEvent { Type = type }, server);

                Console.WriteLine($"{type}: {clients.Count} connected");
                Console.WriteLine($"  sv_maprotation: {server.Dvars.GetValueOrDefault("sv_maprotation")}");
                Console.WriteLine($"  sv_mapRotationCurrent: {server.Dvars.GetValueOrDefault("sv_mapRotationCurrent")}");
                Console.WriteLine($"  commands: {string.Join(", ", server.Commands)}");
            }
        }
    }
}
