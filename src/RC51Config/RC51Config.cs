using System;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace RC51Config {
	internal class rwVREG
	{
		private static int LocateSector(int addr)
		{
			for (int i = 0; i < REG_MAP.REG_SECTOR.Length; i++)
			{
				REG_STRUCT rEG_STRUCT = REG_MAP.REG_SECTOR[i];
				if (addr >= rEG_STRUCT.offset && addr < rEG_STRUCT.offset + rEG_STRUCT.size)
				{
					return i;
				}
			}
			return -1;
		}

		private static void CheckSumVREG(int start, int num, int chksum_addr)
		{
			StringBuilder stringBuilder = new StringBuilder(REGHEX);

			ZaldedorProtocol zaldedorProtocol = new ZaldedorProtocol();
			string text = REGHEX.Substring(start * 2, num * 2);
			string checkSum = zaldedorProtocol.GetCheckSum(text);
			stringBuilder.Remove(start * 2, checkSum.Length);
			stringBuilder.Insert(start * 2, checkSum);
		}

		public static string readVREG(int addr, int size)
		{
			string text = "";

			if (addr < 0 || size < 0 || (addr + size) > REG_MAP.REG_END_ADDR)
			{
				return "";
			}

			int num = LocateSector(addr);
			if (num == -1)
			{
				return "";
			}

			int num2 = addr - REG_MAP.REG_SECTOR[num].offset;
			while (size-- > 0)
			{
				if (num >= REG_MAP.REG_SECTOR.Length)
				{
					return "";
				}
				if ((REG_MAP.REG_SECTOR[num].access[num2] & 1) == 1)
				{
					int num3 = (REG_MAP.REG_SECTOR[num].offset + num2) * 2;
					if (num3 < 0 || num3 + 2 > REGHEX.Length)
					{
						return "";
					}
					text += REGHEX.Substring(num3, 2);
				}
				else
				{
					text += "00";
				}
				num2++;
				if (num2 == REG_MAP.REG_SECTOR[num].size)
				{
					num++;
					num2 = 0;
				}
			}
			return text;
		}

		public static void writeVREG(int addr, int size, string dat)
		{
			StringBuilder stringBuilder = new StringBuilder(REGHEX);
			int i,j;
			int num4 = 0;

			if (addr < 0 || size < 0 || (addr + size) > REG_MAP.REG_END_ADDR)
			{
				return;
			}

			if (dat == null || dat.Length < size * 2)
			{
				return;
			}

			i = LocateSector(addr);
			if (i == -1)
			{
				return;
			}
    
			j = addr - REG_MAP.REG_SECTOR[i].offset;

			while (size-- > 0)
			{
				string value = dat.Substring(num4, 2);

				if (i >= REG_MAP.REG_SECTOR.Length)
				{
					return;
				}

				if ((REG_MAP.REG_SECTOR[i].access[j] & 2) == 2)
				{
					int num6 = (REG_MAP.REG_SECTOR[i].offset + j) * 2;
					if (num6 < 0 || num6 + 2 > stringBuilder.Length)
					{
						return;
					}
					stringBuilder.Remove(num6, 2);
					stringBuilder.Insert(num6, value);
				}

				j++;
				num4 += 2;

				if (j == REG_MAP.REG_SECTOR[i].size)
				{
					i++;
					j = 0;
				}
			}

			REGHEX = stringBuilder.ToString();
		}

		public static void SetModel(string strModel)
		{
			StringBuilder stringBuilder = new StringBuilder(REGHEX);
			string text = "52433531";
			string text2 = "31";

			string text3 = strModel;

			if (text3 != null && text3 == "RC52")
			{
				text = "52433532";
				text2 = "32";
			}

			stringBuilder.Remove(0, text.Length);
			stringBuilder.Insert(0, text);

			stringBuilder.Remove(124, text2.Length);
			stringBuilder.Insert(124, text2);

			REGHEX = stringBuilder.ToString();
		}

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
			int num;
			int num2;
			
			ZaldedorProtocol zaldedorProtocol = new ZaldedorProtocol();

			if (inpCmd.Length == 12)
			{
				num = Convert.ToInt32(inpCmd.Substring(4, 4), 16);
				num2 = Convert.ToInt32(inpCmd.Substring(8, 4), 16);
				WisPtc.resp = rwVREG.readVREG(num, num2);
				return;
			}
			WisPtc.resp = zaldedorProtocol.zaldedorPack("ERR", "6", false);
		}

		public static void wregCmd(string inpCmd)
		{
			int num;
			int num2;

			ZaldedorProtocol zaldedorProtocol = new ZaldedorProtocol();

			if (inpCmd.Length > 16)
			{
				num = Convert.ToInt32(inpCmd.Substring(4, 4), 16);
				num2 = Convert.ToInt32(inpCmd.Substring(8, 4), 16);

				if (inpCmd.Length == 14 + num2 * 2)
				{
					if (zaldedorProtocol.TestCheckSum(inpCmd.Substring(4)))
					{
						inpCmd = inpCmd.Substring(12, num2 * 2);
						rwVREG.writeVREG(num, num2, inpCmd);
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
