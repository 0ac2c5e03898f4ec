// Polls the supply's state, group, readings and settings for a few seconds, with on/off switching its output first.
// Run: dotnet run --project examples/Monitor -- /tmp/ttyHOST [on|off]
using System;
using System.IO.Ports;
using System.Threading;
using 电机控制软件;

namespace Monitor
{
	public class Program
	{
		public static void Main(string[] args)
		{
			// The first argument names the port; its 9600 baud matches the rate later given to
			// MBConfig.
			SerialPort port = new SerialPort(args[0], 9600);
			// SerialPort raises DataReceived on a thread of its own, so replies are taken in by
			// MBDataReceive while the loop below polls.
			port.DataReceived += (s, e) => Modbus.MBDataReceive();
			port.Open();
			Modbus.MBConfig(port, 170, 9600);
			// As repeat commands these four reads keep being answered for the whole run.
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_STATE);
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_M);
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_DISPLAY1);
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_DISPLAY3);
			if (args.Length > 1)
			{
				// Any second argument other than "on", "off" included, sends 0.
				Modbus.g_State.writeonOff = (byte)(args[1] == "on" ? 1 : 0);
				Modbus.MBAddCmd(Modbus.MB_WRITE_POWER);
			}
			// 500 rounds with 10 ms sleeps last about five seconds; MBRefresh gives the code of
			// the command just answered, and codes without a case print nothing.
			for (int i = 0; i < 500; i++)
			{
				int code = Modbus.MBRefresh();
				switch (code)
				{
				case Modbus.MB_WRITE_POWER:
					// args[1] exists here, because MB_WRITE_POWER is only queued when a second
					// argument was given.
					Console.WriteLine($"{code} output switched {args[1]}");
					break;
				case Modbus.MB_READ_STATE:
					Console.WriteLine($"{code} state: on/off {Modbus.g_State.Onoff}, CV/CC {Modbus.g_State.CV_CC}, fault {Modbus.g_State.Fault_State}");
					break;
				case Modbus.MB_READ_M:
					Console.WriteLine($"{code} group: M{Modbus.g_State.M}");
					break;
				case Modbus.MB_READ_DISPLAY1:
					Console.WriteLine($"{code} readings: Vin {Modbus.Display.Vin}, Vout {Modbus.Display.Vout}, Iout {Modbus.Display.Iout}, W {Modbus.Display.W}");
					break;
				case Modbus.MB_READ_DISPLAY3:
					Console.WriteLine($"{code} settings: OVP {Modbus.Display.OVP}, OCP {Modbus.Display.OCP}, Vset {Modbus.Display.Vset}, Iset {Modbus.Display.Iset}, T {Modbus.Display.T}, V_Low {Modbus.g_Param.V_Low}");
					break;
				}
				Thread.Sleep(10);
			}
			port.Close();
		}
	}
}
