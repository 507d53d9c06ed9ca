/*
 * Checks runtime helpers. It covers asynchronous DNS lookup, ManagedThread with ManagedCondition
 * pulse and wait, File and FileStream reads and writes including writes at a position, and
 * Deferrer and TimeoutTimer firing or being stopped. Callbacks report to the test thread through
 * events or shared variables, each waited on with a time limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace VALMEBEX.Tests.Core
{
	public class CoreRuntimeTests
	{
		[Fact]
		public void DnsResolvesLocalhost()
		{
			string[] addresses = null;
			ManualResetEvent done = new ManualResetEvent(false);
			// Resolve returns at once; the callback receives the address array and sets the event.
			Dns.Resolve("localhost", (result, state) => { addresses = result; done.Set(); }, null);
			Assert.True(done.WaitOne(5000));
			Assert.Contains(addresses, a => a == "127.0.0.1" || a == "::1");
		}

		[Fact]
		public void ManagedThreadPulsesCondition()
		{
			ManagedCondition condition = new ManagedCondition();
			List<string> ran = new List<string>();
			// Each run labels itself through State; the order "thread", "pool" shows the runs ran
			// one after the other.
			foreach (bool shortLived in new[] { false, true })
			{
				// The worker takes the same lock before it records and pulses, and the test holds
				// that lock from Start until Halt.
				lock (condition)
				{
					new ManagedThread((thread) =>
					{
						lock (condition)
						{
							ran.Add((string)thread.State);
							condition.Pulse();
						}
					}, shortLived) { State = shortLived ? "pool" : "thread" }.Start();
					condition.Halt(5000);
				}
			}
			Assert.Equal(new[] { "thread", "pool" }, ran);
		}

		[Fact]
		public void FileAndFileStreamWriteThenRead()
		{
			string path = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid() + ".bin");
			try
			{
				VALMEBEX.File file = new VALMEBEX.File(path);
				Assert.False(file.Exists());
				file.Open(FileAccess.Write);
				VALMEBEX.FileStream stream = new VALMEBEX.FileStream(file) { LittleEndian = true };
				stream.Write(new byte[] { 0xAA });
				stream.Write16(0x0102);
				stream.Write32(0);
				stream.Write64(-1L);
				// Write16To(1, …) overwrites bytes 1–2 with 04 03, and Write32To(3, …) overwrites
				// bytes 3–6 (the zeros) with 08 07 06 05. The next write still goes at the end:
				// 1+2+4+8 bytes, then 0xBB makes 16.
				stream.Write16To(1, 0x0304);
				stream.Write32To(3, 0x05060708);
				stream.Write(new byte[] { 0xBB });
				file.Close();

				file.Open(FileAccess.Read);
				byte[] data = new byte[32];
				// Read returns the 16 bytes in the file even though the buffer holds 32.
				Assert.Equal(16, file.Read(data, 0, data.Length));
				file.Close();
				Assert.Equal(new byte[] { 0xAA, 4, 3, 8, 7, 6, 5, 255, 255, 255, 255, 255, 255, 255, 255, 0xBB }, BitAssistant.SubArray(data, 0, 16));

				// CreateReadWrite empties the file that exists.
				file.Open(FileAccess.CreateReadWrite);
				new VALMEBEX.FileStream(file).Write16(0x0102);
				// A length of 2 shows the old 16 bytes were dropped; without LittleEndian set,
				// Write16 writes 1 then 2.
				Assert.Equal(2, file.Length);
				file.Close();
				Assert.Equal(new byte[] { 1, 2 }, System.IO.File.ReadAllBytes(path));
			}
			finally
			{
				System.IO.File.Delete(path);
			}
		}

		[Fact]
		public void WriteToInsideAFileThatExistedOverwritesItsBytes()
		{
			string path = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid() + ".bin");
			try
			{
				System.IO.File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
				VALMEBEX.File file = new VALMEBEX.File(path);
				file.Open(FileAccess.Write);
				Assert.True(file.Write(new byte[] { 4 }, 0, 1));
				Assert.True(file.WriteTo(0, new byte[] { 9 }, 0, 1));
				Assert.True(file.Write(new byte[] { 5 }, 0, 1));
				file.Close();
				// Opening the existing file for Write appends 4 after 1,2,3. WriteTo(0) replaces
				// only the first byte, and the next Write still goes at the end.
				Assert.Equal(new byte[] { 9, 2, 3, 4, 5 }, System.IO.File.ReadAllBytes(path));
			}
			finally
			{
				System.IO.File.Delete(path);
			}
		}

		[Fact]
		public void DeferrerAndTimeoutTimerFire()
		{
			ManualResetEvent deferred = new ManualResetEvent(false);
			object deferredState = null;
			Deferrer.Defer((state) => { deferredState = state; deferred.Set(); }, 20, "d");

			ManualResetEvent timedOut = new ManualResetEvent(false);
			object timerState = null;
			TimeoutTimer timer = new TimeoutTimer((state) => { timerState = state; timedOut.Set(); }, "t");
			timer.Start(20);

			int stoppedFired = 0;
			TimeoutTimer stopped = new TimeoutTimer((state) => Interlocked.Increment(ref stoppedFired), null);
			stopped.Start(50);
			// Stop returns true because the timer had not fired; the sleep below, past its 50 ms,
			// checks that it never does.
			Assert.True(stopped.Stop());

			Assert.True(deferred.WaitOne(5000));
			Assert.True(timedOut.WaitOne(5000));
			Assert.Equal("d", deferredState);
			Assert.Equal("t", timerState);
			// Stop returns false once the timer has already fired.
			Assert.False(timer.Stop());
			Thread.Sleep(150);
			Assert.Equal(0, stoppedFired);
		}
	}
}
