using System;
using System.Linq;

namespace RC51Config
{
    class Program
    {
        /// <summary>
        /// emulated rc51: answers each command line of standard input with one line
        /// </summary>
        public static void Main(string[] args)
        {
            rwVREG.REGHEX = string.Concat(Enumerable.Repeat("00", REG_MAP.REG_END_ADDR));
            rwVREG.SetModel(args.Length > 0 ? args[0] : "RC51");
            // Runs after SetModel so the 45 overwrites the model letter at byte 62; in the other
            // order the letter would stay.
            rwVREG.SetEMU();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                WisPtc.wisprotocol(line);
                Console.WriteLine(WisPtc.resp);
            }
        }
    }
}
