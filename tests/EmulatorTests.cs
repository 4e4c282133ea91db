/*
 * Runs the emulator end to end: Run feeds commands to Program.Main through a swapped Console and
 * returns its answer lines, and Main zeroes the registers on each call.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RC51Config
{
    public class EmulatorTests
    {
        // starts the program as a user would, one command a line, and gives its answers
        internal static string[] Run(string model, params string[] commands)
        {
            // Console is process-wide, so finally puts the old streams back even if Main throws.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(string.Join("\n", commands) + "\n"));
                Console.SetOut(output);
                Program.Main(new[] { model });
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            // The newline after the last answer leaves an empty last element.
            return output.ToString().Replace("\r", "").Split('\n');
        }

        [Fact]
        public void EmulatedRC52AnswersReadsAndWrites()
        {
            string[] resp = Run("RC52", "RREG00000004", "RREG003E0001", "WREG00400002123478", "RREG00400002",
                "WREG00000002ABCD86", "RREG00000002");

            // Writing sector 0 is answered REG>OK, yet the read still gives 5243.
            Assert.Equal(new[] { "52433532", "45", "REG>OK", "1234", "REG>OK", "5243", "" }, resp);
        }

        [Fact]
        public void EmulatorRejectsBadCommandsAndReadsAcrossSectors()
        {
            string[] resp = Run("RC51", "RREG00000004", "WREG004000021234BA", "RREG0080", "WREG004000021234",
                "WREG0040000212347800", "RREG007F0002", "WREG00400002123478", "RREG003E0004", "HELLO");

            // RREG007F0002 runs past the 128-byte map and gets an empty line, while RREG003E0004
            // reads across both sectors.
            Assert.Equal(new[] { "52433531", "ERR>5", "ERR>6", "ERR>6", "ERR>6", "", "REG>OK", "45001234", "", "" }, resp);
        }
    }
}
