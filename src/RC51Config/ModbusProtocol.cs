/*
 * Converts between raw byte buffers and MODBUS_FRAME or MODBUS_TCP_FRAME objects for three Modbus
 * framings: RTU (binary with a CRC-16 trailer), ASCII (':' plus hex text, an LRC byte and CR LF)
 * and TCP (a six-byte big-endian header before the PDU). Each check method validates its framing
 * layer, then hands the bare bytes to GetPDUMaster or GetPDUSlave according to the op mode. The
 * RTU and ASCII pack methods build the PDU with PutPDUMaster or PutPDUSlave and wrap it, while
 * packModbusTCP lays out its PDU itself. Framing failures show up in the frame's err field or as a
 * null return, and the class keeps no state between calls.
 */
using System;
using System.Linq;

namespace RC51Config
{
    public class ModbusProtocol
    {
        public enum MODBUS_EXCEPTION
        {
            NO_ERROR = 0,
            TIMEOUT = 1,
            CHK_ERROR = 2,
            FRAME_ERROR = 3,
            UNKNOW_ERROR = 4
        } ;
        public enum MODBUS_OP_MODE
        {
            MASTER = 0,
            SLAVE = 1,
        } ;
        /// <summary>
        /// Decoded frame record; which fields get filled depends on the op mode and on whether
        /// function is above 0x80.
        /// </summary>
        public class MODBUS_FRAME
        {
            //PDU
            public MODBUS_OP_MODE opMode;
            public int slaveID;
            public int function;
            public int exceptionCode;      //only for respond
            public int startAddress;       //only for respond
            public int quantity;           //only for respond
            public int nBytes;             //for respond and write-multi
            public int checkSum;           //ASCII only
            public int crc16;              //RTU only
            public byte[] rawdata;         //pdu data, data field (without nbytes on respond and write-multi)
            public MODBUS_EXCEPTION err;

            /// <summary>
            /// err starts as UNKNOW_ERROR, so any check method that returns early, e.g. on a CRC
            /// mismatch, hands back a frame that is not NO_ERROR; only a completed GetPDU call sets
            /// NO_ERROR.
            /// </summary>
            public MODBUS_FRAME()
            {
                slaveID = 0;
                function = 0;
                startAddress = 0;
                quantity = 0;
                nBytes = 0;
                rawdata = null;
                err = MODBUS_EXCEPTION.UNKNOW_ERROR;
            }
        };
        /// <summary>
        /// Holds the three header fields read or written big-endian; pdu is created here so
        /// checkModbusTCP can fill it by reference.
        /// </summary>
        public class MODBUS_TCP_FRAME
        {
            //TCP
            public int transID;
            public int protocolID;
            public int length;

            public MODBUS_FRAME pdu;
            public MODBUS_TCP_FRAME()
            {
                pdu = new MODBUS_FRAME();
                pdu.rawdata = null;
                pdu.err = MODBUS_EXCEPTION.UNKNOW_ERROR;
            }
        }
        // >>>>  for modbus RTU and  modbus ascii <<<<
        private void GetPDUMaster(ref MODBUS_FRAME mframe, ref byte[] inBuff)
        {
            // Reads a fixed six-byte layout (ID, function, big-endian start and quantity), so
            // inBuff must hold at least six bytes; rawdata keeps the whole buffer, including any
            // checksum trailer the caller left in it.
            mframe.slaveID = inBuff[0];
            mframe.function = inBuff[1];
            mframe.startAddress = inBuff[2] * 256 + inBuff[3];
            mframe.quantity = inBuff[4] * 256 + inBuff[5];
            mframe.rawdata = inBuff;
            mframe.err = MODBUS_EXCEPTION.NO_ERROR;
        }
        private byte[] PutPDUMaster(MODBUS_FRAME mframe)
        {
            byte[] node = null;
            // Function codes above 0x80 produce the three-byte exception form; 0x80 itself takes
            // the data branch.
            if (mframe.function > 0x80)
            {
                node = new byte[3];
                node[0] = (byte)mframe.slaveID;
                node[1] = (byte)mframe.function;
                node[2] = (byte)mframe.exceptionCode;
            }
            else
            {
                // Data form: ID, function, a byte count, then nBytes bytes copied from rawdata,
                // which must hold at least nBytes.
                node = new byte[3 + mframe.nBytes];
                int i = 0;
                node[i++] = (byte)mframe.slaveID;
                node[i++] = (byte)mframe.function;
                node[i++] = (byte)mframe.nBytes;
                int limit = i + mframe.nBytes;
                int cnt = 0;
                while (i < limit)
                {
                    node[i++] = mframe.rawdata[cnt];
                    cnt++;
                }
            }
            return node;
        }
        private void GetPDUSlave(ref MODBUS_FRAME mframe, ref byte[] inBuff)
        {
            mframe.slaveID = inBuff[0];
            mframe.function = inBuff[1];
            // Exception replies read only ID, function and code, so three bytes suffice; otherwise
            // seven bytes are read, the seventh as nBytes.
            if (mframe.function > 0x80)
            {
                mframe.exceptionCode = inBuff[2];
            }
            else
            {
                mframe.startAddress = inBuff[2] * 256 + inBuff[3];
                mframe.quantity = inBuff[4] * 256 + inBuff[5];
                mframe.nBytes = inBuff[6];
            }
            mframe.rawdata = inBuff;
            mframe.err = MODBUS_EXCEPTION.NO_ERROR;
        }
        private byte[] PutPDUSlave(MODBUS_FRAME mframe)
        {
            // Always six bytes: ID, function, then start address and quantity high byte first;
            // rawdata and nBytes are not written.
            byte[] node = new byte[6];
            int i = 0;
            node[i++] = (byte)mframe.slaveID;
            node[i++] = (byte)mframe.function;
            node[i++] = (byte)(mframe.startAddress >> 8);
            node[i++] = (byte)(mframe.startAddress & 0xFF);
            node[i++] = (byte)(mframe.quantity >> 8);
            node[i++] = (byte)(mframe.quantity & 0xFF);
            return node;
        }
        //  >>>> implements modbus RTU  start <<<<      no need to change byte ordering
        private void crcCheck(ref int crc16, byte x)
        {
            ushort tmp;
            // One byte step of the Modbus CRC-16: the byte is XORed into the low half, then eight
            // right shifts, XORing 0xA001 whenever the bit shifted out was 1.
            tmp = (ushort)(crc16 ^ x);
            crc16 &= 0xFF00;
            crc16 |= tmp;
            int i = 0;
            for (; i < 8; i++)
            {
                if ((crc16 & 0x0001) == 1)
                {
                    crc16 >>= 1;
                    crc16 ^= 0xA001;
                }
                else
                {
                    crc16 >>= 1;
                }
            }
        }
        private int crcPack(byte[] ptr, int number)
        {
            int i;
            // 0xFFFF is the Modbus start value; e.g. 01 03 00 00 00 0A gives 0xCDC5, sent as C5
            // CD.
            int crc = 0xFFFF;
            for (i = 0; i < number; i++)
            {
                crcCheck(ref crc, ptr[i]);
            }
            return crc;
        }
        public MODBUS_FRAME checkModbusRTU(MODBUS_OP_MODE opmode, byte[] inBuff)
        {
            MODBUS_FRAME mframe = new MODBUS_FRAME();
            int cnt = 0;

            // Anything shorter than the two CRC bytes returns the default frame with err
            // UNKNOW_ERROR.
            if (inBuff == null || inBuff.Length < 2)
            {
                return mframe;
            }
            // The CRC covers everything but the last two bytes, which must hold it low byte first;
            // a mismatch also leaves err at UNKNOW_ERROR.
            cnt = inBuff.Length - 2;
            int crc = crcPack(inBuff, cnt);
            if (inBuff[cnt] != (crc & 0xFF))
            {
                return mframe;
            }
            cnt += 1;
            if (inBuff[cnt] != (crc >> 8))
            {
                return mframe;
            }
            if (opmode == MODBUS_OP_MODE.MASTER)
            {
                // The CRC bytes stay in the buffer passed on, so rawdata ends with them.
                GetPDUMaster(ref mframe, ref inBuff);
            }
            else
            {
                GetPDUSlave(ref mframe, ref inBuff);
            }
            return mframe;
        }
        public byte[] packModbusRTU(MODBUS_OP_MODE opmode, MODBUS_FRAME mframe)
        {
            byte[] node = null;
            if (mframe == null)
            {
                return null;
            }
            if (opmode == MODBUS_OP_MODE.MASTER)
            {
                node = PutPDUMaster(mframe);
            }
            else
            {
                node = PutPDUSlave(mframe);
            }
            // Stores the CRC in mframe as a side effect and appends it low byte first, the order
            // checkModbusRTU expects.
            mframe.crc16 = crcPack(node, node.Length);
            System.Array.Resize<byte>(ref node, node.Length + 2);
            node[node.Length - 1] = (byte)(mframe.crc16 >> 8);
            node[node.Length - 2] = (byte)(mframe.crc16 & 0xFF);
            return node;
        }
        // >>>>  implements modbus RTU  end <<<<

        private byte _HEX_ASCII(int hex)
        {
            // Maps a nibble 0–15 to an uppercase hex digit: 10 + 0x37 = 0x41 'A', 3 + 0x30 = '3'.
            if (hex > 9)
                return (byte)(hex + 0x37);
            else
                return (byte)(hex + 0x30);
        }
        private byte _ASCII_HEX(int ascii)
        {
            // Inverse for uppercase digits only: 'A' (0x41) is above '@' and gives 0x41 - 0x37 =
            // 10; lowercase letters do not map to 10–15.
            if (ascii > '@')
                return (byte)(ascii - 0x37);
            else
                return (byte)(ascii - 0x30);
        }
        public MODBUS_FRAME checkModbusASCII(MODBUS_OP_MODE opmode, byte[] inBuff)
        {
            MODBUS_FRAME mframe = new MODBUS_FRAME();
            int n = 0;
            int cs = 0;
            // Null or over-1024-byte input returns with err still UNKNOW_ERROR, while the framing
            // faults below report FRAME_ERROR.
            if (inBuff == null || inBuff.Length > 1024)
            {
                return mframe;
            }
            // n indexes the CR that must precede the final LF; it is computed before the length
            // check but used only after it.
            n = inBuff.Length - 2;
            if (inBuff.Length < 2 || inBuff[0] != ':')
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return mframe;
            }
            if (inBuff[n] != 0x0D)
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return mframe;
            }
            if (inBuff[n + 1] != 0x0A)
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return mframe;
            }
            // (Length - 2) / 2 counts the hex pairs after ':'; e.g. ":01030000000AF2" plus CR LF
            // has length 17, so n = 7 bytes 01 03 00 00 00 0A F2, the last being the LRC.
            n = n / 2;
            ushort i = 0;
            ushort j = 1;
            // Decodes in place: byte i is built from characters 2i+1 and 2i+2, always ahead of i,
            // so no unread text is overwritten, but the caller's array is changed.
            for (; i < n; i++)
            {
                inBuff[i] = (byte)(_ASCII_HEX(inBuff[j++]) << 4);
                inBuff[i] |= _ASCII_HEX(inBuff[j++]);
                cs += inBuff[i];
            }
            // Data bytes plus LRC must sum to 0 mod 256: 0x01 + 0x03 + 0x0A + 0xF2 = 0x100.
            if ((cs & 0xFF) != 0)
            {
                mframe.err = MODBUS_EXCEPTION.CHK_ERROR;
                return mframe;
            }
            // The resized n-byte array passed to the PDU parser still ends with the LRC byte.
            System.Array.Resize<byte>(ref inBuff, n);
            if (opmode == MODBUS_OP_MODE.MASTER)
            {
                GetPDUMaster(ref mframe, ref inBuff);
            }
            else
            {
                GetPDUSlave(ref mframe, ref inBuff);
            }
            return mframe;
        }
        public byte[] packModbusASCII(MODBUS_OP_MODE opmode, MODBUS_FRAME mframe)
        {
            byte[] node = null;
            if (mframe == null)
            {
                return null;
            }
            if (opmode == MODBUS_OP_MODE.MASTER)
            {
                node = PutPDUMaster(mframe);
            }
            else
            {
                node = PutPDUSlave(mframe);
            }
            // Room for ':', two hex characters per byte, two LRC characters and CR LF.
            byte[] st = new byte[1 + node.Length * 2 + 2 + 2];
            int o = 0;
            int i = 0;
            mframe.checkSum = 0;
            st[o++] = (byte)':';
            for (i = 0; i < node.Length; i++)
            {
                st[o++] = _HEX_ASCII(node[i] >> 4);
                st[o++] = _HEX_ASCII(node[i] & 0xF);
                mframe.checkSum += node[i];
            }
            // The LRC is the two's complement of the byte sum: for 01 03 00 00 00 0A the sum 0x0E
            // becomes 0xF2, which checkModbusASCII sums back to 0.
            mframe.checkSum = ~mframe.checkSum + 1;
            mframe.checkSum &= 0xFF;
            st[o++] = _HEX_ASCII(mframe.checkSum >> 4);
            st[o++] = _HEX_ASCII(mframe.checkSum & 0xF);
            st[o++] = 0x0D;
            st[o++] = 0x0A;
            return st;
        }
        public MODBUS_TCP_FRAME checkModbusTCP(MODBUS_OP_MODE opmode, byte[] inbuff)
        {
            MODBUS_TCP_FRAME mtcp = new MODBUS_TCP_FRAME();
            // Transaction ID, protocol ID and length are big-endian; the length must equal exactly
            // the bytes that follow, otherwise err stays UNKNOW_ERROR.
            if (inbuff == null || inbuff.Length < 6)
            {
                return mtcp;
            }
            mtcp.transID = inbuff[0] * 256 + inbuff[1];
            mtcp.protocolID = inbuff[2] * 256 + inbuff[3];
            mtcp.length = inbuff[4] * 256 + inbuff[5];
            if ((inbuff.Length - 6) != mtcp.length)
            {
                return mtcp;
            }
            // Everything after the header, starting with the unit ID that lands in slaveID, goes
            // to the mode's PDU parser.
            byte[] pdu = inbuff.Skip(6).ToArray();
            if (opmode == MODBUS_OP_MODE.MASTER)
            {
                GetPDUMaster(ref mtcp.pdu, ref pdu);
            }
            else
            {
                GetPDUSlave(ref mtcp.pdu, ref pdu);
            }
            return mtcp;
        }
        public byte[] packModbusTCP(MODBUS_TCP_FRAME mtcp)
        {
            byte[] node = null;
            if (mtcp == null)
            {
                return null;
            }
            // Op mode plays no part here; the layout below is fixed.
            if (mtcp.pdu.function > 0x80)
            {
                node = new byte[3];
                node[0] = (byte)mtcp.pdu.slaveID;
                node[1] = (byte)mtcp.pdu.function;
                node[2] = (byte)mtcp.pdu.exceptionCode;
            }
            else
            {
                // Returns null when nBytes exceeds 256 or differs from rawdata's length, so
                // rawdata must be non-null and hold exactly nBytes bytes.
                if (mtcp.pdu.nBytes > 256)
                {
                    return null;
                }
                if (mtcp.pdu.nBytes != mtcp.pdu.rawdata.Length)
                {
                    return null;
                }

                // Seven leading bytes: ID, function, big-endian start and quantity, then the byte
                // count, followed by the data.
                node = new byte[7 + mtcp.pdu.nBytes];
                int i = 0;
                node[i++] = (byte)mtcp.pdu.slaveID;
                node[i++] = (byte)mtcp.pdu.function;
                node[i++] = (byte)(mtcp.pdu.startAddress >> 8);
                node[i++] = (byte)(mtcp.pdu.startAddress & 0xFF);
                node[i++] = (byte)(mtcp.pdu.quantity >> 8);
                node[i++] = (byte)(mtcp.pdu.quantity & 0xFF);
                node[i++] = (byte)mtcp.pdu.nBytes;
                int limit = i + mtcp.pdu.nBytes;
                int cnt = 0;
                while (i < limit)
                {
                    node[i++] = mtcp.pdu.rawdata[cnt];
                    cnt++;
                }
            }
            // length is overwritten with the PDU size so the header matches the body; transID and
            // protocolID are sent as given.
            mtcp.length = node.Length;
            byte[] head = { (byte)(mtcp.transID >> 8), (byte)(mtcp.transID & 0xFF), (byte)(mtcp.protocolID >> 8), (byte)(mtcp.protocolID & 0xFF), (byte)(mtcp.length >> 8), (byte)(mtcp.length & 0xFF) };
            return head.Concat(node).ToArray();
        }
        //  >>>> implements modbus end <<<<      no need to change byte ordering    end
    }
}
