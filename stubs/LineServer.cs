// Part of the stand-ins for the card terminal and the remote reservation server (devices and
// servers that are not rebuilt here): a listener on a loopback port that answers each line it is
// sent with the lines its stand-in gives, then "END"; and the client side of that exchange.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SdlUtils
{
    public abstract class LineServer : IDisposable
    {
        private readonly TcpListener mListener;

        protected LineServer()
        {
            mListener = new TcpListener(IPAddress.Loopback, 0);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            Task.Run(accept);
        }

        public string Host
        {
            get { return "127.0.0.1"; }
        }

        public int Port { get; }

        protected abstract IEnumerable<string> Answer(string pRequest);

        private async Task accept()
        {
            while (true)
            {
                TcpClient lClient;
                try
                {
                    lClient = await mListener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => serve(lClient));
            }
        }

        private void serve(TcpClient pClient)
        {
            using (pClient)
            using (StreamReader lReader = new StreamReader(pClient.GetStream()))
            using (StreamWriter lWriter = new StreamWriter(pClient.GetStream()) { AutoFlush = true, NewLine = "\n" })
            {
                try
                {
                    string lRequest;
                    while ((lRequest = lReader.ReadLine()) != null)
                    {
                        lock (this)
                        {
                            foreach (string lLine in Answer(lRequest))
                            {
                                lWriter.WriteLine(lLine);
                            }
                        }
                        lWriter.WriteLine("END");
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        public void Dispose()
        {
            mListener.Stop();
        }

        /// <summary>
        /// Sends one request on the socket and gives the answer's lines; null when nothing answers.
        /// </summary>
        internal static List<string> Ask(Socket pSocket, string pRequest)
        {
            try
            {
                pSocket.ReceiveTimeout = 10000;
                NetworkStream lStream = new NetworkStream(pSocket, false);
                StreamWriter lWriter = new StreamWriter(lStream) { NewLine = "\n" };
                lWriter.WriteLine(pRequest);
                lWriter.Flush();
                StreamReader lReader = new StreamReader(lStream);
                List<string> lLines = new List<string>();
                string lLine;
                while ((lLine = lReader.ReadLine()) != "END")
                {
                    if (lLine == null) return null;
                    lLines.Add(lLine);
                }
                return lLines;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Connects to pHost:pPort for one request; null when nothing answers there.
        /// </summary>
        internal static List<string> Ask(string pHost, int pPort, string pRequest)
        {
            using (Socket lSocket = new Socket(SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    lSocket.Connect(pHost, pPort);
                }
                catch (Exception)
                {
                    return null;
                }
                return Ask(lSocket, pRequest);
            }
        }
    }
}
