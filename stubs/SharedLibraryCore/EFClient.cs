// Stand-in for the host library's client model.
namespace SharedLibraryCore.Database.Models
{
    /// <summary>
    /// A player on a server.
    /// </summary>
    public class EFClient
    {
        public enum ClientState
        {
            Connecting,
            Connected
        }

        public ClientState State { get; set; }
    }
}
