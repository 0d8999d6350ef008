/*
 * Serves HTTP, or HTTPS when a certificate is given, on a loopback port picked by the system, so
 * tests can see what a client sends and script what it gets back. The constructor starts listening
 * and an accept thread. Each connection then gets its own thread, which reads requests one after
 * another, records each in Requests and writes the handler's Reply until the client closes or an
 * error ends it. Dispose stops the listener, and that makes the accept loop return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Lorvolin.Bus.AdminConsole.AcProtocol.Tests
{
    /// <summary>A small HTTP (or, with a certificate, HTTPS) server on 127.0.0.1: each request goes to a handler.</summary>
    internal sealed class HttpTestServer : IDisposable
    {
        public class Request
        {
            public string Method;
            public string Target;
            /// <summary>
            /// Header names compare without case, so Header("content-length") finds Content-Length;
            /// a repeated header keeps its last value.
            /// </summary>
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];

            public string Header(string name)
            {
                string value;
                return Headers.TryGetValue(name, out value) ? value : null;
            }
        }

        public class Reply
        {
            public int Status;
            /// <summary>
            /// Extra header lines, each ending in \r\n, written as they are between Content-Length
            /// and the blank line.
            /// </summary>
            public string Headers;
            public byte[] Body;

            public Reply(int status, string body = "", string headers = "")
            {
                Status = status;
                Body = Encoding.UTF8.GetBytes(body);
                Headers = headers;
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads the one it picked.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<Request, Reply> m_handler;
        private readonly X509Certificate2 m_certificate;

        /// <summary>Every request received, in order</summary>
        public readonly List<Request> Requests = new List<Request>();

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public HttpTestServer(Func<Request, Reply> handler, X509Certificate2 certificate = null)
        {
            m_handler = handler;
            m_certificate = certificate;
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Stop in Dispose makes this call throw, and that is what ends the loop.
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (null != m_certificate)
                    {
                        var ssl = new SslStream(stream);
                        // No client certificate is asked for, only TLS 1.2 is offered, and
                        // revocation is not checked.
                        ssl.AuthenticateAsServer(m_certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    // A connection can carry several requests; ReadRequest returns null once the
                    // client closes it.
                    for (Request request = ReadRequest(stream); null != request; request = ReadRequest(stream))
                    {
                        lock (Requests)
                        {
                            Requests.Add(request);
                        }
                        Reply reply = m_handler(request);
                        // Content-Length is always sent so the client knows where the body ends on
                        // a connection that stays open; the reason phrase is the fixed word
                        // Status.
                        byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} Status\r\nContent-Length: {1}\r\n{2}\r\n",
                            reply.Status, reply.Body.Length, reply.Headers));
                        stream.Write(head, 0, head.Length);
                        stream.Write(reply.Body, 0, reply.Body.Length);
                        stream.Flush();
                    }
                }
                catch (Exception)
                {
                    // the client went away or refused the certificate
                }
            }
        }

        private static Request ReadRequest(Stream stream)
        {
            var head = new List<byte>();
            // Reads one byte at a time until the head ends in \r\n\r\n, tested by its last and
            // third-last bytes being \n, so no body bytes are taken from the stream here.
            while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 3] != '\n')
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                head.Add((byte)b);
            }
            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            var request = new Request { Method = requestLine[0], Target = requestLine[1] };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                request.Headers[lines[i].Substring(0, colon)] = lines[i].Substring(colon + 1).Trim();
            }
            string length = request.Header("Content-Length");
            if (null != length)
            {
                // Without Content-Length the body stays empty; with it, Read may return fewer
                // bytes than asked, so the loop goes on until all arrive or the stream ends.
                request.Body = new byte[int.Parse(length)];
                for (int read = 0, n = 0; read < request.Body.Length; read += n)
                {
                    n = stream.Read(request.Body, read, request.Body.Length - read);
                    if (n <= 0)
                    {
                        return null;
                    }
                }
            }
            return request;
        }
    }
}
