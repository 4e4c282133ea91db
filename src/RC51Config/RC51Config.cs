/*
 * Keeps a virtual register image in REGHEX as a hex string, two characters per byte, and answers
 * RREG and WREG text commands against it. WisPtc checks a command's length, and for writes its
 * checksum, then calls rwVREG. rwVREG walks the REG_MAP sectors and honours each byte's access
 * flags. The reply or an error packet is left in WisPtc.resp. SetModel, SetVREG and SetEMU patch
 * REGHEX directly by character position and ignore the access flags.
 */
using System;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace RC51Config {
	internal class rwVREG
	{
		/// <summary>
		/// Returns the index of the sector whose range [offset, offset+size) contains addr, or -1
		/// if addr falls in a gap between sectors.
		/// </summary>
		private static int LocateSector(int addr)
		{
			for (int i = 0; i < REG_MAP.REG_SECTOR.Length; i++)
			{
				REG_STRUCT sector = REG_MAP.REG_SECTOR[i];
				if (addr >= sector.offset && addr < sector.offset + sector.size)
				{
					return i;
				}
			}
			return -1;
		}

		private static void CheckSumVREG(int start, int size, int chksum_addr)
		{
			StringBuilder stringBuilder = new StringBuilder(REGHEX);

			ZaldedorProtocol zaldedorProtocol = new ZaldedorProtocol();
			string hex = REGHEX.Substring(start * 2, size * 2);
			string checkSum = zaldedorProtocol.GetCheckSum(hex);
			stringBuilder.Remove(start * 2, checkSum.Length);
			stringBuilder.Insert(start * 2, checkSum);
		}

		/// <summary>
		/// Readable bytes (access bit 1) are copied from REGHEX, and other bytes read as "00". A
		/// read may run into the following sectors. For example, with sectors at offset 0x10 and
		/// 0x14, each of size 4, a read of addr 0x12 with size 4 takes indexes 2 and 3 and then
		/// indexes 0 and 1 of the next sector.
		/// </summary>
		public static string readVREG(int addr, int size)
		{
			string hex = "";

			if (addr < 0 || size < 0 || (addr + size) > REG_MAP.REG_END_ADDR)
			{
				return "";
			}

			int sector = LocateSector(addr);
			if (sector == -1)
			{
				return "";
			}

			int index = addr - REG_MAP.REG_SECTOR[sector].offset;
			while (size-- > 0)
			{
				// A read past the last sector returns "" rather than a partial result.
				if (sector >= REG_MAP.REG_SECTOR.Length)
				{
					return "";
				}
				if ((REG_MAP.REG_SECTOR[sector].access[index] & 1) == 1)
				{
					int hexPos = (REG_MAP.REG_SECTOR[sector].offset + index) * 2;
					if (hexPos < 0 || hexPos + 2 > REGHEX.Length)
					{
						return "";
					}
					hex += REGHEX.Substring(hexPos, 2);
				}
				else
				{
					hex += "00";
				}
				index++;
				if (index == REG_MAP.REG_SECTOR[sector].size)
				{
					sector++;
					index = 0;
				}
			}
			return hex;
		}

		/// <summary>
		/// Works on a copy and commits it to REGHEX only at the end. An early return can still
		/// leave earlier bytes uncommitted. Bytes without write permission (access bit 2) are
		/// skipped but still use up two characters of dat.
		/// </summary>
		public static void writeVREG(int addr, int size, string dat)
		{
			StringBuilder stringBuilder = new StringBuilder(REGHEX);
			int sector,index;
			int datPos = 0;

			if (addr < 0 || size < 0 || (addr + size) > REG_MAP.REG_END_ADDR)
			{
				return;
			}

			if (dat == null || dat.Length < size * 2)
			{
				return;
			}

			sector = LocateSector(addr);
			if (sector == -1)
			{
				return;
			}
    
			index = addr - REG_MAP.REG_SECTOR[sector].offset;

			while (size-- > 0)
			{
				string value = dat.Substring(datPos, 2);

				if (sector >= REG_MAP.REG_SECTOR.Length)
				{
					return;
				}

				if ((REG_MAP.REG_SECTOR[sector].access[index] & 2) == 2)
				{
					int hexPos = (REG_MAP.REG_SECTOR[sector].offset + index) * 2;
					if (hexPos < 0 || hexPos + 2 > stringBuilder.Length)
					{
						return;
					}
					stringBuilder.Remove(hexPos, 2);
					stringBuilder.Insert(hexPos, value);
				}

				index++;
				datPos += 2;

				if (index == REG_MAP.REG_SECTOR[sector].size)
				{
					sector++;
					index = 0;
				}
			}

			REGHEX = stringBuilder.ToString();
		}

		public static void SetModel(string strModel)
		{
			StringBuilder stringBuilder = new StringBuilder(REGHEX);
			string modelHex = "52433531";
			string letterHex = "31";

			if (strModel == "RC52")
			{
				modelHex = "52433532";
				letterHex = "32";
			}

			stringBuilder.Remove(0, modelHex.Length);
			stringBuilder.Insert(0, modelHex);

			stringBuilder.Remove(124, letterHex.Length);
			stringBuilder.Insert(124, letterHex);

			REGHEX = stringBuilder.ToString();
		}

		/// <summary>
		/// Here addr is a character position in REGHEX, not a register address. Position 124 is
		/// therefore register 62.
		/// </summary>
		public static void SetVREG(int addr, string hex)
		{
			StringBuilder stringBuilder = new StringBuilder(REGHEX);

			stringBuilder.Remove(addr, hex.Length);
			stringBuilder.Insert(addr, hex);

			REGHEX = stringBuilder.ToString();
		}

		public static void SetEMU()
		{
			SetVREG(124, "45");
		}

		public static string REGHEX = "";

		
	}

	internal class WisPtc
	{
		public static void rregCmd(string inpCmd)
		{
			int addr;
			int size;
			
			ZaldedorProtocol zaldedorProtocol = new ZaldedorProtocol();

			// A valid command is exactly 12 characters: "RREG", then 4 hex digits of address and 4
			// of size. The reply is raw hex, not a packet.
			if (inpCmd.Length == 12)
			{
				addr = Convert.ToInt32(inpCmd.Substring(4, 4), 16);
				size = Convert.ToInt32(inpCmd.Substring(8, 4), 16);
				WisPtc.resp = rwVREG.readVREG(addr, size);
				return;
			}
			WisPtc.resp = zaldedorProtocol.zaldedorPack("ERR", "6", false);
		}

		public static void wregCmd(string inpCmd)
		{
			int addr;
			int size;

			ZaldedorProtocol zaldedorProtocol = new ZaldedorProtocol();

			if (inpCmd.Length > 16)
			{
				addr = Convert.ToInt32(inpCmd.Substring(4, 4), 16);
				size = Convert.ToInt32(inpCmd.Substring(8, 4), 16);

				// The expected length is 4 (command) + 4 (address) + 4 (size) + data + 2 checksum
				// characters. Together with the earlier "> 16" check, this means size must be at
				// least 2.
				if (inpCmd.Length == 14 + size * 2)
				{
					// The checksum covers everything after the command word, including the
					// trailing checksum.
					if (zaldedorProtocol.TestCheckSum(inpCmd.Substring(4)))
					{
						inpCmd = inpCmd.Substring(12, size * 2);
						rwVREG.writeVREG(addr, size, inpCmd);
						WisPtc.resp = zaldedorProtocol.zaldedorPack("REG", "OK", false);
						return;
					}
					WisPtc.resp = zaldedorProtocol.zaldedorPack("ERR", "5", false);
					return;
				}
				WisPtc.resp = zaldedorProtocol.zaldedorPack("ERR", "6", false);
				return;
			}
			WisPtc.resp = zaldedorProtocol.zaldedorPack("ERR", "6", false);
		}

		public static void wisprotocol(string inpstr)
		{
			// A command that is neither RREG nor WREG leaves resp empty.
			WisPtc.resp = "";

			if (inpstr.StartsWith("RREG"))
			{
				WisPtc.rregCmd(inpstr);
				return;
			}

			if (inpstr.StartsWith("WREG"))
			{
				WisPtc.wregCmd(inpstr);
			}

		}

		public static string resp = "";
	}
}
