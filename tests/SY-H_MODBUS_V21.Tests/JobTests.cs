using System;
using PowerSupply;
using Xunit;
using 电机控制软件;

namespace SY_H_MODBUS_V21.Tests
{
	// One test a job, with the stand-in on the far end of the line.
	[Collection("Modbus")]
	public class JobTests
	{
		[Fact]
		public void OutputOnThenOffShowsInStateAndReadings()
		{
			using Line line = new Line();
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_STATE);
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_DISPLAY1);
			foreach (byte onOff in new byte[] { 1, 0 })
			{
				Modbus.g_State.writeonOff = onOff;
				Modbus.MBAddCmd(Modbus.MB_WRITE_POWER);
				// The state and the readings are waited for after the write is acknowledged, so
				// the values checked come from replies to requests made after the switch.
				Assert.True(line.Until(Modbus.MB_WRITE_POWER));
				Assert.True(line.Until(Modbus.MB_READ_STATE));
				Assert.True(line.Until(Modbus.MB_READ_DISPLAY1));
				Assert.Equal(onOff, Modbus.g_State.Onoff);
				// The stand-in's power-on Vset, 12.00 V, into its 8 ohm load.
				Assert.Equal(Supply.Vin, Modbus.Display.Vin);
				Assert.Equal(onOff * 1200, Modbus.Display.Vout);
				// Iout is min(1200 × 10 / 8, Iset 2000) = 1500 mA and W is 1200 × 1500 = 1 800
				// 000; with the output off all three are 0.
				Assert.Equal(onOff * 1500, Modbus.Display.Iout);
				Assert.Equal(onOff * 1800000u, Modbus.Display.W);
			}
		}

		[Fact]
		public void WrittenSettingsAreReadBack()
		{
			using Line line = new Line();
			Modbus.Display.OVP = 3000;
			Modbus.Display.OCP = 2500;
			Modbus.Display.Vset = 1500;
			Modbus.Display.Iset = 700;
			// 70000 does not fit in 16 bits, so this checks that T travels as four bytes.
			Modbus.Display.T = 70000;
			Modbus.MBAddCmd(Modbus.MB_WRITE_DISPLAY);
			Assert.True(line.Until(Modbus.MB_WRITE_DISPLAY));
			Modbus.Display = default;
			Modbus.g_Param.V_Low = 0;
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_DISPLAY3);
			Assert.True(line.Until(Modbus.MB_READ_DISPLAY3));
			Assert.Equal(new int[] { 3000, 2500, 1500, 700, 70000, Supply.V_Low }, new int[] { Modbus.Display.OVP, Modbus.Display.OCP, Modbus.Display.Vset, Modbus.Display.Iset, Modbus.Display.T, Modbus.g_Param.V_Low });
		}

		[Fact]
		public void SelectedGroupIsReadBack()
		{
			using Line line = new Line();
			Modbus.g_State.M = 3;
			Modbus.MBAddCmd(Modbus.MB_WRITE_M);
			Assert.True(line.Until(Modbus.MB_WRITE_M));
			Modbus.g_State.M = 0;
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_M);
			Assert.True(line.Until(Modbus.MB_READ_M));
			Assert.Equal(3, Modbus.g_State.M);
		}

		[Fact]
		public void RemoteZeroAndResetAreAcknowledgedAndHeld()
		{
			using Line line = new Line();
			// A one-shot queued after five idle rounds (80 calls) is still sent.
			int calls = 0;
			// The predicate counts calls and ends the poll on the 80th, whatever code comes back.
			line.Poll(code => ++calls == 80);
			Modbus.g_State.writeremote = 1;
			Modbus.MBAddCmd(Modbus.MB_WRITE_MODE);
			Assert.True(line.Until(Modbus.MB_WRITE_MODE));
			Assert.Equal(1, line.Supply.Remote);
			line.Supply.mAh = 5;
			line.Supply.mWh = 60;
			Modbus.MBAddCmd(Modbus.MB_WRITE_ZERO);
			Assert.True(line.Until(Modbus.MB_WRITE_ZERO));
			// The output is off, so Iout stays 0 and nothing accrues after the zeroing.
			Assert.Equal(0, line.Supply.mAh + line.Supply.mWh);
			line.Supply.Vset = 500;
			// Vset is moved off 1200 first, so the restored power-on value shows that the reset
			// took effect.
			Modbus.MBAddCmd(Modbus.MB_WRITE_RESET);
			Assert.True(line.Until(Modbus.MB_WRITE_RESET));
			Assert.Equal(0, line.Supply.Remote);
			Assert.Equal(1200, line.Supply.Vset);
		}

		[Fact]
		public void PresetsAreWrittenAndReadBackEachInItsOwnSlot()
		{
			using Line line = new Line();
			for (int i = 0; i < 5; i++)
			{
				Modbus.g_Param.M[i] = new Modbus._typedef_para { OVP = (ushort)(1000 + i), OCP = (ushort)(2000 + i), Vset = (ushort)(3000 + i), Iset = (ushort)(4000 + i) };
				// Slot codes step by 2, and each slot gets values ending in its own index, so a
				// reply stored in the wrong slot fails the check.
				Modbus.MBAddCmd((byte)(Modbus.MB_WRITE_M0 + 2 * i));
				Assert.True(line.Until(Modbus.MB_WRITE_M0 + 2 * i));
			}
			Array.Clear(Modbus.g_Param.M);
			for (int i = 0; i < 5; i++)
			{
				Modbus.MBAddRepeatCmd((byte)(Modbus.MB_READ_M0 + 2 * i));
			}
			for (int i = 0; i < 5; i++)
			{
				Assert.True(line.Until(Modbus.MB_READ_M0 + 2 * i));
				Modbus._typedef_para m = Modbus.g_Param.M[i];
				Assert.Equal(new int[] { 1000 + i, 2000 + i, 3000 + i, 4000 + i }, new int[] { m.OVP, m.OCP, m.Vset, m.Iset });
			}
		}
	}
}
