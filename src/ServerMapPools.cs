/*
 * Three map pools for one server, chosen by player count, plus optional threshold overrides.
 */
using System.Collections.Generic;

namespace DynamicMapReservoir
{
    class ServerMapPools
    {
        public List<GameMod> LowPlayerPool { get; set; }
        public List<GameMod> MediumPlayerPool { get; set; }
        public List<GameMod> HighPlayerPool { get; set; }
        public PlayerCountOverride PlayerCountOverrides { get; set; }
    }
}
