using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SystemTrayApp
{
    /// <summary>
    /// Takes text commands on TCP port 11000 of the loopback address. A client sends one command
    /// that ends with "&lt;EOF&gt;"; its words go to STAApplicationContext._deviceManager, then the
    /// received text is written back and the connection is closed.
    /// </summary>
    public class AsynchronousSocketListener
    {
        // Set when a connection has been accepted, so the loop can wait for the next one.
        private ManualResetEvent allDone = new ManualResetEvent(false);

        // What one client has sent so far.
        private class StateObject
        {
            public Socket workSocket;
            public byte[] buffer = new byte[1024];
            public MemoryStream received = new MemoryStream();
        }

        /// <summary>
        /// Serves clients until the thread it runs on is aborted; the socket is closed then.
        /// </summary>
        public void StartListening()
        {
            using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 11000));
                listener.Listen(100);

                while (true)
                {
                    allDone.Reset();
                    listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                    allDone.WaitOne();
                }
            }
        }

        private void AcceptCallback(IAsyncResult ar)
        {
            allDone.Set();
            try
            {
                Socket handler = ((Socket)ar.AsyncState).EndAccept(ar);
                StateObject state = new StateObject { workSocket = handler };
                handler.BeginReceive(state.buffer, 0, state.buffer.Length, 0, new AsyncCallback(ReadCallback), state);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        private void ReadCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;
            try
            {
                int bytesRead = handler.EndReceive(ar);
                if (bytesRead == 0)
                {
                    // Closed before <EOF>: nothing is handed on.
                    handler.Close();
                    return;
                }

                // The whole text is decoded again, so a character split between reads stays whole.
                state.received.Write(state.buffer, 0, bytesRead);
                string content = Encoding.UTF8.GetString(state.received.ToArray());
                int end = content.IndexOf("<EOF>");
                if (end < 0)
                {
                    handler.BeginReceive(state.buffer, 0, state.buffer.Length, 0, new AsyncCallback(ReadCallback), state);
                    return;
                }

                List<string> commands = content.Substring(0, end).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
                STAApplicationContext._deviceManager.SendCommandToDevice(commands);

                byte[] reply = Encoding.UTF8.GetBytes(content);
                handler.BeginSend(reply, 0, reply.Length, 0, new AsyncCallback(SendCallback), handler);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                handler.Close();
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
            Socket handler = (Socket)ar.AsyncState;
            try
            {
                handler.EndSend(ar);
                handler.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            handler.Close();
        }
    }
}
