// Stand-in for the host library's utilities that talk to the game server.
using System.Threading.Tasks;

namespace SharedLibraryCore
{
    public static class Utilities
    {
        public static Task SetDvarAsync(this Server server, string dvarName, string dvarValue)
        {
            server.Dvars[dvarName] = dvarValue;
            return Task.CompletedTask;
        }

        public static Task ExecuteCommandAsync(this Server server, string commandName)
        {
            server.Commands.Add(commandName);
            return Task.CompletedTask;
        }
    }
}
