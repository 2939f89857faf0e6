/*
 * Per-server thresholds; when set, both replace the global PlayerCount values.
 */
namespace DynamicMapReservoir
{
    class PlayerCountOverride
    {
        public int Medium { get; set; }
        public int High { get; set; }
    }
}
