// Stand-in for the SY-H programmable DC power supply, a device that cannot be had here.
// It plays the supply on the device end of a serial line: each 20-byte frame addressed to it with a good checksum
// gets one 20-byte answer computed from its own state, big-endian at the offsets that Modbus.cs uses.
// Run: dotnet run --project stubs/PowerSupply -- /tmp/ttyPSU
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace PowerSupply
{
	public class Supply
	{
		public const byte Address = 0;

		public const ushort Vin = 2400;

		public const ushort V_Low = 1000;

		public const ushort Load = 8;

		public byte Remote;

		public byte OnOff;

		public byte M;

		public ushort OVP;

		public ushort OCP;

		public ushort Vset;

		public ushort Iset;

		public int T;

		public ushort[,] Preset;

		public double mAh;

		public double mWh;

		private DateTime last = DateTime.Now;

		private SerialPort port = null;

		private List<byte> rx = new List<byte>();

		public Supply()
		{
			this.PowerOn();
		}

		// Volts in 10 mV, amperes in mA, Load in ohms.
		public ushort Vout => (ushort)(this.OnOff == 1 ? this.Vset : 0);

		public ushort Iout => (ushort)Math.Min(this.Vout * 10 / Supply.Load, this.Iset);

		public uint W => (uint)(this.Vout * this.Iout);

		private void PowerOn()
		{
			this.Remote = 0;
			this.OnOff = 0;
			this.M = 0;
			this.OVP = 3300;
			this.OCP = 5100;
			this.Vset = 1200;
			this.Iset = 2000;
			this.T = 0;
			this.Preset = new ushort[5, 4];
			this.mAh = 0;
			this.mWh = 0;
		}

		private static long Get(byte[] f, int at, int n)
		{
			long v = 0;
			for (int i = 0; i < n; i++)
			{
				v = v << 8 | f[at + i];
			}
			return v;
		}

		private static void Put(byte[] r, int at, long v, int n)
		{
			for (int i = 0; i < n; i++)
			{
				r[at + i] = (byte)(v >> 8 * (n - 1 - i));
			}
		}

		private static byte Sum(byte[] f)
		{
			int sum = 0;
			for (int i = 0; i < 19; i++)
			{
				sum += f[i];
			}
			return (byte)sum;
		}

		private static byte[] Seal(byte[] r)
		{
			r[19] = Supply.Sum(r);
			return r;
		}

		// The answer to one request frame, or null where the supply stays silent.
		public byte[] Answer(byte[] f)
		{
			if (f[1] != Supply.Address || Supply.Sum(f) != f[19])
			{
				return null;
			}
			double hours = (DateTime.Now - this.last).TotalHours;
			this.last = DateTime.Now;
			this.mAh += this.Iout * hours;
			this.mWh += this.Vout / 100.0 * this.Iout * hours;
			byte[] r = new byte[20];
			r[0] = f[0];
			r[1] = Supply.Address;
			r[2] = f[2];
			int p = (f[2] - 45) / 2;
			switch (f[2])
			{
			case 35:
				r[3] = this.OnOff;
				r[4] = (byte)(this.Vout * 10 / Supply.Load > this.Iset ? 1 : 0);
				return Supply.Seal(r);
			case 39:
				r[3] = this.M;
				return Supply.Seal(r);
			case 41:
				Supply.Put(r, 3, Supply.Vin, 2);
				Supply.Put(r, 5, this.Vout, 2);
				Supply.Put(r, 7, this.Iout, 2);
				Supply.Put(r, 9, this.W, 4);
				return Supply.Seal(r);
			case 43:
				Supply.Put(r, 3, this.OVP, 2);
				Supply.Put(r, 5, this.OCP, 2);
				Supply.Put(r, 7, this.Vset, 2);
				Supply.Put(r, 9, this.Iset, 2);
				Supply.Put(r, 11, this.T, 4);
				Supply.Put(r, 15, Supply.V_Low, 2);
				return Supply.Seal(r);
			case 45:
			case 47:
			case 49:
			case 51:
			case 53:
				for (int i = 0; i < 4; i++)
				{
					Supply.Put(r, 3 + 2 * i, this.Preset[p, i], 2);
				}
				return Supply.Seal(r);
			case 32:
				this.Remote = f[3];
				break;
			case 34:
				this.OnOff = f[3];
				break;
			case 40:
				this.M = f[3];
				this.OVP = this.Preset[this.M, 0];
				this.OCP = this.Preset[this.M, 1];
				this.Vset = this.Preset[this.M, 2];
				this.Iset = this.Preset[this.M, 3];
				break;
			case 44:
				this.OVP = (ushort)Supply.Get(f, 3, 2);
				this.OCP = (ushort)Supply.Get(f, 5, 2);
				this.Vset = (ushort)Supply.Get(f, 7, 2);
				this.Iset = (ushort)Supply.Get(f, 9, 2);
				this.T = (int)Supply.Get(f, 11, 4);
				break;
			case 46:
			case 48:
			case 50:
			case 52:
			case 54:
				for (int i = 0; i < 4; i++)
				{
					this.Preset[p, i] = (ushort)Supply.Get(f, 3 + 2 * i, 2);
				}
				break;
			case 96:
				this.mAh = 0;
				this.mWh = 0;
				break;
			case 97:
				this.PowerOn();
				break;
			default:
				return null;
			}
			r[2] = 18;
			r[3] = 128;
			return Supply.Seal(r);
		}

		public void Open(string name)
		{
			this.port = new SerialPort(name, 9600);
			this.port.DataReceived += (s, e) => this.Receive();
			this.port.Open();
		}

		public void Close()
		{
			this.port?.Close();
		}

		private void Receive()
		{
			lock (this.rx)
			{
				byte[] b = new byte[this.port.BytesToRead];
				this.rx.AddRange(b[..this.port.Read(b, 0, b.Length)]);
				while (this.rx.Count >= 20)
				{
					byte[] r = this.Answer(this.rx.GetRange(0, 20).ToArray());
					this.rx.RemoveRange(0, 20);
					if (r != null)
					{
						this.port.Write(r, 0, 20);
					}
				}
			}
		}

		public static void Main(string[] args)
		{
			new Supply().Open(args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
