// Stand-in for www.movoto.com: a plain HTTP server on 127.0.0.1 that the program reaches through http_proxy.
// It serves the files of a folder by the request's path; for a path ending .gz that has no file,
// it serves the gzip of the file without .gz.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MovotoAgentSitter
{
    class MovotoSiteStandIn
    {
        public const int Port = 18088;

        string folder;
        TcpListener listener;

        public MovotoSiteStandIn(string folder)
        {
            this.folder = folder;
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
        }

        public void Serve()
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Answer(client)) { IsBackground = true }.Start();
            }
        }

        void Answer(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = reader.ReadLine();
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    if (request == null) return;
                    var path = new Uri(new Uri("http://www.movoto.com/"), request.Split(' ')[1]).AbsolutePath;
                    var file = Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/'));
                    byte[] body = null;
                    if (File.Exists(file))
                    {
                        body = File.ReadAllBytes(file);
                    }
                    else if (file.EndsWith(".gz") && File.Exists(file.Substring(0, file.Length - 3)))
                    {
                        var gzip = new MemoryStream();
                        using (var compression = new GZipStream(gzip, CompressionMode.Compress))
                        {
                            compression.Write(File.ReadAllBytes(file.Substring(0, file.Length - 3)));
                        }
                        body = gzip.ToArray();
                    }
                    var head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0" : "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length;
                    stream.Write(Encoding.ASCII.GetBytes(head + "\r\nConnection: close\r\n\r\n"));
                    if (body != null) stream.Write(body);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
