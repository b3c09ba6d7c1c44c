/*
 * Drives the add-in through OfficeHost's AddInHost the way Office loads it, and follows the task
 * pane through its life. The pane opens beside a new document in each of the three applications
 * and follows the ribbon toggle. It is recreated after closing and given to each new window, is
 * removed at shutdown, keeps a WebView2 start failure in view, and opens when the connection comes
 * after startup. Pane and host state are read through the shared Session's OnUi, which runs them
 * on its one UI thread.
 */
using System.Linq;
using System.Threading;
using OfficeHost;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>Connect driven by the Office stand-in as Office drives it.</summary>
    [Collection("office")]
    public class ConnectTests
    {
        readonly Session _s;
        public ConnectTests(Session s) { _s = s; }

        [Theory]
        [InlineData("Word"), InlineData("Excel"), InlineData("PowerPoint")]
        public void StartOpensThePaneBesideTheDocument(string app)
        {
            var host = _s.Start(app);
            // Single also asserts that starting opened exactly one pane.
            var pane = host.Factory.Panes.Single();
            Assert.IsType<DeepSeekAgent.TaskPaneControl>(pane.ContentControl);
            // Visibility and the ribbon button's pressed state are read on the UI thread, and both
            // must be on right after start.
            Assert.True(_s.OnUi(() => pane.Visible && host.Pressed));
            var page = new Bridge(host);
            // The page announces it is ready through the bridge, and the host's reply of type host
            // names the application it runs in.
            page.Post(new Newtonsoft.Json.Linq.JObject { ["type"] = "ready" });
            Assert.Equal(app, (string)page.WaitFor("host")["name"]);
        }

        [Fact]
        public void RibbonButtonHidesAndShowsThePane()
        {
            var host = _s.Start("Word");
            var pane = host.Factory.Panes.Single();
            // Toggle(false) acts as releasing the ribbon button, and both pane and button must go
            // off; Toggle(true) must bring both back.
            _s.OnUi(() => host.Toggle(false));
            Assert.False(_s.OnUi(() => pane.Visible || host.Pressed));
            _s.OnUi(() => host.Toggle(true));
            Assert.True(_s.OnUi(() => pane.Visible && host.Pressed));
        }

        [Fact]
        public void ClosedPaneComesBackWhileWanted_SecondWindowGetsItsOwn_ShutdownDeletesAll()
        {
            var host = _s.Start("Word");
            // Closing the only pane while it is still wanted makes the add-in create a new pane,
            // so the count grows to two and the new one is visible.
            _s.OnUi(() => host.Factory.Panes[0].Close());
            // The pane is recreated asynchronously, so the test pauses before counting.
            Thread.Sleep(1600);
            Assert.Equal(2, host.Factory.Panes.Count);
            Assert.True(_s.OnUi(() => host.Factory.Panes[1].Visible));
            // A second document window gets its own pane, making three.
            _s.OnUi(() => host.App.NewContent());
            Thread.Sleep(1600);
            Assert.Equal(3, host.Factory.Panes.Count);
            _s.OnUi(host.Shutdown);
            // After shutdown every pane has been deleted, so reading Visible on any of them throws
            // through OnUi.
            Assert.All(host.Factory.Panes, p => Assert.ThrowsAny<System.Exception>(() => _s.OnUi(() => p.Visible)));
        }

        [Fact]
        public void WebViewThatFailsToStartLeavesItsErrorInView()
        {
            // The page's port is taken, so the web view's start fails after it was added to the pane.
            // Set on the UI thread, after the web views of earlier panes have started.
            var busy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Holding a listener on an OS-chosen loopback port keeps that port busy.
            busy.Start();
            _s.OnUi(() =>
            {
                // Reflection sets CoreWebView2's private static _firstPane flag to true, and the
                // environment variable points the page at the busy port.
                typeof(Microsoft.Web.WebView2.Core.CoreWebView2).GetField("_firstPane", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, true);
                System.Environment.SetEnvironmentVariable("TRIWORD_WEBVIEW_PORT", ((System.Net.IPEndPoint)busy.LocalEndpoint).Port.ToString());
            });
            try
            {
                var pane = (DeepSeekAgent.TaskPaneControl)_s.Start("Word").Factory.Panes.Single().ContentControl;
                System.Windows.Forms.Label label = null;
                // Polls up to 50 times at 100 ms, about five seconds, until the pane's label
                // mentions WebView2; Single throws if the pane ever holds no label or several.
                for (int i = 0; i < 50 && !(label = _s.OnUi(() => pane.Controls.OfType<System.Windows.Forms.Label>().Single())).Text.Contains("WebView2"); i++) Thread.Sleep(100);
                Assert.Contains("WebView2", label.Text);
                // Child index 0 puts the label at the front of the pane's controls, so the error
                // is not covered by the other controls.
                Assert.Equal(0, _s.OnUi(() => pane.Controls.GetChildIndex(label)));
            }
            finally { System.Environment.SetEnvironmentVariable("TRIWORD_WEBVIEW_PORT", null); busy.Stop(); }
        }

        [Fact]
        public void AfterStartupOpensThePaneInCtpFactoryAvailable()
        {
            // With afterStartup the host connects as it does when the add-in loads after Office is
            // already running, and the pane must still be opened exactly once.
            var host = _s.Start("Word", afterStartup: true);
            Assert.Single(host.Factory.Panes);
        }
    }
}
