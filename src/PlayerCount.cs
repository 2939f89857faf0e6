/*
 * Global thresholds for choosing a server's low, medium or high pool.
 */
namespace DynamicMapReservoir
{
    class PlayerCount
    {
        public int Medium { get; set; }
        public int High { get; set; }
    }
}
