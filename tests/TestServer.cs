/*
 * Runs a loopback HTTP server on a port the system picks and handles each connection on its own
 * background thread. Serve accepts clients until Dispose stops the listener, after which the
 * accept call throws and the caught exception ends the loop. Answer reads the request head up to
 * its blank line, records it in Requests, and sleeps Delay ms. It then sends one 200 response
 * whose body is what respond returns for that head, and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace calriren.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 for the tests: it keeps each request's head and answers with
    /// the page that respond gives for it, after delay ms. A proxy receives the same requests.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back once Start has run.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> respond;
        /// <summary>
        /// Each connection's thread adds its head here, so additions are made under a lock on the
        /// list itself.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Each Answer reads Delay when it runs, so a change affects later requests; 0 means no
        /// pause.
        /// </summary>
        public int Delay;

        public TestServer(Func<string, string> respond)
        {
            this.respond = respond;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public string Url(string path) { return "http://127.0.0.1:" + Port + path; }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Answer(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StringBuilder head = new StringBuilder();
                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine())) head.AppendLine(line);
                lock (Requests) Requests.Add(head.ToString());
                Thread.Sleep(Delay);
                byte[] body = Encoding.UTF8.GetBytes(respond(head.ToString()));
                // Content-Length is the body's UTF-8 byte count rather than its character count,
                // and Connection: close tells the client the socket ends with this response.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
