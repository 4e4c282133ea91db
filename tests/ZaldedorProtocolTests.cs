/*
 * Checks ZaldedorProtocol framing and its checksum, then feeds a write signed with GetCheckSum
 * through the emulator.
 */
using Xunit;

namespace RC51Config
{
    public class ZaldedorProtocolTests
    {
        private readonly ZaldedorProtocol zp = new ZaldedorProtocol();

        [Fact]
        public void PacksFramesAndReadsBackTheirData()
        {
            Assert.Equal("REG>OK\r", zp.zaldedorPack("REG", "OK", false));
            // The checksum covers only the data: 0x12 + 0x34 = 0x46, and 0x100 - 0x46 = 0xBA.
            Assert.Equal("REG>1234BA\r", zp.zaldedorPack("REG", "1234", true));
            Assert.Equal("#01W1234BA\r", zp.zaldedorPack("01", "W", "1234", true));
            Assert.Equal("*AABB*#01W1234\r", zp.zaldedorPack("AABB", "01", "W", "1234", false));
            // An empty prefix drops the *...* part.
            Assert.Equal("#01W1234\r", zp.zaldedorPack("", "01", "W", "1234", false));

            Assert.Equal("1234", zp.zaldedorGetData(zp.zaldedorPack("REG", "1234", true), true));
            Assert.Equal("CHECK_SUM_FAIL", zp.zaldedorGetData("REG>1234BB\r", true));
            Assert.Equal("OK", zp.zaldedorGetData("REG>OK", false));
        }

        [Fact]
        public void ChecksumMakesTheByteSumZero()
        {
            // GetCheckSum gives the two's complement of the byte sum, 0x100 - 0x03 = 0xFD, so 01 +
            // 02 + FD ends in a zero byte.
            Assert.Equal("FD", zp.GetCheckSum("0102"));
            Assert.Equal("78", zp.GetCheckSum("004000021234"));
            // Odd-length input gives FF, and TestCheckSum rejects it below.
            Assert.Equal("FF", zp.GetCheckSum("012"));
            Assert.True(zp.TestCheckSum("0102FD"));
            Assert.False(zp.TestCheckSum("0102FE"));
            Assert.False(zp.TestCheckSum("012"));
        }

        [Fact]
        public void EmulatorAcceptsWriteSignedWithGetCheckSum()
        {
            // Address 0x50 lies in writable sector 1, so the read returns the written ABCD.
            string cmd = "00500002ABCD";

            Assert.Equal(new[] { "REG>OK", "ABCD", "" },
                EmulatorTests.Run("RC51", "WREG" + cmd + zp.GetCheckSum(cmd), "RREG00500002"));
        }
    }
}
