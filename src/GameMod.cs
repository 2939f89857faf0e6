/*
 * Describes one game type: its abbreviation, exposed again as ShortName, and its maps.
 */
using System.Collections.Generic;

namespace DynamicMapReservoir
{
    class GameMod
    {
        internal string ShortName { get => Abbreviation; }

        public string Abbreviation { get; set; }
        public List<string> Maps { get; set; }
    }
}
