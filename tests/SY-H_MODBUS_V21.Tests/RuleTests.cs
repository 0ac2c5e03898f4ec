/*
 * With Line(true) the test is the far end: each Poll round reads whole 20-byte requests, adds
 * their command code to Sent and writes back whatever Line.Device returns. Swapping Device lets a
 * test send broken replies or none, and then check what Modbus stores and which requests it sends.
 */
using System;
using PowerSupply;
using Xunit;
using 电机控制软件;

namespace SY_H_MODBUS_V21.Tests
{
	// The rules that the jobs rest on, with the test itself on the far end of the line.
	[Collection("Modbus")]
	public class RuleTests
	{
		[Fact]
		public void BadRepliesAreDroppedAndAGoodOneIsTaken()
		{
			using Line line = new Line(true);
			Supply supply = line.Supply;
			supply.OnOff = 1;
			Func<byte[], byte[]>[] bad = new Func<byte[], byte[]>[]
			{
				f => { byte[] r = supply.Answer(f); r[0]++; r[19]++; return r; },
				f => { byte[] r = supply.Answer(f); Array.Resize(ref r, 21); return r; },
				f => { byte[] r = supply.Answer(f); r[19]++; return r; },
				// More than 120 bytes of noise on the line.
				f => new byte[121]
			};
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_STATE);
			Modbus.g_State.Onoff = 0;
			foreach (Func<byte[], byte[]> b in bad)
			{
				line.Device = b;
				int n = line.Sent.Count;
				// Every code must be 0, so no reply is taken; the poll ends once more than one
				// further request has gone out after the bad reply.
				Assert.True(line.Poll(code => { Assert.Equal(0, code); return line.Sent.Count > n + 1; }));
			}
			Assert.Equal(0, Modbus.g_State.Onoff);
			line.Device = supply.Answer;
			Assert.True(line.Until(Modbus.MB_READ_STATE));
			Assert.Equal(1, Modbus.g_State.Onoff);
		}

		[Fact]
		public void UnansweredCommandIsSentFiveTimesThenDropped()
		{
			using Line line = new Line(true);
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_STATE);
			// The supply does not answer 36.
			Modbus.MBAddCmd(Modbus.MB_READ_INFO);
			// Waiting for a state reply after the info request has been sent, and then one more,
			// leaves time for all of its retries.
			Assert.True(line.Poll(code => code == Modbus.MB_READ_STATE && line.Sent.Contains(Modbus.MB_READ_INFO)));
			Assert.True(line.Until(Modbus.MB_READ_STATE));
			Assert.Equal(5, line.Sent.FindAll(c => c == Modbus.MB_READ_INFO).Count);
		}

		[Fact]
		public void UnknownRepeatCodeIsRefusedAndClearedQueuesSendNothing()
		{
			using Line line = new Line(true);
			Modbus.MBAddRepeatCmd(Modbus.MB_WRITE_DISPLAY);
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_STATE);
			Assert.True(line.Until(Modbus.MB_READ_STATE));
			Assert.True(line.Until(Modbus.MB_READ_STATE));
			// Two state replies have passed, so a write queued as a repeat command would have been
			// sent by now.
			Assert.DoesNotContain(Modbus.MB_WRITE_DISPLAY, line.Sent);
			Modbus.MBAddCmd(Modbus.MB_READ_INFO);
			Modbus.MBClearRepeatCmd();
			Modbus.MBClearCmd();
			line.Sent.Clear();
			// Nothing may be sent during two seconds once both queues are cleared, including the
			// one-shot queued just before.
			Assert.False(line.Poll(code => line.Sent.Count > 0, 2));
		}

		[Fact]
		public void LockedSchedulingSendsNothingUntilUnlocked()
		{
			using Line line = new Line(true);
			Modbus.MBAddRepeatCmd(Modbus.MB_READ_STATE);
			Modbus.SciSchedulingLock();
			// Under the lock there must be neither a reply code nor a request for two seconds.
			Assert.False(line.Poll(code => code != 0 || line.Sent.Count > 0, 2));
			Modbus.SciSchedulingUnlock();
			Assert.True(line.Until(Modbus.MB_READ_STATE));
		}
	}
}
