// Stand-in for Microsoft's WebView2 control (the package Microsoft.Web.WebView2), used off
// Windows, where the Edge WebView2 runtime, the renderer behind it, is missing. It has only the
// members MainForm uses, under their real names and types. It navigates as the real control
// does, raising its events later on the UI thread, fetches http(s) pages for real with
// HttpClient, and shows the current document plainly: its text, with each <a href> a link. It
// runs no script; it keeps the scripts it is given, and a test plays the page's postMessage
// and window.open.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the call finishes at once. The real control
        /// starts its browser here and fails when the WebView2 runtime is missing, which this stub
        /// never does.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The extra browser arguments are dropped; the real options keep them for the browser
        /// process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Only the user data folder is used, created if absent. The real call also uses the
        /// browser folder and options and throws WebView2RuntimeNotFoundException when no runtime
        /// is found, while this stub always succeeds.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) System.IO.Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// A fixed string in this stub; the real default is the user agent of the Edge browser
        /// behind the control.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, ConnectionAborted, CannotConnect, HostNameNotResolved, OperationCanceled }

    public enum CoreWebView2ProcessFailedKind { RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus? error)
        {
            IsSuccess = error == null;
            WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    // Raised only when a renderer process fails, and this stand-in has none.
    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly Control view;
        private LinkLabel page;
        private int navigation, pending;

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        // Stand-in only, for a test to read: the scripts given to run in every document and the
        // scripts asked to run now, and whether any event or fetch is still to come.
        public List<string> DocumentScripts { get; } = new List<string>();
        public List<string> ExecutedScripts { get; } = new List<string>();
        public bool Busy => pending > 0;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            DocumentScripts.Add(javaScript);
            return Task.FromResult(DocumentScripts.Count.ToString());
        }

        /// <summary>
        /// The script is only recorded and the result is always the JSON text null, whereas the
        /// real call runs it in the page and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        // Stand-in only: what a page's chrome.webview.postMessage would raise.
        public void ReceiveWebMessage(string source, string webMessageAsJson)
        {
            Later(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, webMessageAsJson)));
        }

        // Stand-in only: what a page's window.open, or a click on a target=_blank link, would raise.
        public void RequestNewWindow(string uri, bool user)
        {
            Later(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri, user)));
        }

        public void Navigate(string uri) { Start(uri, false); }

        public void NavigateToString(string htmlContent)
        {
            Start("data:text/html;charset=utf-8," + Uri.EscapeDataString(htmlContent), false);
        }

        public void Reload() { Start(Source, false); }

        // A newer navigation supersedes an older one, whose later steps are then dropped.
        private void Start(string uri, bool user)
        {
            int id = Interlocked.Increment(ref navigation);
            Later(() =>
            {
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri, user);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { Finish(id, CoreWebView2WebErrorStatus.OperationCanceled, null); return; }
                if (id != navigation) return;
                Source = uri;
                if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Interlocked.Increment(ref pending);
                    Fetch(uri).ContinueWith(t =>
                    {
                        Later(() => Finish(id, t.Result.error, t.Result.body));
                        Interlocked.Decrement(ref pending);
                    });
                }
                else Finish(id, null, uri.StartsWith("data:", StringComparison.Ordinal)
                    ? Uri.UnescapeDataString(uri.Substring(uri.IndexOf(',') + 1)) : "");
            });
        }

        private async Task<(CoreWebView2WebErrorStatus? error, string body)> Fetch(string uri)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                    using (HttpResponseMessage response = await Http.SendAsync(request))
                        return (null, await response.Content.ReadAsStringAsync());
                }
            }
            catch (TaskCanceledException) { return (CoreWebView2WebErrorStatus.Timeout, null); }
            catch (Exception e)
            {
                // HttpClient wraps the socket's error that tells what failed.
                switch ((e.InnerException as SocketException)?.SocketErrorCode)
                {
                    case SocketError.HostNotFound: return (CoreWebView2WebErrorStatus.HostNameNotResolved, null);
                    case SocketError.ConnectionRefused: return (CoreWebView2WebErrorStatus.CannotConnect, null);
                    case SocketError.TimedOut: return (CoreWebView2WebErrorStatus.Timeout, null);
                    default: return (CoreWebView2WebErrorStatus.Unknown, null);
                }
            }
        }

        private void Finish(int id, CoreWebView2WebErrorStatus? error, string document)
        {
            if (id != navigation) return;
            if (document != null) Show(document);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(error));
        }

        // The document's text, block elements on lines of their own, with each <a href> a link
        // that starts a user-initiated navigation.
        private void Show(string html)
        {
            if (page == null)
            {
                page = new LinkLabel { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericSansSerif, 12f) };
                page.ForeColor = view.BackColor.GetBrightness() < 0.5 ? Color.WhiteSmoke : Color.Black;
                page.LinkClicked += (_, e) => Start((string)e.Link.LinkData, true);
                view.Controls.Add(page);
            }
            StringBuilder text = new StringBuilder();
            List<LinkLabel.Link> links = new List<LinkLabel.Link>();
            string href = null;
            int start = 0;
            html = Regex.Replace(html, @"<(style|script|title)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            foreach (Match m in Regex.Matches(html, @"<(/?)([!\w]+)([^>]*)>|[^<]+"))
            {
                string tag = m.Groups[2].Value.ToLowerInvariant();
                bool lineStart = text.Length == 0 || text[text.Length - 1] == '\n';
                if (tag == "")
                {
                    string piece = WebUtility.HtmlDecode(Regex.Replace(m.Value, @"\s+", " "));
                    text.Append(lineStart ? piece.TrimStart() : piece);
                }
                else if (tag == "a" && m.Groups[1].Value == "")
                {
                    Match target = Regex.Match(m.Groups[3].Value, "href=(\"([^\"]*)\"|([^\\s\"]+))");
                    href = target.Success ? WebUtility.HtmlDecode(target.Groups[2].Value + target.Groups[3].Value) : null;
                    start = text.Length;
                }
                else if (tag == "a")
                {
                    if (href != null) links.Add(new LinkLabel.Link(start, text.Length - start, href));
                    href = null;
                }
                else if (!lineStart && tag is "h1" or "h2" or "p" or "div" or "br" or "code" or "main") text.Append('\n');
            }
            page.Text = text.ToString();
            page.Links.Clear();
            foreach (LinkLabel.Link link in links) page.Links.Add(link);
        }

        // Events come later on the UI thread, never from inside the call that causes them.
        private void Later(Action step)
        {
            Interlocked.Increment(ref pending);
            view.BeginInvoke((Action)(() =>
            {
                try { step(); }
                finally { Interlocked.Decrement(ref pending); }
            }));
        }
    }
}
