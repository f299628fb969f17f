/*
 * Mirrors the page's media messages onto Windows' system media controls and a Discord activity,
 * and sends the controls' button presses and seek requests back to the page. Handle takes each
 * message as a dictionary of deserialized JSON. A "presence" message only switches Discord on or
 * off. A "media" message rewrites the display, playback status, enabled buttons and timeline, then
 * the Discord activity. The constructor's events go the other way: each is queued onto the owner
 * form's thread and handed to the run callback as an action name and a JSON details string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Windows.Media;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace Vybe
{
    // Windows' system media controls and Discord's status, both following the panel's media
    // session as bridge.js reports it; the controls' buttons run the page's own handlers.
    internal sealed class Smtc
    {
        private readonly Form owner;
        /// <summary>
        /// Takes an action name and its details as JSON text, such as "seekto" with
        /// {"seekTime":42}.
        /// </summary>
        private readonly Action<string, string> run;
        // The player is never given media: it only lends its controls, and its own command
        // handling is off so every button reaches the page.
        private readonly MediaPlayer player = new MediaPlayer();
        private readonly SystemMediaTransportControls controls;
        private readonly DiscordPresence presence = new DiscordPresence();

        public Smtc(Form owner, Action<string, string> run)
        {
            this.owner = owner;
            this.run = run;
            player.CommandManager.IsEnabled = false;
            controls = player.SystemMediaTransportControls;
            controls.IsEnabled = false; // until something plays

            // Both events arrive on another thread; the page is only touched on the UI thread.
            controls.ButtonPressed += (_, e) =>
            {
                // Any button not named here maps to null and is ignored.
                string action = e.Button switch
                {
                    SystemMediaTransportControlsButton.Play => "play",
                    SystemMediaTransportControlsButton.Pause => "pause",
                    SystemMediaTransportControlsButton.Stop => "stop",
                    SystemMediaTransportControlsButton.Next => "nexttrack",
                    SystemMediaTransportControlsButton.Previous => "previoustrack",
                    _ => null
                };
                if (action != null) Run(action, "{}");
            };
            // Invariant formatting keeps a point as the decimal separator in every locale: 12.5
            // seconds gives {"seekTime":12.5}, never 12,5, and 42 gives {"seekTime":42}.
            controls.PlaybackPositionChangeRequested += (_, e) => Run("seekto",
                "{\"seekTime\":" + e.RequestedPlaybackPosition.TotalSeconds.ToString(CultureInfo.InvariantCulture) + "}");
        }

        private void Run(string action, string details)
        {
            // BeginInvoke only queues the call on the form's thread and returns at once, so the
            // event thread never waits on the page.
            owner.BeginInvoke((Action)(() => run(action, details)));
        }

        public void Handle(Dictionary<string, object> m)
        {
            string type = Get(m, "type") as string;
            // The enabled flag changes only when it arrived as a real bool; every type but "media"
            // ends here.
            if (type == "presence" && Get(m, "enabled") is bool enabled) presence.Enabled = enabled;
            if (type != "media") return;

            string title = Get(m, "title") as string;
            string artist = Get(m, "artist") as string;
            string album = Get(m, "album") as string;
            string artwork = Get(m, "artwork") as string;
            string state = Get(m, "state") as string;
            double? duration = Seconds(Get(m, "duration"));
            double? position = Seconds(Get(m, "position"));
            // Non-string entries are dropped, and a missing list leaves every button below
            // disabled.
            List<string> actions = (Get(m, "actions") as IEnumerable)?.OfType<string>().ToList() ?? new List<string>();

            SystemMediaTransportControlsDisplayUpdater display = controls.DisplayUpdater;
            display.Type = MediaPlaybackType.Music;
            display.MusicProperties.Title = title ?? "";
            display.MusicProperties.Artist = artist ?? "";
            display.MusicProperties.AlbumTitle = album ?? "";
            // Only an absolute http or https address becomes the thumbnail; a relative path,
            // another scheme or null clears it.
            display.Thumbnail = Uri.TryCreate(artwork, UriKind.Absolute, out Uri art) && (art.Scheme == "https" || art.Scheme == "http")
                ? RandomAccessStreamReference.CreateFromUri(art) : null;
            display.Update();

            controls.PlaybackStatus = state == "playing" ? MediaPlaybackStatus.Playing
                : state == "paused" ? MediaPlaybackStatus.Paused : MediaPlaybackStatus.Stopped;
            controls.IsEnabled = !string.IsNullOrEmpty(title);
            controls.IsPlayEnabled = actions.Contains("play");
            controls.IsPauseEnabled = actions.Contains("pause");
            controls.IsStopEnabled = actions.Contains("stop");
            controls.IsNextEnabled = actions.Contains("nexttrack");
            controls.IsPreviousEnabled = actions.Contains("previoustrack");
            // The timeline changes only when a numeric duration came, and a missing position
            // starts it at zero. With duration 200 and position 12.5 it runs from 0 to 200
            // seconds, seekable to the end, at 12.5.
            if (duration is double length)
                controls.UpdateTimelineProperties(new SystemMediaTransportControlsTimelineProperties
                {
                    StartTime = TimeSpan.Zero,
                    EndTime = TimeSpan.FromSeconds(length),
                    MaxSeekTime = TimeSpan.FromSeconds(length),
                    Position = TimeSpan.FromSeconds(position ?? 0)
                });

            // Anything but playing with a title clears Discord's status, even while the system
            // controls still show a paused track.
            if (state != "playing" || string.IsNullOrEmpty(title)) { presence.Show(null); return; } // clears it

            // Discord's status leaves out what the page doesn't know.
            Dictionary<string, object> activity = new Dictionary<string, object> { ["details"] = title };
            if (!string.IsNullOrEmpty(artist)) activity["state"] = artist;
            if (position is double at)
            {
                // Back-dating the start makes Discord's elapsed clock match: at position 12.5 the
                // start is now minus 12500 ms, and a 200-second duration puts the end 200000 ms
                // after it. Fractions of a millisecond are truncated.
                long start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)(at * 1000);
                Dictionary<string, object> timestamps = new Dictionary<string, object> { ["start"] = start };
                if (duration is double total) timestamps["end"] = start + (long)(total * 1000);
                activity["timestamps"] = timestamps;
            }
            Dictionary<string, object> assets = new Dictionary<string, object>();
            // Unlike the thumbnail, the artwork text goes to Discord as it came, with no scheme
            // check.
            if (!string.IsNullOrEmpty(artwork)) assets["large_image"] = artwork;
            if (!string.IsNullOrEmpty(album)) assets["large_text"] = album;
            if (assets.Count > 0) activity["assets"] = assets;
            presence.Show(activity);
        }

        private static object Get(Dictionary<string, object> m, string k)
        {
            // A missing key gives null, so an absent field behaves as a null one.
            return m.TryGetValue(k, out object v) ? v : null;
        }

        // JavaScriptSerializer gives whole numbers as int and others as decimal.
        private static double? Seconds(object v)
        {
            // Strings, bools and null give null, so "200" sent as text counts as no duration.
            return v is int or long or decimal or double ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : (double?)null;
        }
    }
}
