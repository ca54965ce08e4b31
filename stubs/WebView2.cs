// Stand-in for the WebView2 WinForms control and the Edge WebView2 runtime, built in their place off Windows,
// where neither runs. It renders nothing itself: it serves the mapped folder on 127.0.0.1 and hands the page
// to Debian's Chromium. A bridge script put into each HTML page gives it window.chrome.webview; posts come
// back by HTTP, and host messages and scripts reach the page by polling.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    /// <summary>
    /// The real CreateAsync uses browserExecutableFolder to find the runtime; this stub ignores it
    /// and only keeps userDataFolder.
    /// </summary>
    public sealed class CoreWebView2Environment {
        internal string UserDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    /// <summary>
    /// In WebView2 these settings default to true and take effect in the browser. Here they start
    /// false and nothing reads them.
    /// </summary>
    public sealed class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public sealed class CoreWebView2 {
        private const string Bridge = "<script>(function(){var fs=[];window.chrome=window.chrome||{};" +
            "chrome.webview={postMessage:function(m){fetch('/__post',{method:'POST',body:JSON.stringify(m)});}," +
            "addEventListener:function(t,f){if(t==='message')fs.push(f);}," +
            "deliver:function(d){fs.forEach(function(f){f({data:d});});}};" +
            "(function poll(){fetch('/__poll').then(function(r){return r.json();}).then(function(a){a.forEach(function(s){" +
            "try{(0,eval)(s);}catch(e){}});},function(){}).then(function(){setTimeout(poll,300);});})();" +
            "document.addEventListener('click',function(e){var a=e.target.closest&&e.target.closest('a[href]');" +
            "if(a&&a.origin!==location.origin){e.preventDefault();fetch('/__nav',{method:'POST',body:a.href});}},true);" +
            "})();</script>";
        private readonly Control owner;
        private readonly string userDataFolder, local;
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> outbox = new List<string>();
        private string host, folder, page;
        private Process browser;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(Control owner, string userDataFolder) {
            this.owner = owner;
            this.userDataFolder = userDataFolder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            local = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(local);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The host name is stored but never checked, so the loopback server answers any path from
        /// the folder. The access kind is ignored, unlike WebView2, which serves the folder only
        /// under the mapped host and applies that access kind.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
            host = hostName;
            folder = folderPath;
        }

        /// <summary>
        /// WebView2 runs the script and returns its result as JSON. This stub only queues the
        /// script for the page's next poll and always returns "null" at once.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) {
            lock (outbox) outbox.Add(javaScript);
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson) {
            ExecuteScriptAsync("chrome.webview.deliver(" + webMessageAsJson + ")");
        }

        internal void Navigate(Uri uri, Rectangle area) {
            if (Starting(uri.AbsoluteUri)) return;
            page = uri.AbsoluteUri;
            var start = new ProcessStartInfo("chromium", "--app=" + local + uri.PathAndQuery.TrimStart('/') +
                " \"--user-data-dir=" + userDataFolder + "\" --no-sandbox --test-type --no-first-run" +
                " --disable-background-networking --disable-component-update --disable-sync" +
                " --window-position=" + area.X + "," + area.Y + " --window-size=" + area.Width + "," + area.Height) { UseShellExecute = false };
            browser = Process.Start(start);
            // WebView2 raises NavigationCompleted after the page has loaded, with the real
            // outcome. Here it fires as soon as Chromium is started, always marked successful.
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        internal void Close() {
            try { if (browser != null && !browser.HasExited) browser.Kill(); } catch { }
            listener.Close();
        }

        private bool Starting(string uri) {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, args);
            return args.Cancel;
        }

        private void Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                try { Answer(context); } catch { context.Response.StatusCode = 500; }
                try { context.Response.Close(); } catch { }
            }
        }

        private void Answer(HttpListenerContext context) {
            string path = context.Request.Url.AbsolutePath, body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            byte[] bytes;
            string type = "application/json";
            if (path == "/__post" || path == "/__nav") {
                owner.BeginInvoke((Action)(() => {
                    if (path == "/__nav") Starting(body);
                    else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = page, WebMessageAsJson = body });
                }));
                bytes = new byte[0];
            } else if (path == "/__poll") {
                lock (outbox) { bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(outbox)); outbox.Clear(); }
            } else {
                string file = Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/'));
                if (!File.Exists(file)) { context.Response.StatusCode = 404; return; }
                bytes = File.ReadAllBytes(file);
                string extension = Path.GetExtension(file).ToLowerInvariant();
                type = extension == ".html" ? "text/html" : extension == ".js" ? "text/javascript"
                    : extension == ".css" ? "text/css" : "application/octet-stream";
                if (type == "text/html")
                    bytes = Encoding.UTF8.GetBytes(new Regex(@"<head(\s[^>]*)?>").Replace(Encoding.UTF8.GetString(bytes), "$0" + Bridge, 1));
            }
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        private Uri source;

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source {
            get { return source; }
            // In WebView2, setting Source before initialization starts initialization itself. Here
            // CoreWebView2 is still null then, so the setter throws.
            set { source = value; CoreWebView2.Navigate(value, RectangleToScreen(ClientRectangle)); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            // WebView2 accepts a null environment and uses the default one; this stub dereferences
            // it, so null throws.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment.UserDataFolder);
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
