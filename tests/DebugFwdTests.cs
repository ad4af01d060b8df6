/*
 * Starts a debug forward to a device twice in a row. Each time it connects to the forwarded local
 * port and checks that packets sent there come back unchanged.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class DebugFwdTests : DeviceTest
    {
        const int ForwardPort = 50100;

        /// <summary>
        /// Sends a 4-byte length in BitConverter's host byte order, then the payload. It reads back
        /// exactly payload.Length bytes, looping because Read may return fewer; a 0 from Read means
        /// the forward closed.
        /// </summary>
        static void Echo(NetworkStream stream, string text)
        {
            byte[] payload = Encoding.ASCII.GetBytes(text);
            stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            stream.Write(payload, 0, payload.Length);
            byte[] back = new byte[payload.Length];
            for (int read = 0; read < back.Length; )
            {
                int n = stream.Read(back, read, back.Length - read);
                Assert.True(n > 0, "the forward closed");
                read += n;
            }
            Assert.Equal(text, Encoding.ASCII.GetString(back));
        }

        [Fact]
        public void ForwardsToTheTransportAndBack()
        {
            string guid = Program.NewDevice();
            // A second session on the same port checks that the forward can be set up again after
            // the first connection has closed.
            for (int session = 0; session < 2; session++)
            {
                Assert.Contains("result[DebugFwd] = [0x00000000] OK", Program.Run("-debug_fwd", guid, ForwardPort.ToString(), "COM5").Output);
                TcpClient client = null;
                // The connect is retried because DebugFwd reports OK before its thread is
                // listening.
                Program.WaitFor(() => { try { client = new TcpClient(Program.HostName, ForwardPort); return true; } catch (SocketException) { return false; } }, "the forward listens");
                using (client)
                {
                    // A 10-second receive timeout makes a stalled forward fail the Read instead of
                    // hanging the test.
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    Echo(stream, "first packet");
                    // The 51-character phrase repeated 100 times gives a 5,100-byte packet.
                    Echo(stream, new StringBuilder().Insert(0, "and a second one, longer than the 2000-byte buffer ", 100).ToString());
                }
            }
        }
    }
}
