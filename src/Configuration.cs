/*
 * Holds the plugin's settings and builds their defaults. Generate fills every property with
 * starting values and returns the same instance, which the plugin saves when no stored
 * configuration exists. MapPools is looked up by a server's EndPoint, and the plugin ignores any
 * server without an entry. The player-count thresholds choose among a server's three pools. Format
 * and maxDvarLength shape the rotation string built from the chosen pool.
 */
using SharedLibraryCore.Interfaces;
using static SharedLibraryCore.Server;
using System.Collections.Generic;

namespace DynamicMapReservoir
{
    class Configuration : IBaseConfiguration
    {
        /// <summary>
        /// Global thresholds, used for any server whose pool entry has no PlayerCountOverrides. A
        /// count up to Medium picks the low pool, a count up to High picks the medium pool, and a
        /// count above High picks the high pool.
        /// </summary>
        public PlayerCount PlayerCount { get; set; }
        /// <summary>
        /// Keyed by the same long value as Server.EndPoint; the plugin only acts on servers found
        /// here.
        /// </summary>
        public Dictionary<long, ServerMapPools> MapPools { get; set; }
        /// <summary>
        /// When true, the rotation is filled with random picks up to maxDvarLength instead of
        /// listing every map once in order.
        /// </summary>
        public bool RandomizeRotation { get; set; }
        /// <summary>
        /// When true, sv_mapRotationCurrent is also cleared after sv_maprotation is written.
        /// </summary>
        public bool fastApply { get; set; }
        /// <summary>
        /// Per-game template for one rotation entry; {{GameType}} and {{map}} are replaced
        /// literally with a game type abbreviation and a map name.
        /// </summary>
        public Dictionary<Game, string> Format { get; set; }
        /// <summary>
        /// Length cap on the built rotation string; the builder may pass it by up to one entry.
        /// </summary>
        public int maxDvarLength { get; set; }

        public IBaseConfiguration Generate()
        {
            // With these defaults, 0 to 6 connected players select the low pool, 7 to 12 select
            // the medium pool, and 13 or more select the high pool.
            PlayerCount = new PlayerCount()
            {
                Medium = 6,
                High = 12
            };
            RandomizeRotation = true;
            fastApply = true;
            // Each template ends in a space so consecutive entries stay separated, and the builder
            // trims the final string. The double braces are plain text matched by Replace, not
            // interpolation.
            Format = new Dictionary<Game,string>
            {
                {Game.IW4,"gametype {{GameType}} map {{map}} " },
                {Game.T5,"gametype {{GameType}} map {{map}} " },
                {Game.T5M,"exec {{GameType}}.cfg map {{map}} " },
            };
            maxDvarLength = 950; //Configureable only because small rotations can break
            // A single sample server whose low and high pools are identical; a game type needs at
            // least one map to appear in a randomized rotation.
            MapPools = new Dictionary<long, ServerMapPools>
            {
                {12700128960, new ServerMapPools()
                    {
                        LowPlayerPool = new List<GameMod>
                        {
                            new GameMod()
                            {
                                Abbreviation = "war",
                                Maps = new List<string>
                                {
                                    "mp_shipment_long",
                                    "mp_rust",
                                    "mp_nuked",
                                    "mp_shipment",
                                    "mp_rust_long"
                                }
                            },
                            new GameMod()
                            {
                                Abbreviation = "dom",
                                Maps = new List<string>
                                {
                                    "mp_shipment_long",
                                    "mp_rust",
                                    "mp_nuked",
                                    "mp_shipment",
                                    "mp_rust_long"
                                }
                            }
                        },
                        MediumPlayerPool = new List<GameMod>
                        {
                            new GameMod()
                            {
                                Abbreviation = "war",
                                Maps = new List<string>
                                {
                                    "mp_terminal",
                                    "mp_nightshift",
                                    "mp_favela",
                                    "mp_afghan",
                                    "mp_subbase"
                                }
                            },
                            new GameMod()
                            {
                                Abbreviation = "dom",
                                Maps = new List<string>
                                {
                                    "mp_terminal",
                                    "mp_nightshift",
                                    "mp_favela",
                                    "mp_afghan",
                                    "mp_subbase"
                                }
                            }
                        },
                        HighPlayerPool = new List<GameMod>
                        {
                            new GameMod()
                            {
                                Abbreviation = "war",
                                Maps = new List<string>
                                {
                                    "mp_shipment_long",
                                    "mp_rust",
                                    "mp_nuked",
                                    "mp_shipment",
                                    "mp_rust_long"
                                }
                            },
                            new GameMod()
                            {
                                Abbreviation = "dom",
                                Maps = new List<string>
                                {
                                    "mp_shipment_long",
                                    "mp_rust",
                                    "mp_nuked",
                                    "mp_shipment",
                                    "mp_rust_long"
                                }
                            }
                        },
                        PlayerCountOverrides = null
                    }
                }
            };
            // Returning this lets the caller hand the filled instance straight to the
            // configuration handler.
            return this;
        }

        public string Name()
        {
            return "DynamicMapReservoir";
        }

        /// <summary>
        /// Returns the template for game g, or a map-only template when g has no entry, in which
        /// case the game type is left out of each entry.
        /// </summary>
        internal string GetFormat(Game g)
        {
            if (Format.ContainsKey(g))
            {
                return Format[g];
            }
            return "map {{map}} ";
        }
    }
}
