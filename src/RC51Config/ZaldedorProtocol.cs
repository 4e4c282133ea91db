/*
 * Builds and parses an ASCII command protocol whose payload is hex text with an optional
 * two-character checksum, the two's complement of the byte sum of the payload's hex pairs. The
 * zaldedorPack overloads frame a command as func '>' data CR or '#' addr func data CR, the last
 * optionally wrapped in '*' mac '*'. zaldedorGetData takes the reply text between the first '>'
 * and the last CR and can verify and strip the checksum. GetCheckSum and TestCheckSum expose the
 * same arithmetic to callers.
 */
namespace RC51Config
{
    using System;
    using System.Text;

    public class ZaldedorProtocol
    {
        /// <summary>
        /// Turns hex text into bytes; each ASCII hex digit becomes one byte.
        /// </summary>
        Encoding encoding = new UTF8Encoding();

        /// <summary>
        /// Nibble-to-digit and back for uppercase hex: 11 maps to 0x42 'B' and 'B' maps back to 11;
        /// lowercase letters are not handled.
        /// </summary>
        private byte _HEX_ASCII(int hex)
        {
            if (hex > 9)
                return (byte)(hex + 0x37);
            else
                return (byte)(hex + 0x30);
        }
        private byte _ASCII_HEX(int ascii)
        {
            if (ascii > '@')
                return (byte)(ascii - 0x37);
            else
                return (byte)(ascii - 0x30);
        }

        /// <summary>
        /// Negates the sum of the first cnt bytes; the byte cast keeps the low eight bits, so bytes
        /// 01 02 give 0xFD.
        /// </summary>
        private byte checkSum(byte[] src, int cnt)
        {
            int i;
            ushort idx;

            i = 0;
            for (idx = 0; idx < cnt; idx++)
            {
                i += src[idx];
            }
            i = ~i + 1;
            return (byte)i;
        }

        /// <summary>
        /// Returns 0 when the hex pairs, checksum included, sum to a multiple of 256, and 0xFF
        /// otherwise, odd-length text included; e.g. "0102FD" sums to 0x100 and passes.
        /// </summary>
        private byte checkSum(string strIn)
        {
            int i;
            int chk = 0;
            byte[] src;

            if (strIn.Length % 2 == 0)
            {
                src = encoding.GetBytes(strIn);
                int tmp;
                i = 0;
                while (i < src.Length)
                {
                    tmp = _ASCII_HEX(src[i++]) << 4;
                    tmp |= _ASCII_HEX(src[i++]);
                    chk += tmp;
                }

                if ((chk % 256) == 0)
                    chk = 0;
                else
                    chk = 0xFF;
            }
            else
                chk = 0xFF;
            return (byte)chk;
        }
        /// <summary>
        /// Odd-length text yields "FF"; otherwise "0102" yields "FD", the same value zaldedorPack
        /// appends.
        /// </summary>
        public string GetCheckSum(string instr)
        {
            if (instr.Length % 2 != 0)
                return "FF";
            byte[] src = new byte[instr.Length / 2];
            for (int i = 0; i < src.Length; i++)
                src[i] = (byte)(_ASCII_HEX(instr[i * 2]) << 4 | _ASCII_HEX(instr[i * 2 + 1]));
            return checkSum(src, src.Length).ToString("X2");
        }
        /// <summary>
        /// true only when the text, checksum included, sums to 0 mod 256.
        /// </summary>
        public bool TestCheckSum(string inDat)
        {
            byte ret;
            ret = checkSum(inDat);
            if (ret == 0)
                return true;
            else
                return false;
        }


        //new zaldedor protocol, with '>'

        public string zaldedorPack(string func, string data, bool addErrCheck)
        {
            int i;
            int chk = 0;
            int tmp;
            byte[] src;

            if (addErrCheck)
            {
                if (data.Length % 2 == 0)
                {
                    src = encoding.GetBytes(data);
                    i = 0;
                    while (i < src.Length)
                    {
                        tmp = _ASCII_HEX(src[i++]) << 4;
                        tmp |= _ASCII_HEX(src[i++]);
                        chk += tmp;
                    }
                    // Masking before and after 0xFF - chk + 1 keeps a zero sum at 00 rather than
                    // 0x100; odd-length data gets the fixed value FF.
                    chk &= 0xFF;
                    chk = 0xFF - chk + 1;
                    chk &= 0xFF;

                }
                else
                {
                    chk = 0xFF;
                }
                data += chk.ToString("X2");
            }
            // Without addErrCheck the data goes out unchanged between '>' and CR.
            string str = func + '>' + data + "\r";
            return str;
        }

        public string zaldedorPack(string addr, string func, string data, bool addErrCheck)
        {
            int i;
            int chk = 0;
            int tmp;
            byte[] src;
            string str;

            if (addErrCheck)
            {
                if (data.Length % 2 == 0)
                {
                    src = encoding.GetBytes(data);
                    i = 0;
                    while (i < src.Length)
                    {
                        tmp = _ASCII_HEX(src[i++]) << 4;
                        tmp |= _ASCII_HEX(src[i++]);
                        chk += tmp;
                    }
                    chk &= 0xFF;
                    chk = 0xFF - chk + 1;
                    chk &= 0xFF;

                }
                else
                {
                    chk = 0xFF;
                }
                // No '>' separator here: the address follows '#' directly, then function, data and
                // checksum.
                str = '#' + addr + func + data + chk.ToString("X2") + "\r";
            }
            else
                str = '#' + addr + func + data + "\r";

            return str;
        }

        //protocol support mac recv
        public string zaldedorPack(string mac, string addr, string func, string data, bool addErrCheck)
        {
            int i;
            int chk = 0;
            int tmp;
            byte[] src;
            string str;

            if (addErrCheck)
            {
                if (data.Length % 2 == 0)
                {
                    src = encoding.GetBytes(data);
                    i = 0;
                    while (i < src.Length)
                    {
                        tmp = _ASCII_HEX(src[i++]) << 4;
                        tmp |= _ASCII_HEX(src[i++]);
                        chk += tmp;
                    }
                    chk &= 0xFF;
                    chk = 0xFF - chk + 1;
                    chk &= 0xFF;

                }
                else
                {
                    chk = 0xFF;
                }
                str = '#' + addr + func + data + chk.ToString("X2") + "\r";
            }
            else
                str = '#' + addr + func + data + "\r";

            // The mac wrapper sits outside the '#' frame and is added unless mac is empty.
            if (mac != "")
                str = '*' + mac + '*' + str;
            return str;
        }

        public string zaldedorGetData(string datapack, bool errCheck)
        {
            // Without a '>' the input comes back unchanged; with '>' but no CR after it,
            // everything after '>' is returned without any checksum test.
            int headPos = datapack.IndexOf('>');
            int tailPos = datapack.LastIndexOf('\r');
            if (headPos != -1)
            {
                if (tailPos != -1 && tailPos > headPos)
                {
                    datapack = datapack.Substring(headPos + 1, tailPos - headPos - 1);
                    if (errCheck)
                    {
                        // The last two characters count as the checksum and are removed only when
                        // the whole payload sums to 0 mod 256.
                        if (checkSum(datapack) == 0)
                        {
                            datapack = datapack.Substring(0, datapack.Length - 2);
                        }
                        else
                            datapack = "CHECK_SUM_FAIL";
                    }
                }
                else
                {
                    datapack = datapack.Substring(headPos + 1);
                }
            }
            return datapack;
        }

    }


}
