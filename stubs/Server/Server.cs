// Stand-in of the app's servers on 127.0.0.1: one HTTP listener that the app reaches through
// HTTP_PROXY (absolute-form request lines) or directly (origin-form, routed by the Host header).
// api.example is the news service, img.newslive.example its picture host, api.weibo.com and
// api.t.sina.com.cn are Weibo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NewsLive.StubServer
{
    public class Reply
    {
        public int Status = 200;
        public string Type = "text/plain; charset=utf-8";
        public byte[] Body = new byte[0];
        public string Location;

        public static Reply Text(int status, string type, string text)
        {
            return new Reply() { Status = status, Type = type, Body = Encoding.UTF8.GetBytes(text) };
        }
    }

    public class Server
    {
        private TcpListener listener;
        private readonly object gate = new object();

        public int Port { get; private set; }
        public NewsService News { get; private set; }
        public Pictures Pictures { get; private set; }
        public Weibo Weibo { get; private set; }

        /// <summary>Host side (tests): while set, answers Interface.php in place of the news service.</summary>
        public Func<byte[], string> Interface;

        /// <summary>
        /// Loads the news (dates made relative to now) and listens on 127.0.0.1; port 0 takes a
        /// free port. Returns the port.
        /// </summary>
        public int Start(int port)
        {
            News = new NewsService();
            Pictures = new Pictures(News.PictureNames);
            Weibo = new Weibo();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
            return Port;
        }

        public void Stop()
        {
            listener.Stop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// Each connection carries exactly one request and is then closed, whatever the client asks
        /// for. An HTTP/1.1 server would normally keep the connection open for further requests.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string[] lines = ReadHead(stream).Split("\r\n");
                    string[] first = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string l in lines.Skip(1))
                    {
                        int i = l.IndexOf(':');
                        if (i > 0) headers[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                    }
                    if (headers.TryGetValue("Expect", out string expect) && expect.Contains("100"))
                    {
                        byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        stream.Write(cont, 0, cont.Length);
                    }
                    byte[] body = ReadBody(stream, headers);

                    // Absolute form (through the proxy) names the host; origin form takes Host.
                    string target = first[1], host, pathQuery;
                    int scheme = target.IndexOf("://");
                    if (scheme > 0)
                    {
                        int slash = target.IndexOf('/', scheme + 3);
                        host = slash < 0 ? target.Substring(scheme + 3) : target.Substring(scheme + 3, slash - scheme - 3);
                        pathQuery = slash < 0 ? "/" : target.Substring(slash);
                    }
                    else
                    {
                        host = headers.TryGetValue("Host", out string h) ? h : "";
                        pathQuery = target;
                    }
                    host = host.Split(':')[0].ToLowerInvariant();

                    Reply reply;
                    lock (gate)
                    {
                        try
                        {
                            reply = Route(first[0], host, pathQuery, headers, body);
                        }
                        catch (Exception e)
                        {
                            reply = Reply.Text(500, "text/plain; charset=utf-8", e.Message);
                        }
                    }
                    Write(stream, reply);
                }
                catch
                {
                }
            }
        }

        private Reply Route(string method, string host, string pathQuery, Dictionary<string, string> headers, byte[] body)
        {
            int q = pathQuery.IndexOf('?');
            string path = q < 0 ? pathQuery : pathQuery.Substring(0, q);
            var query = Form(q < 0 ? "" : pathQuery.Substring(q + 1));

            if (host == "img.newslive.example")
            {
                byte[] pic = Pictures.Get(path.TrimStart('/'));
                if (pic == null) return Reply.Text(404, "text/plain", "not found");
                return new Reply() { Type = Pictures.TypeOf(path), Body = pic };
            }
            if (host == "api.weibo.com" || host == "api.t.sina.com.cn" || path.StartsWith("/oauth2/") || path.StartsWith("/2/"))
            {
                headers.TryGetValue("Content-Type", out string type);
                return Weibo.Handle(path, query, type, body);
            }
            switch (path)
            {
                case "/Interface.php":
                    return Reply.Text(200, "text/xml; charset=utf-8", (Interface ?? News.Handle)(body));
                case "/favorites.php":
                    return Reply.Text(200, "text/html; charset=utf-8", News.FavoritesPage(query.GetValueOrDefault("dev")));
                case "/blank.php/":
                case "/blank.php":
                    return Reply.Text(200, "text/html; charset=utf-8", "<html><body></body></html>");
            }
            return Reply.Text(404, "text/plain", "not found");
        }

        /// <summary>Reads "a=1&amp;b=2" (query or form body), each value URL-decoded.</summary>
        public static Dictionary<string, string> Form(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (string pair in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(i < 0 ? pair : pair.Substring(0, i));
                d[key] = i < 0 ? "" : WebUtility.UrlDecode(pair.Substring(i + 1));
            }
            return d;
        }

        private static string ReadHead(Stream stream)
        {
            var head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 4] != '\r' || head[head.Count - 3] != '\n' || head[head.Count - 2] != '\r' || head[head.Count - 1] != '\n')
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Count > 65536) throw new IOException("no request");
                head.Add((byte)b);
            }
            return Encoding.UTF8.GetString(head.ToArray(), 0, head.Count - 4);
        }

        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }

        private static byte[] ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            var ms = new MemoryStream();
            if (headers.TryGetValue("Content-Length", out string len))
            {
                Copy(stream, ms, int.Parse(len));
            }
            else if (headers.TryGetValue("Transfer-Encoding", out string te) && te.Contains("chunked"))
            {
                int size;
                while ((size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0)
                {
                    Copy(stream, ms, size);
                    ReadLine(stream);
                }
                while (ReadLine(stream).Length > 0)
                {
                }
            }
            return ms.ToArray();
        }

        private static void Copy(Stream from, Stream to, int count)
        {
            byte[] buffer = new byte[8192];
            while (count > 0)
            {
                int n = from.Read(buffer, 0, Math.Min(count, buffer.Length));
                if (n <= 0) throw new IOException("body cut short");
                to.Write(buffer, 0, n);
                count -= n;
            }
        }

        private static void Write(Stream stream, Reply r)
        {
            // Only statuses 200, 302, 400 and 404 get their standard reason phrases. Every other
            // status, including the 500 that Serve sends when routing throws, goes out with
            // "Error" rather than the standard phrase such as "Internal Server Error".
            string reason = r.Status == 200 ? "OK" : r.Status == 302 ? "Found" : r.Status == 400 ? "Bad Request" : r.Status == 404 ? "Not Found" : "Error";
            // Every reply carries an explicit Content-Length and "Connection: close", never
            // chunked encoding. A client therefore always reads a whole body and then sees the
            // socket end.
            string head = "HTTP/1.1 " + r.Status + " " + reason + "\r\nContent-Type: " + r.Type + "\r\nContent-Length: " + r.Body.Length +
                (r.Location != null ? "\r\nLocation: " + r.Location : "") + "\r\nConnection: close\r\n\r\n";
            byte[] h = Encoding.UTF8.GetBytes(head);
            stream.Write(h, 0, h.Length);
            stream.Write(r.Body, 0, r.Body.Length);
            stream.Flush();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new Server();
            int port = server.Start(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine("Stub server listening on http://127.0.0.1:" + port + "/ (set HTTP_PROXY=http://127.0.0.1:" + port + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
