using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DemoVelviVikCTL04_KT02;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DemoVelviVikCTL04_KT02.Tests
{
    /// <summary>
    /// The controller's end of one TCP channel, on 127.0.0.1, for a VelvivikSocket under test.
    /// </summary>
    public sealed class LoopbackPeer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Socket client;

        public LoopbackPeer(VelvivikSocket socket)
        {
            listener.Start();
            socket.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            client = listener.AcceptSocket();
            client.ReceiveTimeout = 5000;
        }

        public void Send(params ControllerMessage[] messages)
        {
            client.Send(messages.SelectMany(message => message.GetMessageBuffer()).ToArray());
        }

        /// <summary>
        /// Sends the bytes in parts, cut at the offsets given, with a pause after each part.
        /// </summary>
        public void SendInParts(byte[] bytes, params int[] cuts)
        {
            int start = 0;
            foreach (int end in cuts.Append(bytes.Length))
            {
                client.Send(bytes, start, end - start, SocketFlags.None);
                start = end;
                Thread.Sleep(200);
            }
        }

        public byte[] Receive()
        {
            byte[] buffer = new byte[1024];
            int count = client.Receive(buffer);
            Array.Resize(ref buffer, count);
            return buffer;
        }

        public void Dispose()
        {
            client.Close();
            listener.Stop();
        }
    }
}
