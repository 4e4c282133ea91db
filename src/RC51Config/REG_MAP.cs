using System.Linq;

namespace RC51Config
{
    /// <summary>
    /// Access bit 1 allows reads and bit 2 writes. Sectors must be contiguous and in address order.
    /// </summary>
    class REG_MAP
    {
        /// <summary>
        /// rc51 register map: sector 0 read only (model name, model letter), sector 1 read/write
        /// </summary>
        public static REG_STRUCT[] REG_SECTOR =
        {
            new REG_STRUCT(64, 0, Enumerable.Repeat(1, 64).ToArray()),
            new REG_STRUCT(64, 64, Enumerable.Repeat(3, 64).ToArray())
        };
        public static int REG_END_ADDR = 128;
    }
}
