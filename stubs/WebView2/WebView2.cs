// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core / .WinForms). Navigate serves the
// folder mapped to the virtual host on http://127.0.0.1:PORT/ (port from TRIWORD_WEBVIEW_PORT for
// the first pane, else a free one), injects window.chrome.webview into the page and carries the web
// messages over plain HTTP: POST /webview/post (page → host), GET /webview/messages?after=N (host → page).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny = 0, Allow = 1, DenyCors = 2 }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; }
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Does nothing here; in WebView2 it sets the folder the loader DLL is loaded from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folder) { }
        /// <summary>
        /// All three arguments are ignored here and the returned task is already complete, whereas
        /// in WebView2 they choose the browser runtime folder, the user data folder and the
        /// options.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        { return Task.FromResult(new CoreWebView2Environment()); }
    }

    public class CoreWebView2
    {
        const string Bridge = @"<script>(function(){var after=0,handlers=[];
window.chrome=window.chrome||{};window.chrome.webview={
postMessage:function(m){fetch('/webview/post',{method:'POST',body:JSON.stringify(m)});},
addEventListener:function(t,f){if(t==='message')handlers.push(f);}};
function poll(){fetch('/webview/messages?after='+after).then(function(r){return r.json();}).then(function(list){
list.forEach(function(x){after=x.seq;handlers.forEach(function(h){h({data:x.message});});});poll();})
.catch(function(){setTimeout(poll,1000);});}poll();})();</script>";
        static bool _firstPane = true;

        readonly SynchronizationContext _ui;
        readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _posted = new List<string>();
        HttpListener _listener;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public string Source { get; private set; }

        internal CoreWebView2(SynchronizationContext ui) { _ui = ui; }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        { _folders[hostName] = folderPath; }

        /// <summary>
        /// Unlike WebView2, which shows the page inside the control, this serves the mapped folder
        /// on a new loopback listener for each call, and Source becomes that loopback address
        /// rather than the URI passed in.
        /// </summary>
        public void Navigate(string uri)
        {
            var target = new Uri(uri);
            string folder;
            if (!_folders.TryGetValue(target.Host, out folder)) throw new ArgumentException("Нет папки для " + target.Host);
            int port = 0;
            if (_firstPane) int.TryParse(Environment.GetEnvironmentVariable("TRIWORD_WEBVIEW_PORT"), out port);
            _firstPane = false;
            if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(() => Serve(folder)) { IsBackground = true }.Start();
            Source = "http://127.0.0.1:" + port + target.PathAndQuery;
            Console.WriteLine("WebView2 stand-in: " + Source);
        }

        public void PostWebMessageAsJson(string json)
        {
            lock (_posted) { _posted.Add(json); Monitor.PulseAll(_posted); }
        }

        internal void Close() { try { _listener?.Close(); } catch { } }

        void Serve(string folder)
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                Task.Run(() => { try { Handle(ctx, folder); } catch { try { ctx.Response.Abort(); } catch { } } });
            }
        }

        void Handle(HttpListenerContext ctx, string folder)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            if (path == "/webview/post" && ctx.Request.HttpMethod == "POST")
            {
                string json; using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) json = r.ReadToEnd();
                var args = new CoreWebView2WebMessageReceivedEventArgs(json);
                // When no synchronization context was captured, the event is raised on a pool
                // thread here; WebView2 raises it on the UI thread.
                if (_ui != null) _ui.Post(_ => WebMessageReceived?.Invoke(this, args), null);
                else WebMessageReceived?.Invoke(this, args);
                Reply(ctx, 200, "application/json", Encoding.UTF8.GetBytes("{}"));
            }
            else if (path == "/webview/messages")
            {
                int after; int.TryParse(ctx.Request.QueryString["after"], out after);
                var sb = new StringBuilder("[");
                lock (_posted)
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                    while (_posted.Count <= after && DateTime.UtcNow < deadline) Monitor.Wait(_posted, TimeSpan.FromSeconds(1));
                    for (int i = after; i < _posted.Count; i++)
                        sb.Append(i > after ? "," : "").Append("{\"seq\":").Append(i + 1).Append(",\"message\":").Append(_posted[i]).Append('}');
                }
                Reply(ctx, 200, "application/json", Encoding.UTF8.GetBytes(sb.Append(']').ToString()));
            }
            else
            {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
                if (!file.StartsWith(root) || !File.Exists(file)) { Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found")); return; }
                byte[] body = File.ReadAllBytes(file);
                string type = file.EndsWith(".html") ? "text/html; charset=utf-8" : file.EndsWith(".js") ? "text/javascript" : file.EndsWith(".css") ? "text/css" : "application/octet-stream";
                if (file.EndsWith(".html"))
                {
                    string html = Encoding.UTF8.GetString(body);
                    int at = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                    body = Encoding.UTF8.GetBytes(at < 0 ? Bridge + html : html.Insert(at + 6, Bridge));
                }
                Reply(ctx, 200, type, body);
            }
        }

        static void Reply(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The control shows the address where the page is served.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored and the core is created at once on the caller's context; in
        /// WebView2 this starts the browser asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(SynchronizationContext.Current);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString("Страница панели: " + CoreWebView2?.Source, Font, System.Drawing.Brushes.Black, 8, 8);
        }

        protected override void Dispose(bool disposing) { CoreWebView2?.Close(); base.Dispose(disposing); }
    }
}
