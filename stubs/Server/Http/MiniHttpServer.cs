// Stand-in for the game's plain HTTP endpoints (gate, metadata, CDN, captcha, chat history): a small
// HTTP/1.1 server answering GET requests, one request per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Server.Http
{
    public class HttpRequest
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
    }

    public class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public string Body = string.Empty;
        public byte[] BodyBytes;

        public static HttpResponse Json(string body)
        {
            return new HttpResponse { Body = body };
        }

        public static HttpResponse NotFound()
        {
            return new HttpResponse { Status = 404, ContentType = "text/plain", Body = "not found" };
        }
    }

    public class MiniHttpServer
    {
        readonly Func<HttpRequest, HttpResponse> _handler;
        readonly object _dispatchLock;
        TcpListener _listener;

        public int Port { get; private set; }

        public MiniHttpServer(Func<HttpRequest, HttpResponse> handler, object dispatchLock)
        {
            _handler = handler;
            _dispatchLock = dispatchLock;
        }

        public void Start(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "http-accept" }.Start();
        }

        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Stop();
            }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(tcp));
            }
        }

        void Serve(TcpClient tcp)
        {
            using (tcp)
            {
                try
                {
                    var stream = tcp.GetStream();
                    stream.ReadTimeout = 10000;
                    string head = ReadHead(stream);
                    if (head == null)
                    {
                        return;
                    }
                    string[] requestLine = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                    HttpResponse response;
                    if (requestLine.Length < 2)
                    {
                        response = new HttpResponse { Status = 400, ContentType = "text/plain", Body = "bad request" };
                    }
                    else
                    {
                        var request = Parse(requestLine[0], requestLine[1]);
                        try
                        {
                            lock (_dispatchLock)
                            {
                                response = request.Method == "GET" ? _handler(request) : null;
                            }
                            if (response == null)
                            {
                                response = new HttpResponse { Status = 405, ContentType = "text/plain", Body = "method not allowed" };
                            }
                        }
                        catch (Exception e)
                        {
                            response = new HttpResponse { Status = 500, ContentType = "text/plain", Body = e.Message };
                        }
                    }
                    byte[] body = response.BodyBytes ?? Encoding.UTF8.GetBytes(response.Body ?? string.Empty);
                    string header = "HTTP/1.1 " + response.Status + " " + Reason(response.Status) + "\r\n" +
                        "Content-Type: " + response.ContentType + (response.BodyBytes == null ? "; charset=utf-8" : string.Empty) + "\r\n" +
                        "Content-Length: " + body.Length + "\r\n" +
                        "Connection: close\r\n\r\n";
                    byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
                catch (IOException)
                {
                }
                catch (SocketException)
                {
                }
            }
        }

        static string ReadHead(Stream stream)
        {
            var bytes = new List<byte>();
            while (bytes.Count < 65536)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                bytes.Add((byte)b);
                int n = bytes.Count;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                {
                    return Encoding.ASCII.GetString(bytes.ToArray());
                }
            }
            return null;
        }

        static HttpRequest Parse(string method, string target)
        {
            var request = new HttpRequest { Method = method };
            int q = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            if (q >= 0)
            {
                foreach (string pair in target.Substring(q + 1).Split('&'))
                {
                    if (pair.Length == 0)
                    {
                        continue;
                    }
                    int eq = pair.IndexOf('=');
                    string key = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                    string value = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                    request.Query[key] = value;
                }
            }
            return request;
        }

        static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                default: return "Error";
            }
        }
    }
}
