/*
 * Holds one register's size, offset and access table, storing the constructor's arguments as
 * given, the access array by reference.
 */
namespace RC51Config
{
    class REG_STRUCT
    {
        /// <summary>
        /// rc51 register infomation
        /// </summary>
        public REG_STRUCT(int sz, int ofs, int[] acctb)
        {
            size = sz;
            offset = ofs;
            access = acctb;
        }
        public int size;
        public int offset;
        public int[] access;
    }
}
