/*
 * Checks Modbus RTU, ASCII and TCP framing: each fact packs a frame, compares its bytes with a
 * fixed encoding, reads it back, then breaks it and checks the reported error.
 */
using System;
using System.Text;
using Xunit;
using static RC51Config.ModbusProtocol;

namespace RC51Config
{
    public class ModbusProtocolTests
    {
        private readonly ModbusProtocol mp = new ModbusProtocol();

        private static MODBUS_FRAME ReadHolding()
        {
            return new MODBUS_FRAME { slaveID = 1, function = 3, startAddress = 0, quantity = 1 };
        }

        [Fact]
        public void RtuFrameCarriesCrcAndReadsBack()
        {
            byte[] frame = mp.packModbusRTU(MODBUS_OP_MODE.SLAVE, ReadHolding());
            // The last two bytes 84 0A are the CRC of the six bytes before them, sent low byte
            // first.
            Assert.Equal("01-03-00-00-00-01-84-0A", BitConverter.ToString(frame));

            MODBUS_FRAME got = mp.checkModbusRTU(MODBUS_OP_MODE.MASTER, frame);
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, got.err);
            Assert.Equal(3, got.function);
            Assert.Equal(1, got.quantity);

            // Changing the address byte leaves the CRC stale, which the RTU check reports as
            // UNKNOW_ERROR rather than CHK_ERROR.
            frame[3] = 9;
            Assert.Equal(MODBUS_EXCEPTION.UNKNOW_ERROR, mp.checkModbusRTU(MODBUS_OP_MODE.MASTER, frame).err);
        }

        [Fact]
        public void AsciiFrameCarriesLrcAndReadsBack()
        {
            byte[] frame = mp.packModbusASCII(MODBUS_OP_MODE.SLAVE, ReadHolding());
            // FB is the LRC: the bytes 01+03+00+00+00+01 sum to 05, and 0x100 - 0x05 = 0xFB.
            Assert.Equal(":010300000001FB\r\n", Encoding.ASCII.GetString(frame));

            MODBUS_FRAME got = mp.checkModbusASCII(MODBUS_OP_MODE.MASTER, frame);
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, got.err);
            Assert.Equal(1, got.slaveID);
            Assert.Equal(1, got.quantity);

            // A wrong LRC gives CHK_ERROR, while a frame without the leading colon or with nothing
            // after it gives FRAME_ERROR.
            Assert.Equal(MODBUS_EXCEPTION.CHK_ERROR,
                mp.checkModbusASCII(MODBUS_OP_MODE.MASTER, Encoding.ASCII.GetBytes(":010300000001FA\r\n")).err);
            Assert.Equal(MODBUS_EXCEPTION.FRAME_ERROR,
                mp.checkModbusASCII(MODBUS_OP_MODE.MASTER, Encoding.ASCII.GetBytes("0010300000001FB\r\n")).err);
            Assert.Equal(MODBUS_EXCEPTION.FRAME_ERROR, mp.checkModbusASCII(MODBUS_OP_MODE.MASTER, new byte[] { (byte)':' }).err);
        }

        [Fact]
        public void TcpFrameCarriesMbapHeaderAndReadsBack()
        {
            MODBUS_TCP_FRAME mtcp = new MODBUS_TCP_FRAME { transID = 7, protocolID = 0 };
            mtcp.pdu = new MODBUS_FRAME { slaveID = 1, function = 0x10, startAddress = 2, quantity = 1, nBytes = 2, rawdata = new byte[] { 0x12, 0x34 } };
            byte[] frame = mp.packModbusTCP(mtcp);
            // packModbusTCP sets length 0009 itself: unit id, function, address, quantity, byte
            // count and data give 1+1+2+2+1+2 bytes, and no CRC follows.
            Assert.Equal("00-07-00-00-00-09-01-10-00-02-00-01-02-12-34", BitConverter.ToString(frame));

            MODBUS_TCP_FRAME got = mp.checkModbusTCP(MODBUS_OP_MODE.SLAVE, frame);
            Assert.Equal(MODBUS_EXCEPTION.NO_ERROR, got.pdu.err);
            Assert.Equal(new[] { 7, 9, 1, 0x10, 2, 1, 2 },
                new[] { got.transID, got.length, got.pdu.slaveID, got.pdu.function, got.pdu.startAddress, got.pdu.quantity, got.pdu.nBytes });

            // A length of 8 no longer matches the bytes that follow, and five bytes cannot hold
            // the header; both give UNKNOW_ERROR.
            frame[5] = 8;
            Assert.Equal(MODBUS_EXCEPTION.UNKNOW_ERROR, mp.checkModbusTCP(MODBUS_OP_MODE.SLAVE, frame).pdu.err);
            Assert.Equal(MODBUS_EXCEPTION.UNKNOW_ERROR, mp.checkModbusTCP(MODBUS_OP_MODE.SLAVE, new byte[] { 0, 7, 0, 0, 0 }).pdu.err);
        }
    }
}
