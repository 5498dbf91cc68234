/*
 * Serves files from a root folder over loopback HTTP for tests. The constructor finds a free port
 * by briefly binding a TcpListener to port 0, starts the HttpListener on that address and runs the
 * serving loop on a background task. Each request is queued in Requests before it is answered: a
 * missing file gets 404, and a Range header gets a 206 slice unless IgnoreRange is set, which
 * returns the full body. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ClickOnceUtility.Tests
{
    /// <summary>
    /// A loopback HTTP server for the tests: serves the files of a folder, byte ranges included,
    /// and records each request it gets.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        public TestServer(string root)
        {
            _root = root;
            // Port 0 lets the OS choose any free port; the probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = new Uri("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add(Address.ToString());
            _listener.Start();
            Task.Run(() => Serve());
        }

        public Uri Address { get; }

        public bool IgnoreRange { get; set; }

        public ConcurrentQueue<HttpListenerRequest> Requests { get; } = new ConcurrentQueue<HttpListenerRequest>();

        public string[] RequestedPaths => Requests.Select(r => r.Url.AbsolutePath).ToArray();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose has closed the listener, so returning on any
                    // exception is how the loop ends.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Requests.Enqueue(context.Request);
                // The using closes the response on every path, including the 404 continue, which
                // sends it with an empty body.
                using (var response = context.Response)
                {
                    // The leading slash is trimmed so Path.Combine does not treat the path as
                    // rooted; for example, /a%20b.xml maps to root\a b.xml.
                    var path = Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                    if (!File.Exists(path))
                    {
                        response.StatusCode = 404;
                        continue;
                    }

                    var content = File.ReadAllBytes(path);
                    var range = context.Request.Headers["Range"];
                    if (range != null && !IgnoreRange)
                    {
                        // Only a single closed range is parsed: 'bytes=10-19' gives bounds [10,
                        // 19], so 10 bytes are sent with Content-Range 'bytes 10-19/<length>'.
                        var bounds = range.Substring("bytes=".Length).Split('-').Select(long.Parse).ToArray();
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", $"bytes {bounds[0]}-{bounds[1]}/{content.Length}");
                        content = content.Skip((int)bounds[0]).Take((int)(bounds[1] - bounds[0] + 1)).ToArray();
                    }

                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
