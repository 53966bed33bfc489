/*
 * Exercises the serial frame decoder end to end. Each test registers handlers for a command code,
 * builds a meter frame with Frame, pushes its bytes into the decoder's receive buffer with Write,
 * and waits for the background decode thread to call the handler. A fresh decoder and thread are
 * started in the constructor and stopped in Dispose, since xUnit builds one instance of the test
 * class per test.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace FENRONIX.Tests
{
    // Drives decode as sys_port_DataReceived does: bytes go into usartbuf, the decode thread dispatches them.
    public class DecodeTests : IDisposable
    {
        readonly decode portDecode = new decode();

        public DecodeTests()
        {
            portDecode.star_decode();
        }

        public void Dispose()
        {
            portDecode.stop_decode();
        }

        // A meter's answer: "JW", destination, source, two reserved bytes, code, length, head sum; data, data sum.
        static byte[] Frame(CMDS cmd, byte[] data, byte addr = 0, int headSumError = 0, int dataSumError = 0)
        {
            // The length byte counts the data plus its two-byte sum, so an empty record carries 2.
            var frame = new List<byte> { (byte) 'J', (byte) 'W', addr, 7, 0, 0, (byte) cmd, (byte) (data.Length + 2) };
            int sum = 0;
            foreach (var b in frame) sum += b;
            // The head sum adds the eight bytes above and is cast to ushort, so it wraps past
            // 65535; BitConverter writes it in the machine's byte order. headSumError and
            // dataSumError shift a sum so that the frame fails its check.
            frame.AddRange(BitConverter.GetBytes((ushort) (sum + headSumError)));
            sum = 0;
            foreach (var b in data) sum += b;
            frame.AddRange(data);
            frame.AddRange(BitConverter.GetBytes((ushort) (sum + dataSumError)));
            return frame.ToArray();
        }

        void Write(byte[] frame)
        {
            portDecode.write_buffer(ref portDecode.usartbuf, frame, frame.Length);
        }

        // Registers a handler that records what it gets, and waits for it.
        class Answer
        {
            /// <summary>
            /// The event stays set after the first call, so later calls show up only in Calls.
            /// </summary>
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public byte[] Arg;
            public byte Addr;
            public int Calls;

            public void Handle(byte[] arg, byte addr)
            {
                Arg = arg;
                Addr = addr;
                // The handler runs on the decode thread, hence the interlocked count.
                Interlocked.Increment(ref Calls);
                Done.Set();
            }

            public bool Came(int ms = 3000)
            {
                return Done.WaitOne(ms);
            }
        }

        // The live readings that cmd_read_dbm shows.
        [Fact]
        public void ReadingsFrameReachesItsHandlerWithTheFloats()
        {
            var answer = new Answer();
            portDecode[CMDS.CMD_PUSH_dbm] = answer.Handle;
            var data = new byte[20];
            // Bytes 0 and 1 stay zero; the floats sit at 2, 6, 10 and 14, and a short sits at 18.
            BitConverter.GetBytes(-3.25f).CopyTo(data, 2);
            BitConverter.GetBytes(-17.5f).CopyTo(data, 6);
            BitConverter.GetBytes(-20.75f).CopyTo(data, 10);
            BitConverter.GetBytes(-8.5f).CopyTo(data, 14);
            BitConverter.GetBytes((short) 1310).CopyTo(data, 18);

            Write(Frame(CMDS.CMD_PUSH_dbm, data));

            Assert.True(answer.Came());
            // The handler receives the frame's fourth byte, the source, not the destination passed
            // as addr.
            Assert.Equal(7, answer.Addr);
            Assert.Equal(-3.25f, BitConverter.ToSingle(answer.Arg, 2));
            Assert.Equal(-17.5f, BitConverter.ToSingle(answer.Arg, 6));
            Assert.Equal(-20.75f, BitConverter.ToSingle(answer.Arg, 10));
            Assert.Equal(-8.5f, BitConverter.ToSingle(answer.Arg, 14));
            Assert.Equal(1310, BitConverter.ToInt16(answer.Arg, 18));
        }

        // One threshold, as cmd_readthr reads it (SN, name, nine floats from byte 12).
        [Fact]
        public void ThresholdAnswerReachesItsHandlerIntact()
        {
            var answer = new Answer();
            portDecode.add_cmd(CMDS.CMD_PUSH_READTHR, answer.Handle);
            var data = new byte[48];
            // Each byte differs from its neighbours, so any shift shows. The largest byte is
            // 47*5+1 = 236, and the data sum of 5688 fits a ushort.
            for (int i = 0; i < data.Length; i++) data[i] = (byte) (i * 5 + 1);

            Write(Frame(CMDS.CMD_PUSH_READTHR, data));

            Assert.True(answer.Came());
            // Only the first 48 bytes are compared, so Arg may be longer than the data.
            Assert.Equal(data, new ArraySegment<byte>(answer.Arg, 0, 48));
        }

        // The upload ends with an empty record.
        [Fact]
        public void EmptyUploadAnswerReachesItsHandlerAsNull()
        {
            var answer = new Answer();
            portDecode.add_cmd(CMDS.CMD_UPDATE_OPM, answer.Handle);

            Write(Frame(CMDS.CMD_UPDATE_OPM, new byte[0]));

            Assert.True(answer.Came());
            Assert.Null(answer.Arg);
        }

        // MainWindow hangs cmd_link and the address message on CMD_LINK.
        [Fact]
        public void BothHandlersOfTheLinkAnswerRun()
        {
            var link = new Answer();
            var message = new Answer();
            portDecode.add_cmd(CMDS.CMD_LINK, link.Handle);
            // The indexer accepts += on top of add_cmd, so one code can hold several handlers.
            portDecode[CMDS.CMD_LINK] += message.Handle;

            Write(Frame(CMDS.CMD_LINK, new byte[] { (byte) 'O', (byte) 'P', (byte) 'M', 0 }));

            Assert.True(link.Came());
            Assert.True(message.Came());
            Assert.Equal((byte) 'P', link.Arg[1]);
        }

        // After a bad head decode drops ten bytes at a time, so that frame comes last.
        [Fact]
        public void BadFramesReachNoHandlerAndAGoodOneStillGetsThrough()
        {
            var answer = new Answer();
            portDecode.add_cmd(CMDS.CMD_PUSH_CAL, answer.Handle);
            var bad = new byte[] { 0x90, 0x14 };

            Write(Frame(CMDS.CMD_PUSH_CAL, bad, dataSumError: 1));
            Write(Frame(CMDS.CMD_PUSH_CAL, bad, addr: 3));
            Write(Frame(CMDS.CMD_PUSH_CAL, new byte[] { 0x10, 0x13 }));
            Assert.True(answer.Came());
            // Arg holds the good frame's bytes, 0x10 then 0x13, read low byte first as 0x1310.
            Assert.Equal(0x1310, answer.Arg[0] + answer.Arg[1] * 256);

            Write(Frame(CMDS.CMD_PUSH_CAL, bad, headSumError: 1));
            // No event fires for a dropped frame, so the test waits a fixed second before checking
            // that the count is still one.
            Thread.Sleep(1000);
            Assert.Equal(1, answer.Calls);
        }
    }
}
