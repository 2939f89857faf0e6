// Stand-in for the host library's game event.
namespace SharedLibraryCore
{
    /// <summary>
    /// An event that the host raises on a server and hands to each plug-in.
    /// </summary>
    public class GameEvent
    {
        public enum EventType
        {
            Start,
            Connect,
            Disconnect,
            MapChange,
            ConnectionLost,
            ConnectionRestored
        }

        public EventType Type { get; set; }
    }
}
