// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core / .WinForms).
using System;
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
        public static void SetLoaderDllFolderPath(string folder) { }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        { return Task.FromResult(new CoreWebView2Environment()); }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }
        public void Navigate(string uri) { }
        public void PostWebMessageAsJson(string json) { }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
