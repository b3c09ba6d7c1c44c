/*
 * Sets up, once per run, what the office collection's tests share. That is a temp root holding XDG
 * config and data folders, the Portal server on a free loopback port, and an STA thread running a
 * WinForms message loop. The server's /v1 address is written into the machine config, and host and
 * pane work is marshalled to the UI thread through OnUi. OfficeCollection makes xUnit build one
 * Session for all classes in the collection and dispose it at the end, which stops the server and
 * puts back the earlier machine config. Bridge plays the page's part over HTTP: Post sends
 * messages to the host, and WaitFor reads the host's numbered replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using OfficeHost;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>
    /// One UI thread, one Portal stand-in on loopback and private profile folders for the whole run;
    /// every test that needs the host uses this collection.
    /// </summary>
    public class Session : IDisposable
    {
        /// <summary>
        /// Static so that helpers and tests can build paths without an instance; a fresh GUID keeps
        /// runs apart.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "triword-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Portal.Server Portal;
        /// <summary>
        /// The files the Portal server serves; tests write manifests and brand kits here.
        /// </summary>
        public readonly string PortalData = Path.Combine(Root, "portal");
        public readonly string ApiRoot;
        public const string AdminToken = "admin-secret";
        /// <summary>
        /// Created on the UI thread, so Invoke on it runs work there.
        /// </summary>
        Control _ui;
        /// <summary>
        /// The machine config found before the run, or null if there was none; Dispose restores it.
        /// </summary>
        readonly string _machineConfig;

        public Session()
        {
            // Both profile folders lie inside Root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            // Port 0 lets the OS pick a port, and the listener is closed again so the server can
            // take it.
            int port = FreePort();
            ApiRoot = "http://127.0.0.1:" + port;
            Portal = new Portal.Server(port, PortalData, AdminToken);
            Portal.Start();
            Directory.CreateDirectory(Path.GetDirectoryName(DeepSeekAgent.Config.MachineConfigPath));
            if (File.Exists(DeepSeekAgent.Config.MachineConfigPath)) _machineConfig = File.ReadAllText(DeepSeekAgent.Config.MachineConfigPath);
            // Points the add-in's proxy URL at the local server.
            File.WriteAllText(DeepSeekAgent.Config.MachineConfigPath, new JObject { ["proxyUrl"] = ApiRoot + "/v1" }.ToString());
            var ready = new ManualResetEventSlim();
            // CreateControl makes the handle Invoke needs before ready is set, and Application.Run
            // then keeps the message loop pumping; IsBackground lets the process exit while the
            // loop still runs.
            var t = new Thread(() => { _ui = new Control(); _ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            // WinForms UI and COM work need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Blocks until the control exists, so OnUi works once the constructor returns.
            ready.Wait();
            Program.Ui = _ui;
            Program.PatchComActivation();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread and rethrows its exception
        /// here.
        /// </summary>
        public T OnUi<T>(Func<T> f) { return (T)_ui.Invoke(f); }

        /// <summary>A stand-in application with one document, without the add-in.</summary>
        public T NewApp<T>(string appName) where T : OfficeApp { return OnUi(() => { var a = Program.CreateApp(appName); a.NewContent(); return (T)a; }); }

        /// <summary>A stand-in application with one document, the add-in connected to it through Connect.OnConnection.</summary>
        public T Connected<T>(string appName) where T : OfficeApp
        {
            var app = NewApp<T>(appName);
            // OnConnection takes the custom array by ref, so an empty one is passed.
            System.Array custom = new object[0];
            // ext_cm_Startup makes it a connection made while Office starts.
            new DeepSeekAgent.Connect().OnConnection(app, Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref custom);
            return app;
        }

        /// <summary>The chat history of the host's last pane, as its ChatController keeps it.</summary>
        public static JArray History(AddInHost host)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Reflection reads the private _chat of the last pane's control, then its _messages
            // array; the JArray returned is that same object, not a copy.
            var chat = typeof(DeepSeekAgent.TaskPaneControl).GetField("_chat", flags).GetValue(host.Factory.Panes.Last().ContentControl);
            return (JArray)typeof(DeepSeekAgent.ChatController).GetField("_messages", flags).GetValue(chat);
        }

        /// <summary>A tool through the registry as the add-in joins it; the answer parsed.</summary>
        public static JObject Run(DeepSeekAgent.Tools.ToolRegistry reg, string tool, object args) { return JObject.Parse(reg.Execute(tool, JObject.FromObject(args).ToString())); }
        /// <summary>
        /// The overload for work with no result.
        /// </summary>
        public void OnUi(Action a) { _ui.Invoke(a); }

        /// <summary>Office's part for one application: the add-in connected, its pane open.</summary>
        public AddInHost Start(string appName, bool afterStartup = false)
        {
            return OnUi(() =>
            {
                var app = Program.CreateApp(appName);
                app.NewContent();
                // The add-in is loaded from the assembly that holds Connect.
                var host = new AddInHost(app, typeof(DeepSeekAgent.Connect).Assembly, afterStartup);
                // Runs inside OnUi, so connecting and creating the pane happen on the UI thread.
                host.Start();
                return host;
            });
        }

        public void Dispose()
        {
            Portal.Stop();
            // Puts back the earlier machine config, or deletes the one written for the run.
            if (_machineConfig != null) File.WriteAllText(DeepSeekAgent.Config.MachineConfigPath, _machineConfig);
            else File.Delete(DeepSeekAgent.Config.MachineConfigPath);
        }
    }

    [CollectionDefinition("office")]
    public class OfficeCollection : ICollectionFixture<Session> { }

    /// <summary>The page's side of the WebView2 bridge, as a script uses it.</summary>
    public class Bridge
    {
        /// <summary>
        /// Shared by all bridges; each request may take up to 60 s.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        readonly string _base;
        /// <summary>
        /// The sequence number of the last message read; WaitFor asks only for later ones, so each
        /// message is seen once per Bridge.
        /// </summary>
        int _after;
        public Bridge(AddInHost host)
        {
            // Binds to the host's last pane.
            var pane = (DeepSeekAgent.TaskPaneControl)host.Factory.Panes.Last().ContentControl;
            _base = null;
            // Up to 100 tries, 100 ms apart, until the web view has a source; its scheme, host and
            // port become the base URL.
            for (int i = 0; i < 100 && _base == null; i++)
            {
                var wv = pane.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().FirstOrDefault();
                string src = wv?.CoreWebView2?.Source;
                if (src != null) _base = new Uri(src).GetLeftPart(UriPartial.Authority); else Thread.Sleep(100);
            }
        }

        public void Post(JObject message)
        {
            // Blocks, and throws if the host answers with a non-success status.
            Http.PostAsync(_base + "/webview/post", new StringContent(message.ToString(), Encoding.UTF8)).Result.EnsureSuccessStatusCode();
        }

        /// <summary>Messages from the host until one matches, or throws after the timeout.</summary>
        public JObject WaitFor(Func<JObject, bool> match, int seconds = 20, System.Collections.Generic.List<JObject> seen = null)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                // Polls without pausing and fetches only messages after _after.
                var list = JArray.Parse(Http.GetStringAsync(_base + "/webview/messages?after=" + _after).Result);
                foreach (JObject x in list)
                {
                    // Advanced before matching, so messages passed over are not offered to a later
                    // WaitFor.
                    _after = (int)x["seq"];
                    var m = (JObject)x["message"];
                    // When given, seen collects every message examined, the match included.
                    seen?.Add(m);
                    if (match(m)) return m;
                }
            }
            // Reached only when no match arrived before the deadline.
            throw new TimeoutException("no such message from the host");
        }

        /// <summary>
        /// Matches on the type field alone and does not collect the messages seen.
        /// </summary>
        public JObject WaitFor(string type, int seconds = 20) { return WaitFor(m => (string)m["type"] == type, seconds); }
    }
}
