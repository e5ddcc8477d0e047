/*
 * Runs a small HTTP server on a loopback port. Each request is answered from a table that maps a
 * path to a status, a body and an optional redirect, and is logged as its path plus its user
 * agent. The constructor picks a port, starts listening, adds a root page and an update manifest,
 * then starts a background thread that serves requests until Dispose closes the listener. Tests
 * can replace any response with Serve or Manifest and count requests with Hits.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VelnoRa.Tests
{
    /// <summary>
    /// The test's own web app server on a free loopback port.
    /// </summary>
    sealed class Site : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly ConcurrentDictionary<string, Tuple<int, byte[], string>> routes = new ConcurrentDictionary<string, Tuple<int, byte[], string>>();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly string Url;

        public Site()
        {
            // Port 0 makes the OS choose a free port. The probe is stopped so that HttpListener
            // can bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Serve("/", 200, "<html><head><title>星云竞技</title></head><body>app</body></html>");
            Manifest("1.0.0", 100, false);
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Serve(string path, int status, string body, string location = null)
        {
            Serve(path, status, Encoding.UTF8.GetBytes(body), location);
        }

        public void Serve(string path, int status, byte[] body, string location = null)
        {
            // A later call for the same path replaces the earlier entry. Loop looks the path up on
            // every request, so the change applies to the next request.
            routes[path] = Tuple.Create(status, body, location);
        }

        public void Manifest(string version, int code, bool force)
        {
            // For example, Manifest("1.2.0", 120, true) serves
            // {"versionCode":120,"versionName":"1.2.0","force":true,...}.
            Serve("/pc/update.json", 200, "{\"versionCode\":" + code + ",\"versionName\":\"" + version + "\",\"force\":"
                + (force ? "true" : "false") + ",\"url\":\"/pc/setup.exe\",\"notes\":\"修复问题\"}");
        }

        public int Hits(string path)
        {
            int n = 0;
            // The trailing space keeps "/pc" from also counting requests for "/pc/update.json".
            foreach (string r in Requests) if (r.StartsWith(path + " ", StringComparison.Ordinal)) n++;
            return n;
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                Requests.Enqueue(c.Request.Url.AbsolutePath + " " + c.Request.UserAgent);
                Tuple<int, byte[], string> r;
                // A path with no entry gets a 404 with an empty body and no redirect.
                if (!routes.TryGetValue(c.Request.Url.AbsolutePath, out r)) r = Tuple.Create(404, new byte[0], (string)null);
                c.Response.StatusCode = r.Item1;
                if (r.Item3 != null) c.Response.RedirectLocation = r.Item3;
                c.Response.OutputStream.Write(r.Item2, 0, r.Item2.Length);
                c.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
