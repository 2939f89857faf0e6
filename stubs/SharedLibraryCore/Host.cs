// Stand-in for the host's working parts that a plug-in is handed: its manager, console loggers
// and the configuration handlers that keep each configuration as a JSON file.
using SharedLibraryCore.Interfaces;
using System;
using System.IO;
using System.Text.Json;

namespace SharedLibraryCore
{
    public class ConsoleManager : IManager
    {
        public string Version => "stand-in";

        public ILogger GetLogger(long serverId)
        {
            return new ConsoleLogger();
        }
    }

    /// <summary>
    /// Writes each line to the console with its level.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void WriteInfo(string msg)
        {
            Console.WriteLine($"[Info] {msg}");
        }

        public void WriteVerbose(string msg)
        {
            Console.WriteLine($"[Verbose] {msg}");
        }
    }

    /// <summary>
    /// Keeps one configuration as indented JSON in the file at path.
    /// </summary>
    public class JsonConfigurationHandler<T> : IConfigurationHandler<T> where T : IBaseConfiguration
    {
        private readonly string path;
        private T config;

        public JsonConfigurationHandler(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The configuration set, else the one read from the file; the default until either exists.
        /// </summary>
        public T Configuration()
        {
            if (config == null && File.Exists(path))
            {
                config = JsonSerializer.Deserialize<T>(File.ReadAllText(path));
            }
            return config;
        }

        public void Set(T config)
        {
            this.config = config;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Hands out a handler for the file &lt;folder&gt;/&lt;name&gt;.json.
    /// </summary>
    public class JsonConfigurationHandlerFactory : IConfigurationHandlerFactory
    {
        private readonly string folder;

        public JsonConfigurationHandlerFactory(string folder)
        {
            this.folder = folder;
        }

        public IConfigurationHandler<T> GetConfigurationHandler<T>(string name) where T : IBaseConfiguration
        {
            return new JsonConfigurationHandler<T>(Path.Combine(folder, name + ".json"));
        }
    }
}
