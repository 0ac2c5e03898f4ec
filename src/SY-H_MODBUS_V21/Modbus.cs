/*
 * Polls a device over a serial port using fixed 20-byte frames, and keeps its latest readings in
 * shared static structs. Callers queue command codes into gMBSci, either as repeat commands polled
 * in a cycle or as one-shot commands that are dropped once answered or out of retries. Each call
 * to MBRefresh handles any pending reply, and every 16th call also sends the current slot's frame
 * through SciScheduling and SendPduPack. MBDataReceive reads a reply from the port and validates
 * it into rBuff; the next MBRefresh passes it to ReceiveDataProcess, which decodes big-endian
 * fields into g_State, Display and g_Param and marks the slot answered. MBConfig must run first,
 * because sending writes to the port it stores, and sciLock keeps scheduling out while a reply is
 * being read or parsed.
 */
using System;
using System.IO.Ports;

namespace 电机控制软件
{
	public class Modbus
	{
		/// <summary>
		/// Command codes placed in byte 2 of each frame; read requests send a zero payload, and
		/// write commands carry values taken from the shared structs.
		/// </summary>
		public const byte MB_WRITE_MODE = 32;

		public const byte MB_WRITE_ADDRESS = 33;

		public const byte MB_WRITE_POWER = 34;

		public const byte MB_READ_STATE = 35;

		public const byte MB_READ_INFO = 36;

		public const byte MB_READ_SYSTEM = 37;

		public const byte MB_WRITE_SYSTEM = 38;

		public const byte MB_READ_M = 39;

		public const byte MB_WRITE_M = 40;

		public const byte MB_READ_DISPLAY1 = 41;

		public const byte MB_READ_DISPLAY2 = 42;

		public const byte MB_READ_DISPLAY3 = 43;

		public const byte MB_WRITE_DISPLAY = 44;

		public const byte MB_READ_M0 = 45;

		public const byte MB_WRITE_M0 = 46;

		public const byte MB_READ_M1 = 47;

		public const byte MB_WRITE_M1 = 48;

		public const byte MB_READ_M2 = 49;

		public const byte MB_WRITE_M2 = 50;

		public const byte MB_READ_M3 = 51;

		public const byte MB_WRITE_M3 = 52;

		public const byte MB_READ_M4 = 53;

		public const byte MB_WRITE_M4 = 54;

		public const byte MB_WRITE_PROTECT = 80;

		public const byte MB_WRITE_ZERO = 96;

		public const byte MB_WRITE_RESET = 97;

		/// <summary>
		/// Size of the raw receive buffer; a burst larger than this is drained and discarded by
		/// MBDataReceive.
		/// </summary>
		private const int MB_MAX_LENGTH = 120;

		/// <summary>
		/// Number of command slots in gMBSci; slots below rtCount hold repeat commands and the rest
		/// hold one-shot commands.
		/// </summary>
		private const int MB_SCI_MAX_COUNT = 15;

		/// <summary>
		/// Attempts made for one slot before the scheduler moves on without an answer.
		/// </summary>
		private const int MB_MAX_REPEAT_COUNT = 5;

		/// <summary>
		/// Set while received bytes are read or parsed; while true, MBRefresh returns 0 and
		/// SciScheduling neither advances nor builds a frame.
		/// </summary>
		private static volatile bool sciLock = false;

		/// <summary>
		/// Raw bytes read from the port; they reach rBuff only after the node, length and checksum
		/// tests pass.
		/// </summary>
		private static volatile byte[] buff = new byte[Modbus.MB_MAX_LENGTH];

		private static volatile int buffLen = 0;

		/// <summary>
		/// Validated 20-byte reply waiting for MBQuickRefresh; null means none is pending, and it
		/// is cleared once parsed or when the scheduler moves to another slot.
		/// </summary>
		private static volatile byte[] rBuff = null;

		/// <summary>
		/// Frame built by the last scheduling pass, or null when the current slot had nothing to
		/// send.
		/// </summary>
		private static volatile byte[] wBuff = null;

		/// <summary>
		/// Shared command queue: 15 empty slots, no repeat commands, slot 0 current and a limit of
		/// 5 attempts per slot.
		/// </summary>
		public static Modbus.MBSci gMBSci = new Modbus.MBSci
		{
			cmd = new Modbus.MBCmd[Modbus.MB_SCI_MAX_COUNT],
			index = 0,
			maxRepeatCount = Modbus.MB_MAX_REPEAT_COUNT,
			rtCount = 0,
			count = 0
		};

		/// <summary>
		/// Port stored by MBConfig; MBSchedRefresh writes to it without a null check, so MBConfig
		/// must run before MBRefresh sends anything.
		/// </summary>
		private static SerialPort comm = null;

		/// <summary>
		/// Divider for MBRefresh: it counts 1 to 16, and on the 16th call a frame is sent and the
		/// count resets.
		/// </summary>
		private static int mbRefreshTime = 0;

		/// <summary>
		/// Live readings decoded from DISPLAY1 and DISPLAY3 replies; its OVP, OCP, Vset, Iset and T
		/// also form the payload of MB_WRITE_DISPLAY.
		/// </summary>
		public static Modbus._typedef_disp Display;

		/// <summary>
		/// M holds five sets that MB_READ_M0..M4 fill and MB_WRITE_M0..M4 send; Address goes into
		/// byte 1 of every outgoing frame.
		/// </summary>
		public static Modbus.PARAM_T g_Param = new Modbus.PARAM_T
		{
			M = new Modbus._typedef_para[5]
		};

		/// <summary>
		/// Filled by MB_READ_STATE and MB_READ_M replies; writeremote, writeonOff and M are also
		/// the bytes sent by the matching write commands.
		/// </summary>
		public static Modbus._typedef_state g_State;

		public static int cmd_delay = 0;

		/// <summary>
		/// The 25 command codes that MBAddRepeatCmd accepts; MB_WRITE_DISPLAY (44) is absent, so it
		/// can only be queued as a one-shot command.
		/// </summary>
		public static volatile Modbus.OPTable[] MBDataTable = new Modbus.OPTable[]
		{
			new Modbus.OPTable
			{
				cmd = 32,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 33,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 34,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 35,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 36,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 37,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 38,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 39,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 40,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 41,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 42,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 43,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 45,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 46,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 47,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 48,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 49,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 50,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 51,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 52,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 53,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 54,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 80,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 96,
				ob = new byte[20]
			},
			new Modbus.OPTable
			{
				cmd = 97,
				ob = new byte[20]
			}
		};

		/// <summary>
		/// Written as byte 0 of each sent frame; a reply is accepted only if its byte 0 equals this
		/// value.
		/// </summary>
		public static byte gNode = 170;

		public static ushort gBaud = 9600;

		/// <summary>
		/// Sums the first len bytes and keeps the low 8 bits. Example: node 170, address 0, command
		/// 35 and a zero payload sum to 205, which becomes byte 19.
		/// </summary>
		private static byte BCC_CheckSum(byte[] buf, int len)
		{
			int num = 0;
			for (int i = 0; i < len; i++)
			{
				num += buf[i];
			}
			return (byte)(num % 256);
		}

		/// <summary>
		/// Returns the matching entry's cmd boxed as an object, or null when the code is not in
		/// MBDataTable; callers use only the null test.
		/// </summary>
		private static object GetAddressValue(byte cmd)
		{
			int i = 0;
			while (i < Modbus.MBDataTable.Length)
			{
				if (Modbus.MBDataTable[i].cmd == cmd)
				{
					return Modbus.MBDataTable[i].cmd;
				}
				i++;
			}
			return null;
		}

		/// <summary>
		/// Copies the first 20 bytes of data into the matching entry's ob and returns boxed true,
		/// or null when no entry matches; data shorter than 20 bytes makes Array.Copy throw.
		/// </summary>
		private static object SetAddressValue(byte cmd, byte[] data)
		{
			int i = 0;
			while (i < Modbus.MBDataTable.Length)
			{
				if (Modbus.MBDataTable[i].cmd == cmd)
				{
					Array.Copy(data, Modbus.MBDataTable[i].ob, 20);
					return true;
				}
				i++;
			}
			return null;
		}

		/// <summary>
		/// Receive-side checksum. The % 65535 never takes effect for a 19-byte frame, whose sum is
		/// at most 19 × 255 = 4845, so the result equals BCC_CheckSum's sum mod 256.
		/// </summary>
		private static byte SumCheck(byte[] bs, int length)
		{
			int num = 0;
			for (int i = 0; i < length; i++)
			{
				num = (num + bs[i]) % 65535;
			}
			return (byte)(num & 255);
		}

		/// <summary>
		/// Frame layout: node, g_Param.Address, command, 16 payload bytes, then a checksum over
		/// bytes 0 to 18; data must hold at least 16 bytes.
		/// </summary>
		private static byte[] SendFramePack(byte node, byte[] data, byte cmd)
		{
			byte[] array = new byte[20];
			array[0] = node;
			array[1] = Modbus.g_Param.Address;
			array[2] = cmd;
			Array.Copy(data, 0, array, 3, 16);
			array[19] = Modbus.BCC_CheckSum(array, 19);
			return array;
		}

		/// <summary>
		/// Fills a zeroed 16-byte payload from the shared structs according to the slot's command,
		/// then wraps it with SendFramePack. Codes with no frame-building case, such as 33, 38, 80
		/// or 0 for an empty slot, return null, so nothing is written on that tick although the
		/// attempt still counts.
		/// </summary>
		private static byte[] SendPduPack(byte node, Modbus.MBCmd cmd)
		{
			byte[] result = null;
			byte[] array = new byte[16];
			switch (cmd.command)
			{
			case 32:
				array[0] = Modbus.g_State.writeremote;
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			case 33:
			case 38:
				break;
			case 34:
				array[0] = Modbus.g_State.writeonOff;
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			// Read requests send all 16 payload bytes as zero.
			case 35:
			case 36:
			case 37:
			case 39:
			case 41:
			case 42:
			case 43:
			case 45:
			case 47:
			case 49:
			case 51:
			case 53:
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			case 40:
				array[0] = Modbus.g_State.M;
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			// 16-bit values go high byte first, then T as four bytes from most to least
			// significant; for example, OVP 0x1234 gives the bytes 0x12, 0x34.
			case 44:
				array[0] = (byte)(Modbus.Display.OVP >> 8);
				array[1] = (byte)(Modbus.Display.OVP & 255);
				array[2] = (byte)(Modbus.Display.OCP >> 8);
				array[3] = (byte)(Modbus.Display.OCP & 255);
				array[4] = (byte)(Modbus.Display.Vset >> 8);
				array[5] = (byte)(Modbus.Display.Vset & 255);
				array[6] = (byte)(Modbus.Display.Iset >> 8);
				array[7] = (byte)(Modbus.Display.Iset & 255);
				array[8] = (byte)(Modbus.Display.T >> 24);
				array[9] = (byte)(Modbus.Display.T >> 16 & 255);
				array[10] = (byte)(Modbus.Display.T >> 8 & 255);
				array[11] = (byte)(Modbus.Display.T & 255);
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			// Each WRITE_Mn packs set n of g_Param.M in the wire order OVP, OCP, Vset, Iset, which
			// differs from the struct's field order; bytes 8 to 15 stay zero.
			case 46:
				array[0] = (byte)(Modbus.g_Param.M[0].OVP >> 8);
				array[1] = (byte)(Modbus.g_Param.M[0].OVP & 255);
				array[2] = (byte)(Modbus.g_Param.M[0].OCP >> 8);
				array[3] = (byte)(Modbus.g_Param.M[0].OCP & 255);
				array[4] = (byte)(Modbus.g_Param.M[0].Vset >> 8);
				array[5] = (byte)(Modbus.g_Param.M[0].Vset & 255);
				array[6] = (byte)(Modbus.g_Param.M[0].Iset >> 8);
				array[7] = (byte)(Modbus.g_Param.M[0].Iset & 255);
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			case 48:
				array[0] = (byte)(Modbus.g_Param.M[1].OVP >> 8);
				array[1] = (byte)(Modbus.g_Param.M[1].OVP & 255);
				array[2] = (byte)(Modbus.g_Param.M[1].OCP >> 8);
				array[3] = (byte)(Modbus.g_Param.M[1].OCP & 255);
				array[4] = (byte)(Modbus.g_Param.M[1].Vset >> 8);
				array[5] = (byte)(Modbus.g_Param.M[1].Vset & 255);
				array[6] = (byte)(Modbus.g_Param.M[1].Iset >> 8);
				array[7] = (byte)(Modbus.g_Param.M[1].Iset & 255);
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			case 50:
				array[0] = (byte)(Modbus.g_Param.M[2].OVP >> 8);
				array[1] = (byte)(Modbus.g_Param.M[2].OVP & 255);
				array[2] = (byte)(Modbus.g_Param.M[2].OCP >> 8);
				array[3] = (byte)(Modbus.g_Param.M[2].OCP & 255);
				array[4] = (byte)(Modbus.g_Param.M[2].Vset >> 8);
				array[5] = (byte)(Modbus.g_Param.M[2].Vset & 255);
				array[6] = (byte)(Modbus.g_Param.M[2].Iset >> 8);
				array[7] = (byte)(Modbus.g_Param.M[2].Iset & 255);
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			case 52:
				array[0] = (byte)(Modbus.g_Param.M[3].OVP >> 8);
				array[1] = (byte)(Modbus.g_Param.M[3].OVP & 255);
				array[2] = (byte)(Modbus.g_Param.M[3].OCP >> 8);
				array[3] = (byte)(Modbus.g_Param.M[3].OCP & 255);
				array[4] = (byte)(Modbus.g_Param.M[3].Vset >> 8);
				array[5] = (byte)(Modbus.g_Param.M[3].Vset & 255);
				array[6] = (byte)(Modbus.g_Param.M[3].Iset >> 8);
				array[7] = (byte)(Modbus.g_Param.M[3].Iset & 255);
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			case 54:
				array[0] = (byte)(Modbus.g_Param.M[4].OVP >> 8);
				array[1] = (byte)(Modbus.g_Param.M[4].OVP & 255);
				array[2] = (byte)(Modbus.g_Param.M[4].OCP >> 8);
				array[3] = (byte)(Modbus.g_Param.M[4].OCP & 255);
				array[4] = (byte)(Modbus.g_Param.M[4].Vset >> 8);
				array[5] = (byte)(Modbus.g_Param.M[4].Vset & 255);
				array[6] = (byte)(Modbus.g_Param.M[4].Iset >> 8);
				array[7] = (byte)(Modbus.g_Param.M[4].Iset & 255);
				result = Modbus.SendFramePack(node, array, cmd.command);
				break;
			// Zero and reset both send 1 in the first payload byte; any other unmatched code
			// leaves result null.
			default:
				if (cmd.command == 96)
				{
					array[0] = 1;
					result = Modbus.SendFramePack(node, array, cmd.command);
				}
				else if (cmd.command == 97)
				{
					array[0] = 1;
					result = Modbus.SendFramePack(node, array, cmd.command);
				}
				break;
			}
			return result;
		}

		/// <summary>
		/// Decodes a reply by its own command byte, buff[2], and does not read cmd; it returns true
		/// only for codes it recognises. Multi-byte fields are big-endian: the bytes 0x01, 0x2C
		/// give 300. The length test only rejects very short arrays; MBDataReceive supplies 20
		/// bytes, which covers the highest index read, 16.
		/// </summary>
		private static bool ReceiveDataProcess(byte[] buff, byte cmd)
		{
			bool result;
			if (buff == null)
			{
				result = false;
			}
			else if (buff.Length < 5)
			{
				result = false;
			}
			else
			{
				result = true;
				switch (buff[2])
				{
				case Modbus.MB_READ_STATE:
					Modbus.g_State.Onoff = buff[3];
					Modbus.g_State.CV_CC = buff[4];
					Modbus.g_State.Fault_State = buff[5];
					break;
				case Modbus.MB_READ_M:
					Modbus.g_State.M = buff[3];
					break;
				case Modbus.MB_READ_DISPLAY1:
					Modbus.Display.Vin = (ushort)buff[3];
					Modbus.Display.Vin = (ushort)((int)(Modbus.Display.Vin << 8) + buff[4]);
					Modbus.Display.Vout = (ushort)buff[5];
					Modbus.Display.Vout = (ushort)((int)(Modbus.Display.Vout << 8) + buff[6]);
					Modbus.Display.Iout = (ushort)buff[7];
					Modbus.Display.Iout = (ushort)((int)(Modbus.Display.Iout << 8) + buff[8]);
					// Example: buff[9..12] = 0, 1, 0, 0 gives W = 65536.
					Modbus.Display.W = (uint)((uint)(buff[9] << 24) + (buff[10] << 16) + (buff[11] << 8) + (int)buff[12]);
					break;
				case Modbus.MB_READ_DISPLAY3:
					Modbus.Display.OVP = (ushort)buff[3];
					Modbus.Display.OVP = (ushort)((int)(Modbus.Display.OVP << 8) + buff[4]);
					Modbus.Display.OCP = (ushort)buff[5];
					Modbus.Display.OCP = (ushort)((int)(Modbus.Display.OCP << 8) + buff[6]);
					Modbus.Display.Vset = (ushort)buff[7];
					Modbus.Display.Vset = (ushort)((int)(Modbus.Display.Vset << 8) + buff[8]);
					Modbus.Display.Iset = (ushort)buff[9];
					Modbus.Display.Iset = (ushort)((int)(Modbus.Display.Iset << 8) + buff[10]);
					// T is signed: a first byte of 0x80 or more makes it negative, because the
					// shift is done in int.
					Modbus.Display.T = (buff[11] << 24) + (buff[12] << 16) + (buff[13] << 8) + buff[14];
					// Bytes 15 and 16 of this reply also carry g_Param.V_Low.
					Modbus.g_Param.V_Low = (ushort)buff[15];
					Modbus.g_Param.V_Low = (ushort)((int)(Modbus.g_Param.V_Low << 8) + buff[16]);
					break;
				case Modbus.MB_READ_M0:
					Modbus.g_Param.M[0].OVP = (ushort)buff[3];
					Modbus.g_Param.M[0].OVP = (ushort)((int)(Modbus.g_Param.M[0].OVP << 8) + buff[4]);
					Modbus.g_Param.M[0].OCP = (ushort)buff[5];
					Modbus.g_Param.M[0].OCP = (ushort)((int)(Modbus.g_Param.M[0].OCP << 8) + buff[6]);
					Modbus.g_Param.M[0].Vset = (ushort)buff[7];
					Modbus.g_Param.M[0].Vset = (ushort)((int)(Modbus.g_Param.M[0].Vset << 8) + buff[8]);
					Modbus.g_Param.M[0].Iset = (ushort)buff[9];
					Modbus.g_Param.M[0].Iset = (ushort)((int)(Modbus.g_Param.M[0].Iset << 8) + buff[10]);
					break;
				case Modbus.MB_READ_M1:
					Modbus.g_Param.M[1].OVP = (ushort)buff[3];
					Modbus.g_Param.M[1].OVP = (ushort)((int)(Modbus.g_Param.M[1].OVP << 8) + buff[4]);
					Modbus.g_Param.M[1].OCP = (ushort)buff[5];
					Modbus.g_Param.M[1].OCP = (ushort)((int)(Modbus.g_Param.M[1].OCP << 8) + buff[6]);
					Modbus.g_Param.M[1].Vset = (ushort)buff[7];
					Modbus.g_Param.M[1].Vset = (ushort)((int)(Modbus.g_Param.M[1].Vset << 8) + buff[8]);
					Modbus.g_Param.M[1].Iset = (ushort)buff[9];
					Modbus.g_Param.M[1].Iset = (ushort)((int)(Modbus.g_Param.M[1].Iset << 8) + buff[10]);
					break;
				case Modbus.MB_READ_M2:
					Modbus.g_Param.M[2].OVP = (ushort)buff[3];
					Modbus.g_Param.M[2].OVP = (ushort)((int)(Modbus.g_Param.M[2].OVP << 8) + buff[4]);
					Modbus.g_Param.M[2].OCP = (ushort)buff[5];
					Modbus.g_Param.M[2].OCP = (ushort)((int)(Modbus.g_Param.M[2].OCP << 8) + buff[6]);
					Modbus.g_Param.M[2].Vset = (ushort)buff[7];
					Modbus.g_Param.M[2].Vset = (ushort)((int)(Modbus.g_Param.M[2].Vset << 8) + buff[8]);
					Modbus.g_Param.M[2].Iset = (ushort)buff[9];
					Modbus.g_Param.M[2].Iset = (ushort)((int)(Modbus.g_Param.M[2].Iset << 8) + buff[10]);
					break;
				case Modbus.MB_READ_M3:
					Modbus.g_Param.M[3].OVP = (ushort)buff[3];
					Modbus.g_Param.M[3].OVP = (ushort)((int)(Modbus.g_Param.M[3].OVP << 8) + buff[4]);
					Modbus.g_Param.M[3].OCP = (ushort)buff[5];
					Modbus.g_Param.M[3].OCP = (ushort)((int)(Modbus.g_Param.M[3].OCP << 8) + buff[6]);
					Modbus.g_Param.M[3].Vset = (ushort)buff[7];
					Modbus.g_Param.M[3].Vset = (ushort)((int)(Modbus.g_Param.M[3].Vset << 8) + buff[8]);
					Modbus.g_Param.M[3].Iset = (ushort)buff[9];
					Modbus.g_Param.M[3].Iset = (ushort)((int)(Modbus.g_Param.M[3].Iset << 8) + buff[10]);
					break;
				case Modbus.MB_READ_M4:
					Modbus.g_Param.M[4].OVP = (ushort)buff[3];
					Modbus.g_Param.M[4].OVP = (ushort)((int)(Modbus.g_Param.M[4].OVP << 8) + buff[4]);
					Modbus.g_Param.M[4].OCP = (ushort)buff[5];
					Modbus.g_Param.M[4].OCP = (ushort)((int)(Modbus.g_Param.M[4].OCP << 8) + buff[6]);
					Modbus.g_Param.M[4].Vset = (ushort)buff[7];
					Modbus.g_Param.M[4].Vset = (ushort)((int)(Modbus.g_Param.M[4].Vset << 8) + buff[8]);
					Modbus.g_Param.M[4].Iset = (ushort)buff[9];
					Modbus.g_Param.M[4].Iset = (ushort)((int)(Modbus.g_Param.M[4].Iset << 8) + buff[10]);
					break;
				// A reply with code 18 succeeds only when its first data byte is 128; other codes,
				// including MB_READ_INFO, MB_READ_SYSTEM and MB_READ_DISPLAY2, fall to default and
				// fail.
				case 18:
					if (buff[3] != 128)
					{
						result = false;
					}
					break;
				default:
					result = false;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Appends cmd at slot rtCount unless it is already among the repeat slots; it stops at 14,
		/// so at least one slot remains for one-shot commands. The new entry replaces whatever slot
		/// rtCount held.
		/// </summary>
		private static void SciAddRepeatCmd(ref Modbus.MBSci sci, byte cmd)
		{
			if (sci.rtCount >= 14)
			{
				return;
			}
			else
			{
				for (int i = 0; i < sci.rtCount; i++)
				{
					if (sci.cmd[i].command == cmd)
					{
						return;
					}
				}
				sci.cmd[sci.rtCount].command = cmd;
				sci.cmd[sci.rtCount].res = 0;
				sci.rtCount++;
			}
		}

		/// <summary>
		/// Puts cmd in the first empty slot at or after rtCount; duplicates are not checked, and
		/// when every slot is taken the command is dropped without notice.
		/// </summary>
		private static void SciAddCmd(ref Modbus.MBSci sci, byte cmd)
		{
			for (int i = sci.rtCount; i < Modbus.MB_SCI_MAX_COUNT; i++)
			{
				if (sci.cmd[i].command == 0)
				{
					// While the scheduler is parked on this empty slot, count keeps climbing.
					// Without this reset, a command added at count 4 would be sent once and then
					// skipped; resetting it gives the command all 5 attempts.
					if (i == sci.index) sci.count = 0;
					sci.cmd[i].command = cmd;
					sci.cmd[i].res = 0;
					break;
				}
			}
		}

		/// <summary>
		/// Only shrinks the repeat range; the codes in those slots stay, and they now lie in the
		/// one-shot range.
		/// </summary>
		private static void SciClearRepeatCmd(ref Modbus.MBSci sci)
		{
			sci.rtCount = 0;
		}

		/// <summary>
		/// Empties only the one-shot slots; repeat slots below rtCount are kept.
		/// </summary>
		private static void SciClearCmd(ref Modbus.MBSci sci)
		{
			for (int i = sci.rtCount; i < Modbus.MB_SCI_MAX_COUNT; i++)
			{
				sci.cmd[i].command = 0;
				sci.cmd[i].res = 0;
			}
		}

		/// <summary>
		/// Drops the current command if it is one-shot, then advances index to the next non-empty
		/// slot, wrapping at 15. With no repeat commands, the search stops at slot 0 even if it is
		/// empty, so an idle queue parks there instead of looping; with repeat commands, slot 0
		/// holds one, so the loop ends.
		/// </summary>
		private static void SciJumpNext(ref Modbus.MBSci sci)
		{
			if (sci.index >= sci.rtCount)
			{
				sci.cmd[sci.index].command = 0;
			}
			do
			{
				sci.index++;
				if (sci.index >= Modbus.MB_SCI_MAX_COUNT)
				{
					sci.index = 0;
					if (sci.rtCount == 0)
					{
						break;
					}
				}
			}
			while (sci.cmd[sci.index].command == 0);
			// The newly current slot starts unanswered.
			sci.cmd[sci.index].res = 0;
		}

		public static void SciSchedulingLock()
		{
			Modbus.sciLock = true;
		}

		public static void SciSchedulingUnlock()
		{
			Modbus.sciLock = false;
		}

		/// <summary>
		/// Runs one send step. Once the current slot is answered or has used maxRepeatCount
		/// attempts, it moves to the next slot; it then rebuilds the frame for the current slot and
		/// counts the attempt. Example: an unanswered command is sent on five ticks, and the sixth
		/// tick moves on.
		/// </summary>
		private static void SciScheduling(ref Modbus.MBSci sci, ref byte[] rBuf, ref byte[] wBuf)
		{
			if (!Modbus.sciLock)
			{
				if (sci.cmd[sci.index].res != 0 || sci.count >= sci.maxRepeatCount)
				{
					sci.count = 0;
					// A reply still pending for the old slot is discarded, so it is not credited
					// to the next one.
					rBuf = null;
					Modbus.SciJumpNext(ref sci);
				}
				wBuf = Modbus.SendPduPack(Modbus.gNode, sci.cmd[sci.index]);
				sci.count++;
			}
		}

		/// <summary>
		/// Parses a pending reply under the lock. On success it marks the current slot answered and
		/// returns that slot's command code, whatever command byte the reply carried; it returns 0
		/// when nothing is pending or parsing fails.
		/// </summary>
		private static byte MBQuickRefresh()
		{
			byte result = 0;
			if (Modbus.rBuff != null)
			{
				Modbus.SciSchedulingLock();
				if (Modbus.ReceiveDataProcess(Modbus.rBuff, Modbus.gMBSci.cmd[Modbus.gMBSci.index].command))
				{
					Modbus.gMBSci.cmd[Modbus.gMBSci.index].res = 1;
					result = Modbus.gMBSci.cmd[Modbus.gMBSci.index].command;
				}
				// The reply is consumed whether or not it parsed, so a bad frame is not parsed
				// again.
				Modbus.rBuff = null;
				Modbus.SciSchedulingUnlock();
			}
			return result;
		}

		/// <summary>
		/// Sends nothing when the slot produced no frame; the fixed count of 20 matches the length
		/// of SendFramePack's frames.
		/// </summary>
		private static void MBSchedRefresh()
		{
			Modbus.SciScheduling(ref Modbus.gMBSci, ref Modbus.rBuff, ref Modbus.wBuff);
			if (Modbus.wBuff != null) Modbus.comm.Write(Modbus.wBuff, 0, 20);
		}

		public static void MBClearCmd()
		{
			Modbus.SciClearCmd(ref Modbus.gMBSci);
		}

		public static void MBClearRepeatCmd()
		{
			Modbus.SciClearRepeatCmd(ref Modbus.gMBSci);
		}

		public static void MBAddRepeatCmd(byte cmd)
		{
			if (Modbus.GetAddressValue(cmd) != null)
			{
				Modbus.SciAddRepeatCmd(ref Modbus.gMBSci, cmd);
			}
		}

		public static void MBAddCmd(byte cmd)
		{
			Modbus.SciAddCmd(ref Modbus.gMBSci, cmd);
		}

		/// <summary>
		/// Resets rtCount before SciClearCmd, so that the clear starts at slot 0 and empties all 15
		/// slots.
		/// </summary>
		public static void MBConfig(SerialPort commx, byte node, ushort baud)
		{
			Modbus.gBaud = baud;
			Modbus.gNode = node;
			Modbus.comm = commx;
			Modbus.SciClearRepeatCmd(ref Modbus.gMBSci);
			Modbus.SciClearCmd(ref Modbus.gMBSci);
		}

		/// <summary>
		/// Holds the lock, waits 20 ms so the rest of a frame can arrive, then reads all available
		/// bytes. A frame is accepted only if it is exactly 20 bytes long, starts with gNode and
		/// its checksum matches byte 19; it is then copied into a new rBuff for MBQuickRefresh.
		/// </summary>
		public static void MBDataReceive()
		{
			if (Modbus.comm != null)
			{
				Modbus.SciSchedulingLock();
				System.Threading.Thread.Sleep(20);
				Modbus.buffLen = Modbus.comm.BytesToRead;
				// More than 120 bytes cannot be one frame, so they are read into a throwaway array
				// to empty the port buffer.
				if (Modbus.buffLen > Modbus.MB_MAX_LENGTH)
				{
					Modbus.comm.Read(new byte[Modbus.buffLen], 0, Modbus.buffLen);
					Modbus.SciSchedulingUnlock();
				}
				else
				{
					Modbus.comm.Read(Modbus.buff, 0, Modbus.buffLen);
					if (Modbus.buff[0] == Modbus.gNode && Modbus.buffLen == 20)
					{
						if (Modbus.SumCheck(Modbus.buff, Modbus.buffLen - 1) == Modbus.buff[19])
						{
							Modbus.rBuff = new byte[Modbus.buffLen];
							Array.Copy(Modbus.buff, Modbus.rBuff, Modbus.buffLen);
						}
					}
					Modbus.SciSchedulingUnlock();
				}
			}
		}

		/// <summary>
		/// Meant to be called repeatedly: returns 0 while locked; otherwise it advances the
		/// divider, sends on every 16th call, and returns the command code of a reply parsed on
		/// this call, or 0.
		/// </summary>
		public static int MBRefresh()
		{
			int result;
			if (Modbus.sciLock)
			{
				result = 0;
			}
			else
			{
				Modbus.mbRefreshTime++;
				if (Modbus.mbRefreshTime > 15)
				{
					Modbus.mbRefreshTime = 0;
					Modbus.MBSchedRefresh();
				}
				result = Modbus.MBQuickRefresh();
			}
			return result;
		}

		/// <summary>
		/// cmd holds the slots, index the current slot, count the attempts made for it,
		/// maxRepeatCount the attempt limit, and rtCount how many leading slots hold repeat
		/// commands.
		/// </summary>
		public struct MBSci
		{
			public volatile Modbus.MBCmd[] cmd;

			public volatile int index;

			public volatile int count;

			public volatile int maxRepeatCount;

			public volatile int rtCount;
		}

		/// <summary>
		/// A command of 0 marks the slot empty; res becomes 1 when a reply parses while this slot
		/// is current.
		/// </summary>
		public struct MBCmd
		{
			public volatile byte command;

			public volatile int res;
		}

		/// <summary>
		/// Of these fields, this class uses only Address, M and V_Low.
		/// </summary>
		public struct PARAM_T
		{
			public uint ParamVer;

			public uint FactorNo;

			public byte Model;

			public byte OpenFlag;

			public byte OnOff_Mode;

			public byte VoiceFlag;

			public byte BackLight;

			public byte LanguageValue;

			public byte Address;

			public byte Interface;

			public byte CallOut_Onoff;

			public byte Window;

			public uint BaudRate;

			public Modbus._typedef_para[] M;

			public ushort V_Low;

			public float T_Over;

			public byte Smartconfig_flag;

			public byte Ch1AttId;

			public byte Ch2AttId;

			public byte[] lwip_ip;
		}

		/// <summary>
		/// Vin, Vout, Iout and W come from DISPLAY1, and OVP, OCP, Vset, Iset and T from DISPLAY3;
		/// this class does not set mWh or mAh.
		/// </summary>
		public struct _typedef_disp
		{
			public ushort Vin;

			public ushort Vout;

			public ushort Iout;

			public ushort Vset;

			public ushort Iset;

			public ushort OVP;

			public ushort OCP;

			public uint W;

			public int T;

			public uint mWh;

			public uint mAh;
		}

		public struct _typedef_para
		{
			public ushort Vset;

			public ushort Iset;

			public ushort OVP;

			public ushort OCP;
		}

		private enum M
		{
			M0,
			M1,
			M2,
			M3,
			M4
		}

		private enum FAULT
		{
			NORMAL,
			OVP,
			OCP,
			OTP,
			LVP
		}

		public struct _typedef_state
		{
			public byte Onoff;

			public byte Check;

			public byte CV_CC;

			public byte Fault_State;

			public byte M;

			public byte Remote;

			public byte Discharge;

			public byte Sue;

			public byte writeonOff;

			public byte writeremote;
		}

		/// <summary>
		/// A command code paired with a 20-byte array that SetAddressValue overwrites.
		/// </summary>
		public struct OPTable
		{
			public volatile int cmd;

			public volatile byte[] ob;
		}
	}
}
