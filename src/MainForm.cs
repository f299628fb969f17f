/*
 * Hosts the remote panel in a WebView2 window and keeps navigation, sign-in and media messages
 * under native control. InitAsync builds the browser environment, injects the bundled bridge
 * script, wires the navigation, new-window, message and crash handlers, then either handles a
 * start-up link or opens the panel. OnNavigationStarting decides which URLs stay in the window,
 * which go to the system browser and which bring up the local sign-in page, and
 * OnNavigationCompleted swaps failed loads for an offline page. Browser sign-in stores a verifier
 * in Settings that HandleLink later pairs with the returned code, and the same Settings object
 * keeps window bounds and the skipped update version.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Vybe
{
    internal sealed class MainForm : Form
    {
        private const string PanelHost = "vybe.taltevia.info";
        private static readonly Uri Home = new Uri("https://vybe.taltevia.info/");
        private static readonly Uri Panel = new Uri("https://vybe.taltevia.info/panel");
        private const string UpdateManifest = "https://taltevia.info/downloads/vybe-windows.json";
        private static readonly Color Bg = Color.FromArgb(11, 11, 12);
        private static readonly string Version =
            typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>
        /// Both callers in OnHandleCreated ignore the returned HRESULT, so a failed call just
        /// leaves the default title bar.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Bg };
        private readonly Settings settings = Settings.Load();
        private readonly Smtc smtc;
        /// <summary>
        /// With VYBE_SMOKE=1 the update check is skipped and every finished navigation is logged.
        /// </summary>
        private readonly bool smoke = Environment.GetEnvironmentVariable("VYBE_SMOKE") == "1";
        private string startLink;
        /// <summary>
        /// One-shot message for the sign-in page: ShowSignIn shows it once and then clears it.
        /// </summary>
        private string signinNote = "";

        public MainForm(string link)
        {
            startLink = link;
            Text = "Vybe";
            BackColor = Bg;
            MinimumSize = new Size(760, 520);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 820);
            // Saved bounds are reused only if they overlap some screen's working area, so a window
            // last seen on a disconnected monitor falls back to a centered 1280x820.
            if (settings.Bounds is Rectangle b && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(b)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = b;
                if (settings.Maximized) WindowState = FormWindowState.Maximized;
            }

            Controls.Add(web);
            // The media-control helper gets RunAction as its way back into the page.
            smtc = new Smtc(this, RunAction);

            // InitAsync runs on Load, after the window handle exists, so WebView2 has a parent to
            // attach to.
            Load += async (_, _) => await InitAsync();
            FormClosing += (_, _) =>
            {
                settings.Maximized = WindowState == FormWindowState.Maximized;
                // When maximized or minimized, RestoreBounds holds the normal-size rectangle, so
                // the saved bounds are always the restored size and the Maximized flag is kept
                // separately.
                settings.Bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                settings.Save();
            };
        }

        // Dark title bar, matching the dashboard.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int on = 1;
            DwmSetWindowAttribute(Handle, 20 /* DARK_MODE */, ref on, sizeof(int));
            // The colour is packed red in the low byte: Bg (11, 11, 12) gives 11 + (11 << 8) + (12
            // << 16) = 789259.
            int rgb = Bg.R | (Bg.G << 8) | (Bg.B << 16);
            DwmSetWindowAttribute(Handle, 35 /* CAPTION_COLOR */, ref rgb, sizeof(int));
        }

        // ------------------------------------------------------------------
        // WebView2

        private async Task InitAsync()
        {
            // The browser profile lives under Settings.Dir, so cookies and the panel session
            // persist between runs.
            string dataDir = Path.Combine(Settings.Dir, "WebView2");
            // Turning off Chromium's hardware media key handling keeps the page from taking the
            // media keys itself.
            CoreWebView2EnvironmentOptions options =
                new CoreWebView2EnvironmentOptions("--disable-features=HardwareMediaKeyHandling");

            try
            {
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataDir, options);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Without the WebView2 runtime the app can't work, so the form closes whatever the
                // user answers.
                if (MessageBox.Show(this,
                        "Vybe needs Microsoft Edge WebView2, which comes with Windows 11 and most Windows 10 PCs. " +
                        "Open the download page?", "Vybe", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            }

            CoreWebView2 core = web.CoreWebView2;

            // Tag the user agent so the panel can tell the desktop app apart.
            core.Settings.UserAgent = core.Settings.UserAgent + " VybeWindows/" + Version;
            core.Settings.IsStatusBarEnabled = false;
            // DevTools are available only while a debugger is attached.
            core.Settings.AreDevToolsEnabled = Debugger.IsAttached;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;

            // The embedded bridge.js runs before page scripts on every document, including the
            // local pages made by NavigateToString.
            using (Stream s = GetType().Assembly.GetManifestResourceStream("bridge.js"))
            using (StreamReader r = new StreamReader(s))
                await core.AddScriptToExecuteOnDocumentCreatedAsync(await r.ReadToEndAsync());

            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            // New windows follow the navigation policy: web links go to the browser, other schemes
            // and local paths only when the user clicked them.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                // Every popup is handled here, so WebView2 never opens a window of its own; http
                // and https go to the browser, and other schemes only when the user clicked.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri u) && (u.Scheme is "https" or "http" || e.IsUserInitiated)) OpenExternal(e.Uri);
            };
            core.WebMessageReceived += OnWebMessage;
            core.ProcessFailed += (_, e) =>
            {
                // A crashed or hung renderer reloads the current page; other failure kinds are
                // left alone.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                    || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    core.Reload();
            };

            // A vybe: link from the command line takes the place of the first panel navigation;
            // clearing startLink means it is handled only once.
            if (startLink != null) HandleLink(startLink); else core.Navigate(Panel.ToString());
            startLink = null;

            if (!smoke) CheckForUpdateAsync();
        }

        // Update check: one JSON manifest, version compare, download link opened in the browser.
        private async Task CheckForUpdateAsync()
        {
            try
            {
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    // The manifest is expected to be a JSON object with "version" and "url", plus
                    // optional "notes".
                    string body = await http.GetStringAsync(UpdateManifest);
                    Dictionary<string, object> m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                    if (m == null) return;
                    string version = Get(m, "version") as string;
                    string url = Get(m, "url") as string;
                    // Only https download links are opened; anything else ends the check silently.
                    if (version == null || url == null || !url.StartsWith("https://", StringComparison.Ordinal)) return;
                    // A skip applies to that exact version string, so any later release prompts
                    // again.
                    if (!IsNewer(version, Version) || settings.SkippedVersion == version) return;

                    string notes = Get(m, "notes") as string;
                    DialogResult choice = MessageBox.Show(this,
                        "Vybe " + version + " is available. You have " + Version + "." +
                        (string.IsNullOrEmpty(notes) ? "" : "\n\n" + notes) + "\n\nDownload it now? (No skips this version.)",
                        "Vybe update", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                    // Cancel records nothing, so the same prompt comes back on the next launch.
                    if (choice == DialogResult.Yes)
                    {
                        OpenExternal(url);
                    }
                    else if (choice == DialogResult.No)
                    {
                        settings.SkippedVersion = version;
                        settings.Save();
                    }
                }
            }
            catch (Exception) { /* quiet: no network, no update prompt */ }
        }

        private static object Get(Dictionary<string, object> m, string k)
        {
            return m.TryGetValue(k, out object v) ? v : null;
        }

        private static bool IsNewer(string a, string b)
        {
            int[] Parse(string v)
            {
                // Parts that aren't integers count as 0: "1.2.x" parses to [1, 2, 0].
                return v.Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
            }
            int[] pa = Parse(a), pb = Parse(b);
            // The shorter version is padded with zeros: IsNewer("1.3", "1.2.9") stops at 3 > 2 and
            // returns true, while "1.2" against "1.2.0" ends equal and returns false.
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int da = i < pa.Length ? pa[i] : 0;
                int db = i < pb.Length ? pb[i] : 0;
                if (da != db) return da > db;
            }
            return false;
        }

        // ---- browser sign-in (PKCE) ----
        // The verifier stays with this install; the browser only gets its SHA-256 challenge.

        private void StartBrowserSignIn()
        {
            // 32 random bytes make a 43-character base64url verifier (44 base64 characters with
            // one '=' trimmed).
            byte[] rnd = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
            string verifier = Base64Url(rnd);
            settings.SigninVerifier = verifier;
            // The start time sets the 600-second window that HandleLink enforces.
            settings.SigninStarted = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            settings.Save();

            string challenge;
            using (SHA256 sha = SHA256.Create())
                challenge = Base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(verifier)));

            OpenExternal("https://vybe.taltevia.info/auth/login?app=" + challenge);
            ShowSignIn(waiting: true);
        }

        // A vybe://auth?code=… activation finishes the browser sign-in.
        public void HandleLink(string link)
        {
            // The window is raised even for an empty link, which is what a plain second launch
            // forwards.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            BringToFront(); Activate();
            // Links arriving before WebView2 is ready are dropped; a start-up link waits for
            // InitAsync instead.
            if (string.IsNullOrEmpty(link) || web.CoreWebView2 == null) return;

            if (!Uri.TryCreate(link, UriKind.Absolute, out Uri u)
                || u.Scheme != "vybe" || u.Host != "auth") return;

            string code = HttpUtility.ParseQueryString(u.Query)["code"];
            if (string.IsNullOrEmpty(code)) return;

            // Only the verifier THIS install started is valid, and it's single-use.
            string ours = settings.SigninVerifier;
            long elapsed = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - settings.SigninStarted;
            // A missing verifier (never started or already used) or one older than 600 s is
            // rejected: started at T, a link at T+601 lands on the sign-in page with a note.
            if (string.IsNullOrEmpty(ours) || elapsed > 600)
            {
                signinNote = "That sign-in took too long. Start it again.";
                ShowSignIn(false);
                return;
            }
            // Clearing the verifier before navigating means a replayed link hits the
            // empty-verifier branch above.
            settings.SigninVerifier = null;
            settings.Save();

            // Hand the code and the verifier to the panel, which finishes the sign-in.
            web.CoreWebView2.Navigate("https://vybe.taltevia.info/auth/app?code="
                + Uri.EscapeDataString(code) + "&verifier=" + Uri.EscapeDataString(ours));
        }

        private void ShowSignIn(bool waiting)
        {
            // The inapp=1 flag is what lets this link through the /auth/login check in
            // OnNavigationStarting.
            const string INAPP = "https://vybe.taltevia.info/auth/login?inapp=1";
            string note = signinNote.Length > 0 ? "<p class=note>" + Html(signinNote) + "</p>" : "";
            signinNote = "";
            web.CoreWebView2.NavigateToString(LocalPage(waiting
                ? "<h1>Finish in your browser</h1>\r\n<p>Discord opened in your browser. Approve Vybe there and you'll land "
                    + "back here, signed in.</p>\r\n"
                    + "<div class=row><a class=btn href=\"vybe-app://browser-login\">Open it again</a>\r\n"
                    + "<a class=alt href=\"" + INAPP + "\">Sign in here instead</a></div>"
                : "<h1>Sign in to Vybe</h1>\r\n<p>Vybe uses the Discord account you're already signed in to in your "
                    + "browser. One click to approve, no password.</p>\r\n" + note
                    + "\r\n<div class=row><a class=btn href=\"vybe-app://browser-login\">Continue with Discord</a>\r\n"
                    + "<a class=alt href=\"" + INAPP + "\">Use email and password</a></div>"));
        }

        private static string LocalPage(string body)
        {
            // Wraps a body fragment in the shared dark styling; #0b0b0c is the same colour as Bg.
            return "<!doctype html><meta charset=\"utf-8\"><title>Vybe</title>\r\n" +
                "<style>\r\n" +
                "html,body{margin:0;height:100%;background:#0b0b0c;color:#ededef;" +
                "font:15px/1.5 \"Segoe UI Variable Text\",\"Segoe UI\",system-ui,sans-serif;user-select:none;cursor:default}\r\n" +
                "main{height:100%;display:grid;place-content:center;gap:14px;padding:24px;max-width:440px;margin:0 auto}\r\n" +
                "h1{font-size:24px;font-weight:600;margin:0;letter-spacing:-.01em}\r\n" +
                "p{margin:0;color:#a1a1a6}\r\n" +
                ".note{color:#ededef;border-left:2px solid #ededef;padding-left:10px}\r\n" +
                "code{font:12px Consolas,monospace;color:#6e6e73}\r\n" +
                ".row{display:flex;align-items:center;gap:18px;flex-wrap:wrap;margin-top:6px}\r\n" +
                ".btn{color:#0b0b0c;background:#ededef;text-decoration:none;padding:11px 20px;" +
                "border-radius:2px;font-weight:600;cursor:pointer}\r\n" +
                ".btn:hover{background:#fff}\r\n" +
                ".alt{color:#a1a1a6;font-size:14px;text-underline-offset:3px}\r\n" +
                ".alt:hover{color:#ededef}\r\n" +
                "</style>\r\n<main>" + body + "</main>";
        }

        /// <summary>
        /// '&amp;' is replaced first so the entities added afterwards aren't escaped a second time;
        /// the callers use it for text and double-quoted attribute values.
        /// </summary>
        private static string Html(string s) { return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;"); }

        private static string Base64Url(byte[] data)
        {
            // Standard base64 with '+' and '/' swapped for '-' and '_' and the '=' padding
            // dropped.
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        // Only messages from the panel's own host drive the native media controls.
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The host is compared case-insensitively, so local data pages and Discord pages can't
            // send media messages.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri s) || !s.Host.Equals(PanelHost, StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                // A message that isn't a JSON object fails the pattern or throws, and is ignored
                // either way.
                if (new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.WebMessageAsJson) is Dictionary<string, object> m)
                    smtc.Handle(m);
            }
            catch (Exception) { }
        }

        // Called by the system media controls to run an action in the page.
        private void RunAction(string action, string details)
        {
            // The action is encoded as a quoted JavaScript string, but details is inserted
            // verbatim, so callers must pass a valid JavaScript expression such as a JSON literal.
            if (web.CoreWebView2 == null) return;
            web.CoreWebView2.ExecuteScriptAsync(
                "window.__vybeNative && window.__vybeNative.run(" +
                HttpUtility.JavaScriptStringEncode(action, addDoubleQuotes: true) + ", " + details + ")");
        }


        // ---- navigation policy: stay home, and never strand anyone ----

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // URIs that can't be parsed never load.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri u)) { e.Cancel = true; return; }

            // about/data are part of the load itself: refusing NavigateToString's base
            // would otherwise bounce the offline page straight into its own error.
            if (u.Scheme is "about" or "data") return;

            // vybe-app links never load; only the browser-login host does anything, and other
            // hosts are dropped without a sound.
            if (u.Scheme == "vybe-app")
            {
                // The buttons on our own sign-in page.
                e.Cancel = true;
                if (u.Host == "browser-login") StartBrowserSignIn();
                return;
            }

            if (u.Host.Equals(PanelHost, StringComparison.OrdinalIgnoreCase))
            {
                NameValueCollection q = HttpUtility.ParseQueryString(u.Query);

                // An expired OAuth link lands here with a flag; reopening the browser
                // would only dead-end again, so say what happened and offer a retry.
                if (u.AbsolutePath == "/panel" && q["signin"] == "expired")
                {
                    // The expired-link page is replaced by the local sign-in page with an
                    // explanatory note.
                    e.Cancel = true;
                    signinNote = "That sign-in link expired. Try again.";
                    ShowSignIn(waiting: false);
                    return;
                }

                // Sign-in goes through the browser unless the in-app form was asked for.
                if (u.AbsolutePath == "/auth/login" && q["inapp"] == null && q["app"] == null)
                {
                    e.Cancel = true;
                    if (e.IsUserInitiated) StartBrowserSignIn(); else ShowSignIn(waiting: false);
                    return;
                }
            }

            // The panel and Discord's pages stay in the window.
            if ((u.Scheme == "https" || u.Scheme == "http") && IsInApp(u)) return;

            // Anything not allowed above is cancelled here and at most handed to the system.
            e.Cancel = true;

            // Web links leave for the browser; other schemes only when the user clicked them.
            if (u.Scheme is "https" or "http" || e.IsUserInitiated) OpenExternal(u.ToString());
        }

        // The panel host, or Discord and its subdomains, stays in Vybe; everything else is a browser window.
        private static bool IsInApp(Uri u)
        {
            // The leading dot in ".discord.com" keeps a host such as "notdiscord.com" from
            // matching.
            return u.Host.Equals(PanelHost, StringComparison.OrdinalIgnoreCase)
                || u.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase)
                || u.Host.EndsWith(".discord.com", StringComparison.OrdinalIgnoreCase);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Source is the URL the view shows, which for a failed load is the page that failed.
            string shown = web.CoreWebView2.Source;
            if (smoke) Settings.Log($"finished {shown} ok={e.IsSuccess} status={e.WebErrorStatus}");
            if (e.IsSuccess) return;

            // Our own offline page failing would loop forever; everything else gets one.
            if (e.WebErrorStatus is CoreWebView2WebErrorStatus.ConnectionAborted
                or CoreWebView2WebErrorStatus.OperationCanceled) return;
            if (shown.StartsWith("data:", StringComparison.Ordinal)) return;

            // "Try again" reloads the failed page when it belongs in the window, and the panel
            // otherwise.
            string dest = Uri.TryCreate(shown, UriKind.Absolute, out Uri u) && IsInApp(u) ? shown : Panel.ToString();
            web.CoreWebView2.NavigateToString(LocalPage(
                "<h1>Can't reach Vybe</h1>\r\n" +
                "<p>Check your connection. The panel comes back as soon as vybe.taltevia.info answers.</p>\r\n" +
                "<code>" + Html(e.WebErrorStatus.ToString()) + "</code>\r\n" +
                "<div class=row><a class=btn href=\"" + Html(dest) + "\">Try again</a></div>"));
        }

        private static void OpenExternal(string url)
        {
            // Failures such as a scheme with no registered handler are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}
