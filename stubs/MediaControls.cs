// Stand-in for Windows' system media transport controls (WinRT, part of Windows; on Windows the
// package Microsoft.Windows.SDK.Contracts brings them to .NET Framework). It has only the members
// Smtc calls, under their real names and types, and keeps what it is told. Two stand-in-only
// calls play the user's part at the system overlay; each raises its event from another thread,
// as Windows does.
using System;
using System.Threading;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public sealed class RandomAccessStreamReference
    {
        public static RandomAccessStreamReference CreateFromUri(Uri uri) { return new RandomAccessStreamReference(); }
    }
}

namespace Windows.Media
{
    public enum MediaPlaybackStatus { Closed, Stopped, Playing, Paused }

    public enum MediaPlaybackType { Unknown, Music }

    public enum SystemMediaTransportControlsButton { Play, Pause, Stop, Next, Previous }

    public sealed class MusicDisplayProperties
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string AlbumTitle { get; set; } = "";
    }

    public sealed class SystemMediaTransportControlsDisplayUpdater
    {
        public MediaPlaybackType Type { get; set; }
        public MusicDisplayProperties MusicProperties { get; } = new MusicDisplayProperties();
        public RandomAccessStreamReference Thumbnail { get; set; }

        // The overlay is Windows' own; here the properties themselves are what is shown.
        public void Update() { }
    }

    public sealed class SystemMediaTransportControlsTimelineProperties
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public TimeSpan MaxSeekTime { get; set; }
        public TimeSpan Position { get; set; }
    }

    public sealed class SystemMediaTransportControlsButtonPressedEventArgs
    {
        internal SystemMediaTransportControlsButtonPressedEventArgs(SystemMediaTransportControlsButton button) { Button = button; }
        public SystemMediaTransportControlsButton Button { get; }
    }

    public sealed class PlaybackPositionChangeRequestedEventArgs
    {
        internal PlaybackPositionChangeRequestedEventArgs(TimeSpan position) { RequestedPlaybackPosition = position; }
        public TimeSpan RequestedPlaybackPosition { get; }
    }

    public sealed class SystemMediaTransportControls
    {
        internal SystemMediaTransportControls() { }

        public bool IsEnabled { get; set; }
        public bool IsPlayEnabled { get; set; }
        public bool IsPauseEnabled { get; set; }
        public bool IsStopEnabled { get; set; }
        public bool IsNextEnabled { get; set; }
        public bool IsPreviousEnabled { get; set; }
        public MediaPlaybackStatus PlaybackStatus { get; set; } = MediaPlaybackStatus.Closed;
        public SystemMediaTransportControlsDisplayUpdater DisplayUpdater { get; } = new SystemMediaTransportControlsDisplayUpdater();

        // Stand-in only: the timeline last given.
        public SystemMediaTransportControlsTimelineProperties Timeline { get; private set; }

        public event TypedEventHandler<SystemMediaTransportControls, SystemMediaTransportControlsButtonPressedEventArgs> ButtonPressed;
        public event TypedEventHandler<SystemMediaTransportControls, PlaybackPositionChangeRequestedEventArgs> PlaybackPositionChangeRequested;

        public void UpdateTimelineProperties(SystemMediaTransportControlsTimelineProperties timelineProperties)
        {
            Timeline = timelineProperties;
        }

        // Stand-in only: the user presses a button on the overlay.
        public void Press(SystemMediaTransportControlsButton button)
        {
            ThreadPool.QueueUserWorkItem(_ => ButtonPressed?.Invoke(this, new SystemMediaTransportControlsButtonPressedEventArgs(button)));
        }

        // Stand-in only: the user drags the overlay's timeline to a position.
        public void RequestPosition(TimeSpan position)
        {
            ThreadPool.QueueUserWorkItem(_ => PlaybackPositionChangeRequested?.Invoke(this, new PlaybackPositionChangeRequestedEventArgs(position)));
        }
    }
}

namespace Windows.Media.Playback
{
    public sealed class MediaPlaybackCommandManager
    {
        public bool IsEnabled { get; set; } = true;
    }

    public sealed class MediaPlayer
    {
        public MediaPlaybackCommandManager CommandManager { get; } = new MediaPlaybackCommandManager();
        public Windows.Media.SystemMediaTransportControls SystemMediaTransportControls { get; } = new Windows.Media.SystemMediaTransportControls();
    }
}
