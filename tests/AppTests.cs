/*
 * Tests the app in-process through MainForm with the WebView2 and media-control stubs, plus one
 * test that starts App.exe under mono and follows its log. WindowTest gives every test a fresh
 * temporary data folder by pointing XDG_DATA_HOME at it, where these tests expect Settings.Dir and
 * the log to land. It pumps the Windows Forms message loop until the WebView2 stub has nothing
 * queued. Tests click links through LinkLabel's protected handler, read private fields by
 * reflection and play a Discord peer on a named pipe. Parallel runs are off because the
 * environment variable, synchronization context, registry value and pipe names are shared
 * process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Vybe;
using Windows.Media;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // MainForm as Program creates it, each test with a data folder of its own; the WebView2
    // stand-in plays the browser and the user.
    public abstract class WindowTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a folder of its own.
        /// </summary>
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "vybe-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<Form> forms = new List<Form>();

        protected WindowTest()
        {
            // Set before any form opens, so every Settings call in this test reads and writes
            // under Data. The variable is process-wide, one reason the tests run one at a time.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            // Continuations of awaits begun on this thread are posted back to it and run inside
            // Pump's DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            forms.ForEach(f => f.Dispose());
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }

        private protected MainForm Open(string link)
        {
            MainForm form = new MainForm(link);
            forms.Add(form);
            form.Show();
            Settle(form);
            return form;
        }

        private protected static WebView2 Web(MainForm form) { return form.Controls.OfType<WebView2>().Single(); }

        private static LinkLabel Document(MainForm form) { return Web(form).Controls.OfType<LinkLabel>().Single(); }

        private protected static string Page(MainForm form) { return Document(form).Text; }

        private protected static void Pump(Func<bool> done)
        {
            // DoEvents runs the BeginInvoke callbacks the stub and Smtc queue. Polling every 5 ms,
            // the wait gives up after 20 seconds, and the last check turns a timeout into a
            // failure.
            for (DateTime end = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < end; Thread.Sleep(5))
                Application.DoEvents();
            Assert.True(done(), "timed out");
        }

        // Until the stand-in has shown a document and has no event or fetch to come.
        private protected static void Settle(MainForm form)
        {
            WebView2 web = Web(form);
            // Busy alone would also hold before anything was shown, so the shown LinkLabel is
            // required too. A fetch leaves no gap: its Finish step is queued, raising the count,
            // before the fetch's own count is dropped.
            Pump(() => web.CoreWebView2 != null && !web.CoreWebView2.Busy && web.Controls.Count > 0);
        }

        private protected static void Click(MainForm form, string href)
        {
            LinkLabel document = Document(form);
            LinkLabel.Link link = document.Links.Cast<LinkLabel.Link>().Single(l => (string)l.LinkData == href);
            // Invoking the protected OnLinkClicked raises LinkClicked as a real click would, so
            // the stub starts a user-initiated navigation to the link's address.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(document, new object[] { new LinkLabelLinkClickedEventArgs(link) });
            Settle(form);
        }

        private protected static T Field<T>(object o, string name)
        {
            // Reads a private instance field declared on the object's own type; a wrong name makes
            // GetField return null and the call throw.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
    }

    public class StartTests
    {
        [Fact]
        public void StartShowsOfflinePageAndTakesLinksFromItsPipe()
        {
            // The app runs as its own process, so its data folder comes only through the
            // environment set below.
            string data = Path.Combine(Path.GetTempPath(), "vybe-start-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(data, "Vybe", "vybe.log");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["VYBE_SMOKE"] = "1";
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            Process app = Process.Start(start);
            try
            {
                string[] Finished() => File.Exists(log)
                    ? File.ReadAllLines(log).Where(l => l.Contains(" finished ")).Select(Uri.UnescapeDataString).ToArray() : new string[0];
                WaitFor(() => Finished().Length >= 2);
                // The first finished navigation is the panel, which fails, and the second is the
                // page reading "Can't reach Vybe", which loads.
                Assert.Contains("finished https://vybe.taltevia.info/panel ok=False", Finished()[0]);
                Assert.Contains("Can't reach Vybe", Finished()[1]);
                Assert.Contains("ok=True", Finished()[1]);

                // The pipe name carries the user name, so the link reaches this user's running
                // instance; closing the writer ends the message.
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "info.taltevia.vybe." + Environment.UserName, PipeDirection.Out))
                {
                    pipe.Connect(3000);
                    using (StreamWriter writer = new StreamWriter(pipe)) writer.Write("vybe://auth?code=abc");
                }
                WaitFor(() => Finished().Length >= 3);
                // This fresh folder holds no started sign-in, and the code link is expected to end
                // on the took-too-long page.
                Assert.Contains("That sign-in took too long.", Finished()[2]);
            }
            finally { Process.GetProcessById(app.Id).Kill(); }
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 100 ms for up to 30 seconds, longer than Pump allows.
            for (DateTime end = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < end;) Thread.Sleep(100);
            Assert.True(done(), "timed out");
        }
    }

    public class MainFormTests : WindowTest
    {
        [Fact]
        public void BrowserSignInHandsCodeAndVerifierToThePanelOnce()
        {
            MainForm form = Open(null);
            List<string> started = new List<string>();
            // Added after MainForm's own handler, it records every navigation that starts from
            // here on.
            Web(form).CoreWebView2.NavigationStarting += (_, e) => started.Add(e.Uri);
            Web(form).CoreWebView2.Navigate("https://vybe.taltevia.info/auth/login");
            Settle(form);

            Click(form, "vybe-app://browser-login");
            // Load reads the file, so the verifier must have been saved to disk, not only kept in
            // memory.
            string verifier = Settings.Load().SigninVerifier;
            Assert.Equal(43, verifier.Length);
            Assert.StartsWith("Finish in your browser", Page(form));

            started.Clear();
            form.HandleLink("vybe://auth?code=abc");
            Settle(form);
            // The first navigation after the link carries the code and the saved verifier as query
            // parameters.
            Assert.Equal("https://vybe.taltevia.info/auth/app?code=abc&verifier=" + verifier, started.First());

            // The verifier is single-use: the same link again is refused.
            form.HandleLink("vybe://auth?code=abc");
            Settle(form);
            Assert.Contains("That sign-in took too long.", Page(form));

            started.Clear();
            form.HandleLink("vybe://auth?state=1");
            Settle(form);
            Assert.Empty(started);
        }

        [Fact]
        public void NavigationPolicyKeepsThePanelAndDiscordInTheWindow()
        {
            MainForm form = Open(null);
            Microsoft.Web.WebView2.Core.CoreWebView2 core = Web(form).CoreWebView2;
            Dictionary<string, bool> cancelled = new Dictionary<string, bool>();
            core.NavigationStarting += (_, e) => cancelled[e.Uri] = e.Cancel; // after MainForm's own handler

            core.Navigate("https://vybe.taltevia.info/panel?signin=expired");
            Settle(form);
            Assert.Contains("That sign-in link expired.", Page(form));

            // A script-driven redirect to sign-in opens no browser, so no sign-in starts.
            core.Navigate("https://vybe.taltevia.info/auth/login");
            Settle(form);
            Assert.StartsWith("Sign in to Vybe", Page(form));
            // No verifier was saved, unlike after the clicked browser-login link.
            Assert.Null(Settings.Load().SigninVerifier);

            core.NavigateToString("<p>Links</p><a href=\"https://example.com/\">elsewhere</a>");
            Settle(form);
            string shown = core.Source;
            Click(form, "https://example.com/");
            Assert.True(cancelled["https://example.com/"]);
            // The stub sets Source only after a navigation passes NavigationStarting, so an
            // unchanged Source confirms the cancel.
            Assert.Equal(shown, core.Source);
            // A cancelled Finish passes no document, so the text is still the data page, where the
            // closing p added the line break after "Links".
            Assert.Equal("Links\nelsewhere", Page(form));

            core.Navigate("https://discord.com/login");
            Settle(form);
            Assert.False(cancelled["https://discord.com/login"]);

            // A new window to a local path opens only when the user clicked it.
            string[] opened = new[] { "script.sh", "clicked.sh" }.Select(n => Path.Combine(Data, n)).ToArray();
            // Each script writes a file named after itself with ".ran" added, so that file shows
            // it was opened.
            foreach (string path in opened) File.WriteAllText(path, "#!/bin/sh\necho > \"$0.ran\"\n");
            Process.Start("chmod", "+x " + string.Join(" ", opened)).WaitForExit();
            core.RequestNewWindow(opened[0], false);
            core.RequestNewWindow(opened[1], true);
            Pump(() => File.Exists(opened[1] + ".ran"));
            // Gives the unclicked script a chance to run before its file is checked.
            Thread.Sleep(200);
            Assert.False(File.Exists(opened[0] + ".ran"));
        }

        [Fact]
        public void WindowBoundsSurviveARestartAndABrokenFileLoadsDefaults()
        {
            MainForm form = Open(null);
            form.Bounds = new Rectangle(40, 30, 900, 640);
            form.Close();
            Assert.Equal(new Rectangle(40, 30, 900, 640), Settings.Load().Bounds);
            Assert.False(Settings.Load().Maximized);
            // A new form takes the saved bounds when it is built, before it is shown.
            Assert.Equal(new Rectangle(40, 30, 900, 640), new MainForm(null).Bounds);

            // Saving fresh settings replaces the whole file, so the bounds are gone afterwards.
            new Settings { Maximized = true }.Save();
            Assert.True(Settings.Load().Maximized);

            // Truncated JSON makes Load fall back to defaults rather than throw.
            File.WriteAllText(Path.Combine(Settings.Dir, "settings.json"), "{\"Maximized\":tru");
            Assert.False(Settings.Load().Maximized);
            Assert.Null(Settings.Load().Bounds);
        }
    }

    // The panel's media session, as bridge.js reports it, on the system media controls and Discord.
    public class SmtcTests : WindowTest
    {
        private const string Panel = "https://vybe.taltevia.info/panel";

        private static SystemMediaTransportControls Controls(MainForm form)
        {
            // Goes through MainForm's private smtc field to its private controls field.
            return Field<SystemMediaTransportControls>(Field<object>(form, "smtc"), "controls");
        }

        private static void Post(MainForm form, string source, string json)
        {
            Web(form).CoreWebView2.ReceiveWebMessage(source, json);
            Settle(form);
        }

        /// <summary>
        /// Null artwork leaves no thumbnail, the two actions enable only play and next, and
        /// duration 200 with position 12.5 sets the timeline.
        /// </summary>
        private const string Paused = "{\"type\":\"media\",\"title\":\"Song\",\"artist\":\"Band\",\"album\":\"Record\",\"artwork\":null," +
            "\"state\":\"paused\",\"duration\":200,\"position\":12.5,\"actions\":[\"play\",\"nexttrack\"]}";

        [Fact]
        public void MediaFromThePanelReachesTheControlsAndFromElsewhereNot()
        {
            MainForm form = Open(null);
            SystemMediaTransportControls controls = Controls(form);
            Post(form, "https://discord.com/app", Paused);
            // A message from another source never reaches Smtc, so the controls keep their start:
            // disabled with an empty title.
            Assert.False(controls.IsEnabled);
            Assert.Equal("", controls.DisplayUpdater.MusicProperties.Title);

            Post(form, Panel, Paused);
            Assert.True(controls.IsEnabled);
            Assert.Equal("Song", controls.DisplayUpdater.MusicProperties.Title);
            Assert.Equal("Band", controls.DisplayUpdater.MusicProperties.Artist);
            Assert.Equal(MediaPlaybackStatus.Paused, controls.PlaybackStatus);
            Assert.Equal(new[] { true, false, false, true, false },
                new[] { controls.IsPlayEnabled, controls.IsPauseEnabled, controls.IsStopEnabled, controls.IsNextEnabled, controls.IsPreviousEnabled });
            Assert.Equal(TimeSpan.FromSeconds(12.5), controls.Timeline.Position);
        }

        [Fact]
        public void ButtonsAndSeekingRunThePageHandlers()
        {
            MainForm form = Open(null);
            List<string> executed = Web(form).CoreWebView2.ExecutedScripts;
            // Press raises ButtonPressed on a pool thread; Smtc queues the action on the form, and
            // Pump's DoEvents runs it into ExecuteScriptAsync.
            Controls(form).Press(SystemMediaTransportControlsButton.Next);
            Pump(() => executed.Count == 1);
            Assert.Equal("window.__vybeNative && window.__vybeNative.run(\"nexttrack\", {})", executed[0]);
            Controls(form).RequestPosition(TimeSpan.FromSeconds(42));
            Pump(() => executed.Count == 2);
            Assert.Equal("window.__vybeNative && window.__vybeNative.run(\"seekto\", {\"seekTime\":42})", executed[1]);
        }

        [Fact]
        public void PlayingReachesDiscordAndTurningPresenceOffClearsIt()
        {
            object before;
            // The current value is kept so the finally block can put it back.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Vybe")) before = key.GetValue("DiscordPresence");
            List<Dictionary<string, object>> frames = new List<Dictionary<string, object>>();
            using (NamedPipeServerStream discord = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
            {
                // The peer takes the first frame without checking it, answers with a READY
                // dispatch under opcode 1, then collects every later frame until a read fails.
                Thread peer = new Thread(() =>
                {
                    discord.WaitForConnection();
                    Read(discord);
                    Write(discord, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");
                    // Locked because Pump reads the list on the test thread.
                    for (Dictionary<string, object> frame; (frame = Read(discord)) != null;) lock (frames) frames.Add(frame);
                }) { IsBackground = true };
                peer.Start();
                try
                {
                    MainForm form = Open(null);
                    // Only a playing state with a title sends an activity, so paused is swapped
                    // for playing.
                    Post(form, Panel, Paused.Replace("paused", "playing"));
                    Pump(() => { lock (frames) return frames.Count == 1; });
                    Dictionary<string, object> args = (Dictionary<string, object>)frames[0]["args"];
                    Assert.Equal("SET_ACTIVITY", frames[0]["cmd"]);
                    Assert.Equal("Song", ((Dictionary<string, object>)args["activity"])["details"]);

                    Post(form, Panel, "{\"type\":\"presence\",\"enabled\":false}");
                    Pump(() => { lock (frames) return frames.Count == 2; });
                    // Turning presence off is expected to send a frame with a null activity and to
                    // store 0 in the registry.
                    Assert.Null(((Dictionary<string, object>)frames[1]["args"])["activity"]);
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Vybe")) Assert.Equal(0, key.GetValue("DiscordPresence"));
                }
                finally
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Vybe"))
                        if (before == null) key.DeleteValue("DiscordPresence", false); else key.SetValue("DiscordPresence", before);
                }
            }
        }

        // A frame of Discord's local protocol: [opcode][length][JSON], little-endian.
        private static Dictionary<string, object> Read(Stream pipe)
        {
            byte[] head = new byte[8];
            // Read may return fewer bytes than asked, so it loops. Zero or less means the pipe
            // closed and gives null, which ends the peer's loop.
            for (int got = 0, n; got < 8; got += n) if ((n = pipe.Read(head, got, 8 - got)) <= 0) return null;
            byte[] body = new byte[BitConverter.ToInt32(head, 4)];
            for (int got = 0, n; got < body.Length; got += n) if ((n = pipe.Read(body, got, body.Length - got)) <= 0) return null;
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
        }

        private static void Write(Stream pipe, int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // The READY reply is 32 bytes of JSON, so its frame is 4 opcode bytes, 4 length bytes
            // holding 32, then the body: 40 bytes.
            pipe.Write(BitConverter.GetBytes(op), 0, 4);
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
        }
    }
}
