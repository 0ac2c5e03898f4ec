using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using PowerSupply;
using 电机控制软件;

namespace SY_H_MODBUS_V21.Tests
{
	// A serial line that socat makes in a temporary folder. Modbus is joined on one end as the example joins it; on the
	// other end runs the stand-in, or, with `testOnFarEnd`, the test itself answers each request with Device(request).
	public class Line : IDisposable
	{
		public readonly Supply Supply = new Supply();

		public readonly List<byte> Sent = new List<byte>();

		private readonly string dir = Directory.CreateTempSubdirectory().FullName;

		private readonly Process socat;

		private readonly SerialPort host;

		private readonly SerialPort far = null;

		public Func<byte[], byte[]> Device;

		private readonly SerialDataReceivedEventHandler received = (s, e) => Modbus.MBDataReceive();

		// The tests poll on a pool thread and MBDataReceive sleeps on one: enough threads that DataReceived is not kept waiting.
		static Line()
		{
			ThreadPool.SetMinThreads(16, 16);
		}

		public Line(bool testOnFarEnd = false)
		{
			this.socat = Process.Start("socat", $"pty,raw,echo=0,link={this.dir}/psu pty,raw,echo=0,link={this.dir}/host");
			// Both links must exist before either end can open its port. socat makes them only
			// some time after it starts.
			while (!File.Exists(this.dir + "/psu") || !File.Exists(this.dir + "/host"))
			{
				Thread.Sleep(10);
			}
			// Device answers as Supply does until a test swaps it, so a far-end test gets good
			// replies by default.
			this.Device = this.Supply.Answer;
			if (!testOnFarEnd)
			{
				this.Supply.Open(this.dir + "/psu");
			}
			else
			{
				this.far = new SerialPort(this.dir + "/psu", 9600);
				this.far.Open();
			}
			this.host = new SerialPort(this.dir + "/host", 9600);
			this.host.DataReceived += this.received;
			this.host.Open();
			// Modbus is static: each test starts its scheduler where a freshly loaded program's starts.
			Modbus.gMBSci.index = 0;
			Modbus.gMBSci.count = 0;
			Modbus.MBConfig(this.host, 170, 9600);
		}

		// Calls MBRefresh every 10 ms until `done` holds for the code that it returns, or `seconds` pass.
		// With the test on the far end, each request that reaches it is noted in Sent and answered.
		public bool Poll(Func<int, bool> done, double seconds = 10)
		{
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(10))
			{
				if (done(Modbus.MBRefresh()))
				{
					return true;
				}
				// Only whole 20-byte frames are taken. A partial frame waits for a later round.
				while (this.far != null && this.far.BytesToRead >= 20)
				{
					byte[] f = new byte[20];
					this.far.Read(f, 0, 20);
					// Sent keeps the function code of every request in the order it reached the
					// far end, retries included.
					this.Sent.Add(f[2]);
					byte[] r = this.Device(f);
					if (r != null)
					{
						this.far.Write(r, 0, r.Length);
					}
				}
			}
			return false;
		}

		public bool Until(int code)
		{
			return this.Poll(c => c == code);
		}

		public void Dispose()
		{
			// A reply still being read when the port closes would throw in MBDataReceive.
			this.host.DataReceived -= this.received;
			// The pause lets a handler that is already running finish before the port closes.
			Thread.Sleep(100);
			this.host.Close();
			this.far?.Close();
			this.Supply.Close();
			// socat is stopped before the folder holding its links is deleted.
			this.socat.Kill();
			this.socat.WaitForExit();
			Directory.Delete(this.dir, true);
		}
	}
}
