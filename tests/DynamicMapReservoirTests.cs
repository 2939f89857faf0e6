/*
 * Tests the map-rotation plug-in the way the host drives it: each test writes or edits a JSON
 * settings file in its own temporary folder, loads a fresh plug-in from it, raises events on an
 * in-memory Server, then reads back the sv_maprotation dvar, other dvars, sent commands and
 * captured console output. Load with an edit always starts from freshly written defaults, so edits
 * never pile up across loads in one test. Rotation clears the dvar before each event, so a null
 * result means the plug-in chose not to write.
 */
using SharedLibraryCore;
using SharedLibraryCore.Database.Models;
using SharedLibraryCore.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using static SharedLibraryCore.Server;

namespace DynamicMapReservoir.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does: factory, constructor, OnLoadAsync, then events on a
    /// stand-in server whose dvars and commands are read back.
    /// </summary>
    public class DynamicMapReservoirTests : IDisposable
    {
        /// <summary>
        /// Its ToString is the key under MapPools in the settings JSON, so only servers with this
        /// endpoint have a configured pool.
        /// </summary>
        const long EndPoint = 12700128960;
        /// <summary>
        /// Low-pool maps in the order the default settings list them; a non-randomized rotation is
        /// expected to follow this order.
        /// </summary>
        static readonly string[] LowMaps = { "mp_shipment_long", "mp_rust", "mp_nuked", "mp_shipment", "mp_rust_long" };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty settings
        /// folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Console output is captured here so tests can match the plug-in's log lines.
        /// </summary>
        readonly StringWriter console = new StringWriter();
        readonly TextWriter stdout = Console.Out;

        string SettingsFile => Path.Combine(folder, "DynamicMapReservoir.json");

        public DynamicMapReservoirTests()
        {
            Directory.CreateDirectory(folder);
            // Console.SetOut is process-wide, which is why Dispose restores the saved writer
            // before deleting the folder.
            Console.SetOut(console);
        }

        public void Dispose()
        {
            Console.SetOut(stdout);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Given an edit, writes the defaults anew and applies it to the file; then loads the plug-in.
        /// </summary>
        IPlugin Load(Action<JsonNode> edit = null)
        {
            if (edit != null)
            {
                // Deleting first makes the bare Load below write defaults again, so an earlier
                // edit in the same test is not carried into this one.
                File.Delete(SettingsFile);
                Load();
                var json = JsonNode.Parse(File.ReadAllText(SettingsFile));
                edit(json);
                File.WriteAllText(SettingsFile, json.ToJsonString());
            }
            IPlugin plugin = new DynamicMapReservoir(new JsonConfigurationHandlerFactory(folder));
            // Blocking on the task keeps the test methods synchronous.
            plugin.OnLoadAsync(new ConsoleManager()).Wait();
            return plugin;
        }

        static void Listed(JsonNode json)
        {
            // Turning randomization off makes the written rotation deterministic, and the
            // one-entry high pool gives an easily recognised high-level rotation.
            json["RandomizeRotation"] = false;
            json["MapPools"][EndPoint.ToString()]["HighPlayerPool"] = JsonNode.Parse("[{\"Abbreviation\":\"sd\",\"Maps\":[\"mp_highrise\"]}]");
        }

        /// <summary>
        /// Adds connected clients only; a test that needs a client still connecting adds it
        /// afterwards with Join.
        /// </summary>
        static Server NewServer(int connected, Game game = Game.IW4, long endPoint = EndPoint)
        {
            var server = new Server(endPoint, game, new ConsoleLogger());
            for (int i = 0; i < connected; i++)
            {
                Join(server, EFClient.ClientState.Connected);
            }
            return server;
        }

        static void Join(Server server, EFClient.ClientState state)
        {
            server.GetClientsAsList().Add(new EFClient { State = state });
        }

        static string Rotation(IPlugin plugin, Server server, GameEvent.EventType type = GameEvent.EventType.Start)
        {
            // Removing the dvar first lets a null return show that this event did not rewrite the
            // rotation.
            server.Dvars.Remove("sv_maprotation");
            plugin.OnEventAsync(new GameEvent { Type = type }, server).Wait();
            return server.Dvars.GetValueOrDefault("sv_maprotation");
        }

        static string LowListed(string format)
        {
            // War entries come before dom, each over all five maps, so "gametype {0} map {1} "
            // yields ten entries starting "gametype war map mp_shipment_long ".
            return string.Concat(new[] { "war", "dom" }.SelectMany(gameType => LowMaps.Select(map => string.Format(format, gameType, map))));
        }

        [Fact]
        public void FirstLoadWritesDefaultsAndLaterLoadReadsTheEditedFile()
        {
            Load();
            var json = JsonNode.Parse(File.ReadAllText(SettingsFile));
            Assert.Equal(6, (int)json["PlayerCount"]["Medium"]);
            Assert.Equal("mp_terminal", (string)json["MapPools"][EndPoint.ToString()]["MediumPlayerPool"][0]["Maps"][0]);
            Assert.Matches(@"\[Verbose\] Loaded Dynamic Map Reservoir \([\d.]+\+[0-9a-f]{7,}\) by \[Clan\] PluginAuthor", console.ToString());

            var plugin = Load(edited =>
            {
                Listed(edited);
                // Zero thresholds put even a single player in the high pool.
                edited["PlayerCount"] = JsonNode.Parse("{\"Medium\":0,\"High\":0}");
            });
            Assert.Equal("gametype sd map mp_highrise ", Rotation(plugin, NewServer(1)));
        }

        [Fact]
        public void PlayerCountPicksThePoolAndRewritesOnlyWhenTheLevelChanges()
        {
            var plugin = Load(Listed);
            var server = NewServer(6);
            Join(server, EFClient.ClientState.Connecting);
            // The client still connecting is not counted, and six connected players stay at the
            // low level under the default Medium threshold of 6.
            Assert.Equal(LowListed("gametype {0} map {1} "), Rotation(plugin, server));

            Join(server, EFClient.ClientState.Connected);
            // A seventh connected player exceeds the Medium threshold of 6, so the medium pool is
            // written.
            Assert.StartsWith("gametype war map mp_terminal gametype war map mp_nightshift", Rotation(plugin, server, GameEvent.EventType.Connect));
            Join(server, EFClient.ClientState.Connected);
            // The level is unchanged, so no rewrite happens.
            Assert.Null(Rotation(plugin, server, GameEvent.EventType.Connect));

            for (int i = 0; i < 5; i++)
            {
                Join(server, EFClient.ClientState.Connected);
            }
            // Thirteen connected players reach the high level; dropping one returns the rotation
            // to the medium pool.
            Assert.Equal("gametype sd map mp_highrise ", Rotation(plugin, server, GameEvent.EventType.Connect));
            server.GetClientsAsList().RemoveAt(0);
            Assert.StartsWith("gametype war map mp_terminal", Rotation(plugin, server, GameEvent.EventType.Disconnect));

            // An endpoint with no pool in the settings gets no dvars and no commands.
            var unknown = NewServer(0, Game.IW4, 12700128961);
            Rotation(plugin, unknown);
            Assert.Empty(unknown.Dvars);
            Assert.Empty(unknown.Commands);
        }

        [Fact]
        public void PlayerCountOverridesReplaceTheGlobalThresholds()
        {
            var plugin = Load(json =>
            {
                Listed(json);
                json["MapPools"][EndPoint.ToString()]["PlayerCountOverrides"] = JsonNode.Parse("{\"Medium\":1,\"High\":2}");
            });
            var server = NewServer(2);
            // Two players exceed the override Medium of 1 but not High of 2; a third player moves
            // to the high pool.
            Assert.StartsWith("gametype war map mp_terminal", Rotation(plugin, server));
            Join(server, EFClient.ClientState.Connected);
            Assert.Equal("gametype sd map mp_highrise ", Rotation(plugin, server, GameEvent.EventType.Connect));
        }

        [Fact]
        public void RotationFollowsTheGameFormatAndTheLengthLimit()
        {
            var plugin = Load(Listed);
            // T5M entries run the game type's config file instead of naming it, and the expected
            // value ends in twelve spaces.
            Assert.Equal(LowListed("exec {0}.cfg map {1} ") + "            ", Rotation(plugin, NewServer(0, Game.T5M)));

            plugin = Load(json =>
            {
                Listed(json);
                json["Format"].AsObject().Remove("T5");
            });
            // With no T5 format the game type is dropped from each entry, so each map appears
            // twice, once per game type.
            Assert.Equal(LowListed("map {1} "), Rotation(plugin, NewServer(0, Game.T5)));

            plugin = Load(json =>
            {
                Listed(json);
                json["maxDvarLength"] = 40;
            });
            // The first entry is 34 characters, under 40, so a second is added to reach 59; it is
            // kept and trimmed to 58.
            Assert.Equal("gametype war map mp_shipment_long gametype war map mp_rust", Rotation(plugin, NewServer(0)));

            var randomized = Rotation(Load(json => json["RandomizeRotation"] = true), NewServer(0));
            // The entry that reaches maxDvarLength ends in a space, which is trimmed.
            Assert.True(randomized.Length >= 949);
            // Every randomized entry must be a war or dom pair over a low-pool map; anything else
            // would survive the replace.
            Assert.Equal("", Regex.Replace(randomized, "gametype (war|dom) map (" + string.Join("|", LowMaps) + ")( |$)", ""));
        }

        [Fact]
        public void FastApplyResetsTheCurrentRotation()
        {
            var server = NewServer(0);
            Rotation(Load(), server);
            // With default settings the current rotation is reset by a command and the dvar is
            // also set to empty.
            Assert.Equal(new[] { "reset sv_mapRotationCurrent" }, server.Commands);
            Assert.Equal("", server.Dvars["sv_mapRotationCurrent"]);

            server = NewServer(0);
            Rotation(Load(json => json["fastApply"] = false), server);
            Assert.Empty(server.Commands);
            Assert.False(server.Dvars.ContainsKey("sv_mapRotationCurrent"));
        }

        [Fact]
        public void LostConnectionOrEmptyPoolMakesTheNextCheckWrite()
        {
            var plugin = Load(Listed);
            var server = NewServer(0);
            Rotation(plugin, server);
            // Same level and no lost connection, so the map change does not rewrite.
            Assert.Null(Rotation(plugin, server, GameEvent.EventType.MapChange));
            foreach (var type in new[] { GameEvent.EventType.ConnectionLost, GameEvent.EventType.ConnectionRestored })
            {
                Rotation(plugin, server, type);
                // After either connection event the next map change rewrites the full low
                // rotation.
                Assert.Equal(LowListed("gametype {0} map {1} "), Rotation(plugin, server, GameEvent.EventType.MapChange));
            }

            plugin = Load(json =>
            {
                Listed(json);
                json["MapPools"][EndPoint.ToString()]["LowPlayerPool"] = new JsonArray();
            });
            server = NewServer(0);
            Assert.Null(Rotation(plugin, server));
            Assert.Null(Rotation(plugin, server, GameEvent.EventType.MapChange));
            // Both the start and the map change find the pool empty and each logs once.
            Assert.Equal(2, Regex.Matches(console.ToString(), "Can not set new maprotation").Count);

            // Randomized: a game type with no maps is left out, and a pool with none writes nothing.
            plugin = Load(json => json["MapPools"][EndPoint.ToString()]["LowPlayerPool"] = JsonNode.Parse("[{\"Abbreviation\":\"sd\",\"Maps\":[]},{\"Abbreviation\":\"war\",\"Maps\":[\"mp_rust\"]}]"));
            // The sd entry with no maps is dropped, leaving only war on mp_rust.
            Assert.Equal("", Regex.Replace(Rotation(plugin, NewServer(0)), "gametype war map mp_rust( |$)", ""));
            plugin = Load(json => json["MapPools"][EndPoint.ToString()]["LowPlayerPool"] = JsonNode.Parse("[{\"Abbreviation\":\"sd\",\"Maps\":[]}]"));
            Assert.Null(Rotation(plugin, NewServer(0)));
        }
    }
}
