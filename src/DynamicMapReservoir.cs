/*
 * Swaps a game server's map rotation according to how many players are connected. Server events
 * drive checkPlayerCount, which sorts the connected-player count into a low, medium or high level.
 * Only when that level differs from the one last applied does rewriteMaprotation build a new
 * rotation string from the matching pool, which is then written to sv_maprotation.
 * serverFillLevels holds the applied level per server, and connection loss or restore marks it
 * unknown so the next check rewrites. Config is set only in OnLoadAsync, so events must arrive
 * after loading.
 */
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace DynamicMapReservoir
{
    public class DynamicMapReservoir : IPlugin
    {
        String IPlugin.Name => "Dynamic Map Reservoir";

        /// <summary>
        /// Combines major and minor into one float, e.g. version 2.3 gives 2 + 3/10 = 2.3.
        /// </summary>
        public float Version => (Assembly.GetExecutingAssembly().GetName().Version.Major + (Assembly.GetExecutingAssembly().GetName().Version.Minor / 10f));

        String IPlugin.Author => "[Clan] PluginAuthor";

        private Configuration Config;
        /// <summary>
        /// Level last written for each server EndPoint; a missing key or an unknown value forces
        /// the next check to rewrite the rotation.
        /// </summary>
        Dictionary<Int64, poolLevel> serverFillLevels = new Dictionary<Int64, poolLevel>();
        private SharedLibraryCore.Interfaces.IManager manager;
        private readonly IConfigurationHandler<Configuration> _configurationHandler;

        public DynamicMapReservoir(IConfigurationHandlerFactory configurationHandlerFactory)
	    {
            // The handler is created here but read only in OnLoadAsync.
            _configurationHandler = configurationHandlerFactory.GetConfigurationHandler<Configuration>("DynamicMapReservoir");
        }

        /// <summary>
        /// Server start, player joins and leaves, and map changes re-evaluate the level. Connection
        /// loss or restore only invalidates it, so the rotation is rewritten at the next
        /// re-evaluation.
        /// </summary>
        Task IPlugin.OnEventAsync(GameEvent E, Server S)
        {    
            switch (E.Type)
            {
                case GameEvent.EventType.Start:
                case GameEvent.EventType.Connect:
                case GameEvent.EventType.Disconnect:
                case GameEvent.EventType.MapChange:
                    checkPlayerCount(S);
                    break;
                case GameEvent.EventType.ConnectionLost:
                case GameEvent.EventType.ConnectionRestored:
                    resetPool(S);
                    break;
                default:
                    break;
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// Unknown marks a level that must not be reused, so the next check always rewrites the
        /// rotation.
        /// </summary>
        private enum poolLevel
        {
            unknown = -1,
            small = 0,
            medium = 1,
            high = 2
        }
        /// <summary>
        /// Only marks servers already tracked; checkPlayerCount treats an untracked server as
        /// unknown anyway.
        /// </summary>
        private void resetPool(Server s)
        {
            if (!Config.MapPools.ContainsKey(s.EndPoint))
                return;
            if (serverFillLevels.ContainsKey(s.EndPoint))
            {
                serverFillLevels[s.EndPoint] = poolLevel.unknown;
            }
        }
        /// <summary>
        /// Requires Config to be loaded. Servers without a MapPools entry are skipped before
        /// anything is logged.
        /// </summary>
        private void checkPlayerCount(Server s)
        {
            if (!Config.MapPools.ContainsKey(s.EndPoint))
                return;
            s.Logger.WriteInfo($"[{((IPlugin)this).Name}] Checking playercount on {s.EndPoint}!");
            int playerCount = s.GetClientsAsList().Count(client => client.State.Equals(SharedLibraryCore.Database.Models.EFClient.ClientState.Connected)); //Make sure player is actually authed, not just connecting
            s.Logger.WriteInfo($"[{((IPlugin)this).Name}] Player count is {playerCount} on {s.EndPoint}");

            poolLevel newPool;
            poolLevel oldPool;
            if (serverFillLevels.ContainsKey(s.EndPoint))
            {
                oldPool = serverFillLevels[s.EndPoint];
            }
            else
            {
                s.Logger.WriteInfo($"[{((IPlugin)this).Name}] serverFillLevel is null for {s.EndPoint}!");
                oldPool = poolLevel.unknown;
            }
            // A server's PlayerCountOverrides, where set, take the place of the global thresholds.
            PlayerCountOverride overrides = Config.MapPools[s.EndPoint].PlayerCountOverrides;
            int medium = overrides?.Medium ?? Config.PlayerCount.Medium;
            int high = overrides?.High ?? Config.PlayerCount.High;
            // Thresholds are inclusive: with Medium 6 and High 12, 6 players is small, 7 and 12
            // are medium, and 13 is high.
            if (playerCount <= medium)
            {
                newPool = poolLevel.small;
                s.Logger.WriteInfo($"[{((IPlugin)this).Name}] New fill lvl is small!");
            }
            else if (playerCount <= high)
            {
                newPool = poolLevel.medium;
                s.Logger.WriteInfo($"[{((IPlugin)this).Name}] New fill lvl is medium!");
            }
            else
            {
                newPool = poolLevel.high;
                s.Logger.WriteInfo($"[{((IPlugin)this).Name}] New fill lvl is high!");
            }
            //If the target pool is not the same as old pool, rewrite it!
            if (oldPool == poolLevel.unknown || oldPool != newPool) 
            {
                string newRotation = rewriteMaprotation(s, newPool);
                // An empty rotation, for example from a pool with no maps, leaves the stored level
                // unchanged, so a later event tries again.
                if (string.IsNullOrWhiteSpace(newRotation))
                {
                    s.Logger.WriteVerbose($"[{((IPlugin)this).Name}] Can not set new maprotation for server {s.EndPoint}");
                    return;
                }
                // The level is recorded before the dvar writes are sent.
                if (serverFillLevels.ContainsKey(s.EndPoint))
                {
                    serverFillLevels[s.EndPoint] = newPool;
                }
                else
                {
                    serverFillLevels.Add(s.EndPoint, newPool);
                }
                // T5M rotations get trailing spaces appended after the builder's length check.
                if (s.GameName == Server.Game.T5M)
                {
                    newRotation += "            ";
                }
                SharedLibraryCore.Utilities.SetDvarAsync(s, "sv_maprotation", newRotation);
                // Clears sv_mapRotationCurrent twice over, once by a reset command and once by
                // setting it empty, after the new sv_maprotation has been sent.
                if (Config.fastApply)
                {
                    SharedLibraryCore.Utilities.ExecuteCommandAsync(s, "reset sv_mapRotationCurrent"); 
                    SharedLibraryCore.Utilities.SetDvarAsync(s, "sv_mapRotationCurrent", "");
                }
            }
        }

        #region IPlugin
        Task IPlugin.OnLoadAsync(IManager manager)
        {
            // On a first load with no stored settings, the generated defaults are written to
            // storage before being read back.
            if (_configurationHandler.Configuration() == null)
            {
                _configurationHandler.Set((Configuration)new Configuration().Generate());
                _configurationHandler.Save();
            }

            Config = _configurationHandler.Configuration();
            this.manager = manager;
            var assembly = GetType().Assembly;
            // The git hash comes from assembly metadata; without a GitHash entry the string ends
            // in a bare plus sign.
            string version = assembly.GetName().Version.ToString() + '+' + assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attr => attr.Key == "GitHash")?.Value;
            String text = "Loaded " + ((IPlugin)this).Name + " (" + version + ") by " + ((IPlugin)this).Author + " in IW4MAdmin (" + manager.Version + ")!";
            manager.GetLogger(0).WriteVerbose(text);
            return Task.CompletedTask;
        }
        Task IPlugin.OnTickAsync(Server S)
        {
            return Task.CompletedTask;
        }
        Task IPlugin.OnUnloadAsync()
        {
            return Task.CompletedTask;
        }
        #endregion


        /// <summary>
        /// Returns the rotation text for newLevel, or an empty string for unknown; the caller
        /// treats empty as failure.
        /// </summary>
        private string rewriteMaprotation(Server s, poolLevel newLevel)
        {
            s.Logger.WriteInfo($"[{((IPlugin)this).Name}] Creating new rotation for {s.EndPoint}!");
            var serverPools = Config.MapPools[s.EndPoint];
            List<GameMod> targetMapPool;
            switch (newLevel)
            {
                case poolLevel.small:
                    targetMapPool = serverPools.LowPlayerPool;
                    break;
                case poolLevel.medium:
                    targetMapPool = serverPools.MediumPlayerPool;
                    break;
                case poolLevel.high:
                    targetMapPool = serverPools.HighPlayerPool;
                    break;
                case poolLevel.unknown:
                    return "";
                default:
                    return "";
            }
            string newMaprotation = "";
            //Are we randomizing the rotation?
            if (Config.RandomizeRotation)
            {
                // Seeded from a fresh Guid so each call draws a different sequence.
                Random rng = new Random(Guid.NewGuid().GetHashCode());
                // Game types with no maps are left out; a pool with no maps at all gives an empty
                // rotation.
                targetMapPool = targetMapPool.Where(gm => gm.Maps.Count > 0).ToList();
                // Stops once the length reaches maxDvarLength, so the last entry can push it past
                // the cap. Picks may repeat.
                while(targetMapPool.Count > 0 && newMaprotation.Length < Config.maxDvarLength)
                {
                    // A game type is chosen first and then a map within it. If war holds 5 maps
                    // and dom holds 1, each war map has a 1 in 10 chance per pick and the dom map
                    // has 1 in 2.
                    var randomGameMod = targetMapPool.ElementAt(rng.Next(0, targetMapPool.Count));
                    var randomMap = randomGameMod.Maps.ElementAt(rng.Next(0, randomGameMod.Maps.Count));
                    // With the IW4 template, war and mp_rust give the entry "gametype war map
                    // mp_rust ", 25 characters.
                    newMaprotation += Config.GetFormat(s.GameName).Replace("{{GameType}}", randomGameMod.ShortName).Replace("{{map}}", randomMap);
                }
                newMaprotation = newMaprotation.Trim();
                return newMaprotation;
            }
            //No randomization, build new mapRotation in the listed order
            foreach(var gamemodepool in targetMapPool)
            {
                // Lists each map of each game type once, in configured order.
                foreach (var map in gamemodepool.Maps)
                {
                    newMaprotation += Config.GetFormat(s.GameName).Replace("{{GameType}}", gamemodepool.ShortName).Replace("{{map}}", map);
                    // The entry that crossed the limit is kept, so the result can exceed
                    // maxDvarLength by part of one entry.
                    if(newMaprotation.Length > Config.maxDvarLength)
                    {
                        s.Logger.WriteVerbose($"[{((IPlugin)this).Name}] Dvar Limit hit while adding new map!");
                        return newMaprotation.Trim();
                    }
                }
            }
            // Returned without Trim, so a full listing keeps its trailing space.
            return newMaprotation;
        }
    }
}
