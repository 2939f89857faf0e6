// Stand-in for the host library's plug-in, manager, logger and configuration interfaces.
using System.Threading.Tasks;

namespace SharedLibraryCore.Interfaces
{
    /// <summary>
    /// A plug-in that the host loads and hands its servers' events.
    /// </summary>
    public interface IPlugin
    {
        string Name { get; }
        float Version { get; }
        string Author { get; }
        Task OnLoadAsync(IManager manager);
        Task OnUnloadAsync();
        Task OnTickAsync(Server S);
        Task OnEventAsync(GameEvent E, Server S);
    }

    public interface IManager
    {
        string Version { get; }
        ILogger GetLogger(long serverId);
    }

    public interface ILogger
    {
        void WriteInfo(string msg);
        void WriteVerbose(string msg);
    }

    /// <summary>
    /// Settings that a configuration handler keeps; Generate fills the defaults, Name names them.
    /// </summary>
    public interface IBaseConfiguration
    {
        IBaseConfiguration Generate();
        string Name();
    }

    public interface IConfigurationHandler<T> where T : IBaseConfiguration
    {
        T Configuration();
        void Set(T config);
        void Save();
    }

    public interface IConfigurationHandlerFactory
    {
        IConfigurationHandler<T> GetConfigurationHandler<T>(string name) where T : IBaseConfiguration;
    }
}
