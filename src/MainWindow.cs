/*
 * Hosts the calculator's HTML interface in a WebView2 control and connects it to the licensing and
 * trial logic. The constructor loads the license, builds the menu and status bar, and starts the
 * browser once the window is shown. The page is served from the app folder beside the executable
 * through a virtual host name. Page and window exchange JSON messages: the page asks for status, a
 * trial use or activation, and the window replies with license.status or trial.result messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObsaZa {
    internal sealed class MainWindow : Form {
        private const string Host = "https://ambulance.ixvemex.example/";
        private readonly JavaScriptSerializer json;
        private readonly WebView2 web;
        private ToolStripStatusLabel statusMode, statusHelp;
        private LicenseInfo license;
        /// <summary>
        /// Set by each NavigationCompleted; Execute does nothing while it is false, so menu clicks
        /// before the page loads are dropped.
        /// </summary>
        private bool browserReady;

        private static string appRoot {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app"); }
        }

        public MainWindow() {
            json = new JavaScriptSerializer();
            web = new WebView2();
            Text = "Medicare Ambulance Fee Calculator Pro — 2026 | IxveMexSoftware.example";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1480, 910);
            MinimumSize = new Size(990, 650);
            try {
                string icon = Path.Combine(appRoot, "IxveMexAmbulance.ico");
                if (File.Exists(icon)) Icon = new Icon(icon);
            } catch { }
            // Loaded before UpdateStatus, which reads Edition and UserId.
            license = Licensing.Load();
            var status = new StatusStrip();
            statusMode = new ToolStripStatusLabel();
            statusHelp = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleRight };
            statusHelp.Text = "2026 Medicare ground ambulance · Offline calculation · Not affiliated with CMS";
            status.Items.Add(statusMode);
            status.Items.Add(statusHelp);
            var menu = new MenuStrip();
            menu.Items.Add("Calculator", null, (s, e) => Navigate("calculator"));
            menu.Items.Add("Help", null, (s, e) => Navigate("help"));
            menu.Items.Add("Register…", null, (s, e) => Register());
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(239, 244, 248);
            Controls.Add(web);
            Controls.Add(status);
            status.Dock = DockStyle.Bottom;
            Controls.Add(menu);
            MainMenuStrip = menu;
            UpdateStatus();
            // Browser start-up runs asynchronously after the form is first shown, keeping the
            // constructor synchronous.
            Shown += async (s, e) => await InitializeWebAsync();
        }

        /// <summary>
        /// Trial mode depends on the literal demo edition; any other edition shows as registered.
        /// </summary>
        private void UpdateStatus() {
            statusMode.Text = license.Edition == "demo"
                ? "TRIAL — " + TrialUsage.Remaining + " of " + TrialUsage.Limit + " uses left — User ID: " + license.UserId
                : "REGISTERED — User ID: " + license.UserId + " | Full Calculator";
        }

        private async Task InitializeWebAsync() {
            try {
                if (!File.Exists(Path.Combine(appRoot, "index.html")))
                    throw new Exception("The app folder is missing. Keep it beside the EXE.");
                // The WebView2 user data lives under the licensing data folder rather than beside
                // the executable.
                string dataFolder = Path.Combine(Licensing.DataPath, "WebView2 Profile");
                Directory.CreateDirectory(dataFolder);
                var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
                await web.EnsureCoreWebView2Async(environment);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // Lets pages load over https from Host. This name and Host must agree, since
                // OnNavigation and OnMessage compare against Host.
                web.CoreWebView2.SetVirtualHostNameToFolderMapping("ambulance.ixvemex.example", appRoot, CoreWebView2HostResourceAccessKind.DenyCors);
                web.CoreWebView2.WebMessageReceived += OnMessage;
                web.CoreWebView2.NavigationStarting += OnNavigation;
                web.CoreWebView2.NavigationCompleted += (s, args) => {
                    // A failed navigation clears readiness, disabling Execute until a later
                    // navigation succeeds.
                    browserReady = args.IsSuccess;
                    if (browserReady) PostStatus(false);
                };
                web.Source = new Uri(Host + "index.html");
            } catch (Exception exc) {
                MessageBox.Show("The desktop interface could not start.\r\n\r\n" + exc.Message +
                    "\r\n\r\nInstall Microsoft Edge WebView2 Runtime if it is missing.",
                    "IxveMex Windows Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Navigate(string page) {
            // Serializing the page name yields a quoted, escaped JavaScript string literal; the
            // guard skips the call if the page defines no such function.
            Execute("window.desktopNavigate && window.desktopNavigate(" + json.Serialize(page) + ")");
        }
        private void Register() {
            Execute("window.desktopShowRegistration && window.desktopShowRegistration()");
        }
        /// <summary>
        /// async void, so callers do not wait; script errors are swallowed.
        /// </summary>
        private async void Execute(string code) {
            if (!browserReady) return;
            try { await web.CoreWebView2.ExecuteScriptAsync(code); } catch { }
        }

        /// <summary>
        /// Pages under Host load normally; any other navigation is cancelled, and http or https
        /// targets open in the default browser instead.
        /// </summary>
        private void OnNavigation(object sender, CoreWebView2NavigationStartingEventArgs e) {
            if (e.Uri.StartsWith(Host, StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            Uri uri;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http")) {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                catch { }
            }
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
            try {
                // Messages from pages outside Host are ignored.
                if (!args.Source.StartsWith(Host, StringComparison.OrdinalIgnoreCase)) return;
                var data = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                object typeValue;
                if (!data.TryGetValue("type", out typeValue)) return;
                string type = Convert.ToString(typeValue);
                if (type == "license.status") { PostStatus(false); return; }
                if (type == "trial.consume") {
                    // Echoed back so the page can match the reply to its request; if absent it is
                    // 0.
                    int requestId = data.ContainsKey("requestId") ? Convert.ToInt32(data["requestId"]) : 0;
                    int remaining = TrialUsage.Remaining;
                    string message = "";
                    // Short-circuits: pro and basic editions never call Consume, so remaining
                    // keeps the value read above; for demo, Consume sets both remaining and
                    // message.
                    bool allowed = license.Edition == "pro" || license.Edition == "basic"
                        || TrialUsage.Consume(out remaining, out message);
                    if (allowed && license.Edition != "demo") message = "Registered license: unlimited calculations.";
                    UpdateStatus();
                    var trialResult = new Dictionary<string, object> {
                        {"type","trial.result"}, {"requestId",requestId}, {"allowed",allowed},
                        {"remaining",remaining}, {"limit",TrialUsage.Limit}, {"message",message}
                    };
                    web.CoreWebView2.PostWebMessageAsJson(json.Serialize(trialResult));
                    return;
                }
                if (type == "license.activate") {
                    string key = data.ContainsKey("key") ? Convert.ToString(data["key"]) : "";
                    LicenseInfo result = Licensing.Activate(key);
                    // A failed activation keeps the current license and copies only its message,
                    // so a wrong entry does not drop an existing registration.
                    if (result.Activated) license = result; else license.Message = result.Message;
                    UpdateStatus();
                    PostStatus(result.Activated);
                }
            } catch (Exception exc) {
                // Any failure replaces the license with a default demo-state object carrying the
                // error text, then posts it.
                license = new LicenseInfo { Message = "Registration processing error: " + exc.Message };
                PostStatus(false);
            }
        }

        /// <summary>
        /// activated is true only in the reply to a successful activation; trialRemaining is read
        /// afresh from the counter file. Nothing is sent before the browser exists.
        /// </summary>
        private void PostStatus(bool newlyActivated) {
            if (web.CoreWebView2 == null) return;
            var payload = new Dictionary<string, object> {
                {"type","license.status"}, {"userId",license.UserId}, {"edition",license.Edition},
                {"customer",license.Customer}, {"expires",license.Expires}, {"message",license.Message},
                {"activated",newlyActivated}, {"trialLimit",TrialUsage.Limit}, {"trialRemaining",TrialUsage.Remaining}
            };
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(payload));
        }
    }
}
