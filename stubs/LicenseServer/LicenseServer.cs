// Stand-in for the TorriZa license web API, which cannot be had. It listens on 127.0.0.1 only and
// refuses every activation and validation (403, {"code":"invalid_key",...}); no key ever passes it.
// It serves the public key of an RSA key pair it makes at start.
// Run: dotnet run --project stubs/LicenseServer [-- PORT]   (no port: a free one), then set
// TORRIZA_LICENSE_API_URL to the address it prints.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class LicenseServer : IDisposable
    {
        private const string Refusal =
            "{\"code\":\"invalid_key\",\"message\":\"This license key is not valid.\"}";

        private readonly TcpListener _listener;
        private readonly Thread _acceptThread;
        private readonly string _publicKeyPem;

        public LicenseServer(int port)
        {
            using (RSA rsa = RSA.Create(2048))
                _publicKeyPem = rsa.ExportSubjectPublicKeyInfoPem();

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "LicenseServer" };
            _acceptThread.Start();
        }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            using (var server = new LicenseServer(port))
            {
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                Console.WriteLine("License server stand-in (refuses every key) at " + server.BaseUrl);
                Console.WriteLine("Set TORRIZA_LICENSE_API_URL=" + server.BaseUrl + " for TorriZa. Ctrl+C stops.");
                stop.WaitOne();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _acceptThread.Join();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string[] head = ReadHead(stream).Split("\r\n");
                    string[] requestLine = head[0].Split(' ');
                    int contentLength = 0;
                    foreach (string header in head)
                    {
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            contentLength = int.Parse(header.Substring("Content-Length:".Length).Trim());
                    }
                    // The body is read only so the client sees a clean close.
                    stream.ReadExactly(new byte[contentLength]);

                    string method = requestLine[0];
                    string path = requestLine.Length > 1 ? requestLine[1] : "";
                    if (method == "POST" && (path == "/v1/activate" || path == "/v1/validate"))
                        Respond(stream, "403 Forbidden", "application/json", Refusal);
                    else if (method == "GET" && path == "/v1/public-key")
                        Respond(stream, "200 OK", "application/x-pem-file", _publicKeyPem);
                    else
                        Respond(stream, "404 Not Found", "application/json",
                            "{\"code\":\"not_found\",\"message\":\"No such endpoint.\"}");

                    Console.WriteLine(method + " " + path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("request failed: " + ex.Message);
                }
            }
        }

        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException("connection closed before the request's end");
                head.Append((char)b);
            }
            return head.ToString();
        }

        private static void Respond(Stream stream, string status, string contentType, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            byte[] header = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + status + "\r\n" +
                "Content-Type: " + contentType + "\r\n" +
                "Content-Length: " + content.Length + "\r\n" +
                "Connection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(content, 0, content.Length);
        }
    }
}
