// Stand-in for the Silverlight Media Framework's player (SMFPlayer), playlist, plugins, states and events,
// as far as the project's player uses them. It decodes and draws nothing: a source opens if its file can
// be read (an MP4's header gives the picture size and duration), the position runs with the clock while
// playing, and a media end comes from the host's input ("end"). A source is protected when the licence
// acquirer names a licence server; then the acquirer is asked for a licence before the media opens.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Plugins.Progressive;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;

namespace Microsoft.SilverlightMediaFramework.Utilities.Extensions
{
    public static class DictionaryExtensions
    {
        public static bool ContainsKeyIgnoreCase<T>(this IDictionary<string, T> dictionary, string key)
        {
            return dictionary.Keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        }
        public static T GetEntryIgnoreCase<T>(this IDictionary<string, T> dictionary, string key)
        {
            return dictionary.First(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.Primitives
{
    public enum MediaPluginState { Closed, Opening, Buffering, Playing, Paused, Stopped, Individualizing, AcquiringLicense, ClipPlaying }
    public enum DeliveryMethods { NotSpecified, ProgressiveDownload, AdaptiveStreaming, Progressive = ProgressiveDownload }
}

namespace Microsoft.SilverlightMediaFramework.Plugins
{
    public interface IMediaPlugin
    {
        Stretch Stretch { get; set; }
        FrameworkElement VisualElement { get; }
        LicenseAcquirer LicenseAcquirer { get; set; }
    }

    public class PlaylistPlugin { }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.Progressive
{
    /// <summary>Plays a progressive source on a MediaElement: here only a clock that runs at the playback rate.</summary>
    public class ProgressiveMediaPlugin : IMediaPlugin
    {
        readonly MediaElement element = new MediaElement();
        readonly Stopwatch clock = new Stopwatch();
        TimeSpan start;
        double rate = 1.0;
        public Stretch Stretch { get { return element.Stretch; } set { element.Stretch = value; } }
        public FrameworkElement VisualElement { get { return element; } }
        public LicenseAcquirer LicenseAcquirer { get; set; }
        public TimeSpan Duration { get; internal set; }
        public double PlaybackRate { get { return rate; } set { Rebase(); rate = value; } }
        public TimeSpan Position
        {
            get { var p = start + TimeSpan.FromTicks((long)(clock.Elapsed.Ticks * rate)); return Duration > TimeSpan.Zero && p > Duration ? Duration : p; }
            set { start = value; if (clock.IsRunning) clock.Restart(); else clock.Reset(); }
        }
        void Rebase() { Position = Position; }
        internal void Run(bool running) { Rebase(); if (running) clock.Start(); else clock.Stop(); }

        /// <summary>Reads what the container says of the picture and length, as far as an MP4's moov box has it.</summary>
        internal void Open(Uri source)
        {
            element.Source = source;
            // Only a local file opens in this stub, while Silverlight's MediaElement also plays
            // http and https sources.
            if (!source.IsFile) throw new NotSupportedException("only local files can be read here");
            using (var fs = File.OpenRead(source.LocalPath)) ReadBoxes(new BinaryReader(fs), fs.Length);
        }

        void ReadBoxes(BinaryReader r, long end)
        {
            while (r.BaseStream.Position + 8 <= end) {
                long at = r.BaseStream.Position;
                long size = BigEndian(r, 4);
                string type = new string(r.ReadChars(4));
                if (size < 8 || at + size > end) return;
                if (type == "moov" || type == "trak") ReadBoxes(r, at + size);
                else if (type == "mvhd") {
                    r.ReadBytes(12);
                    long scale = BigEndian(r, 4), length = BigEndian(r, 4);
                    if (scale > 0) Duration = TimeSpan.FromSeconds((double)length / scale);
                } else if (type == "tkhd" && size >= 92) {
                    r.BaseStream.Position = at + size - 8;
                    element.NaturalVideoWidth = (int)(BigEndian(r, 4) >> 16);
                    element.NaturalVideoHeight = (int)(BigEndian(r, 4) >> 16);
                }
                r.BaseStream.Position = at + size;
            }
        }

        static long BigEndian(BinaryReader r, int count) { return r.ReadBytes(count).Aggregate(0L, (v, b) => (v << 8) | b); }
    }
}

namespace Microsoft.SilverlightMediaFramework.Core.Media
{
    public class PlaylistItem
    {
        public Uri MediaSource { get; set; }
        public DeliveryMethods DeliveryMethod { get; set; }
        public string Title { get; set; }
        public TimeSpan? StartPosition { get; set; }
    }
}

namespace Microsoft.SilverlightMediaFramework.Core
{
    public class CustomEventArgs<T> : EventArgs
    {
        public CustomEventArgs(T value) { Value = value; }
        public T Value { get; private set; }
    }

    public class VolumeControl : Control
    {
        public bool IsMuted { get; set; }
    }

    public class SMFPlayer : Control
    {
        ObservableCollection<PlaylistItem> playlist;
        PlaylistItem current;
        MediaPluginState state = MediaPluginState.Stopped;
        double volume = 0.5;
        bool muted, waitingForTemplate;
        int generation;

        static SMFPlayer()
        {
            Host.Commands["end"] = args => Find(p => {
                if (p.Plugin != null && p.Plugin.Duration > TimeSpan.Zero) p.Plugin.Position = p.Plugin.Duration;
                p.OnMediaEnded();
            });
            Host.Commands["volume"] = args => Find(p => p.VolumeLevel = double.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture));
            Host.Commands["mute"] = args => Find(p => p.IsMuted = args[0] == "on");
        }

        static void Find(Action<SMFPlayer> action)
        {
            var player = Host.Current.Visible.OfType<SMFPlayer>().FirstOrDefault(p => p.ActiveMediaPlugin != null);
            if (player == null) Host.Current.Print("[host] no media is open");
            else action(player);
        }

        public event EventHandler MediaOpened;
        public event EventHandler MediaEnded;
        public event EventHandler<CustomEventArgs<Exception>> MediaFailed;
        public event EventHandler<CustomEventArgs<MediaPluginState>> PlayStateChanged;
        public event EventHandler<CustomEventArgs<double>> VolumeLevelChanged;
        public event EventHandler<CustomEventArgs<bool>> IsMutedChanged;
        public event EventHandler<CustomEventArgs<IList<PlaylistItem>>> PlaylistChanged;
        public event EventHandler PlaylistReachedEnd;

        public bool AutoPlay { get; set; } = true;
        public bool AllowFullScreenPinning { get; set; }
        public ContentControl MediaPresenterElement { get; private set; }
        public IMediaPlugin ActiveMediaPlugin { get; private set; }
        public MediaPluginState PlayState { get { return state; } }
        ProgressiveMediaPlugin Plugin { get { return ActiveMediaPlugin as ProgressiveMediaPlugin; } }
        public TimeSpan PlaybackPosition { get { return Plugin == null ? TimeSpan.Zero : Plugin.Position; } }
        public TimeSpan EndPosition { get { return Plugin == null ? TimeSpan.Zero : Plugin.Duration; } }

        public double VolumeLevel
        {
            get { return volume; }
            set { if (volume == value) return; volume = value; Raise(VolumeLevelChanged, value); }
        }
        public bool IsMuted
        {
            get { return muted; }
            set { if (muted == value) return; muted = value; Raise(IsMutedChanged, value); }
        }

        /// <summary>A new list closes what plays; with AutoPlay its first item opens.</summary>
        public ObservableCollection<PlaylistItem> Playlist
        {
            get { return playlist; }
            set
            {
                Close();
                playlist = value;
                Raise(PlaylistChanged, (IList<PlaylistItem>)value);
                if (value != null && value.Count > 0 && AutoPlay) Open(value[0]);
            }
        }

        public PlaylistItem CurrentPlaylistItem
        {
            get { return current; }
            set { if (value == null) Close(); else Open(value); }
        }

        public void LoadInitParams(IDictionary<string, string> initParams)
        {
            bool autoplay;
            if (initParams.ContainsKeyIgnoreCase("autoplay") && bool.TryParse(initParams.GetEntryIgnoreCase("autoplay"), out autoplay)) AutoPlay = autoplay;
            if (!initParams.ContainsKeyIgnoreCase("media")) return;
            var source = new Uri(Host.Current.SilverlightHost.Source, initParams.GetEntryIgnoreCase("media"));
            Playlist = new ObservableCollection<PlaylistItem> { new PlaylistItem { MediaSource = source } };
        }

        public override void OnApplyTemplate()
        {
            MediaPresenterElement = GetTemplateChild("MediaPresenterElement") as ContentControl;
            var play = GetTemplateChild("PlayElement") as ButtonBase;
            // Only the presenter and this play button are taken from the template in this stub,
            // unlike SMFPlayer, whose template also carries its other controls.
            if (play != null) play.Click += (s, e) => { if (state == MediaPluginState.Playing) Pause(); else if (Plugin != null) Play(); };
            if (waitingForTemplate) Open(current);
        }

        void Close()
        {
            generation++;
            current = null;
            if (Plugin != null) Plugin.Run(false);
            ActiveMediaPlugin = null;
            if (MediaPresenterElement != null) MediaPresenterElement.Content = null;
        }

        void Open(PlaylistItem item)
        {
            Close();
            current = item;
            int opening = generation;
            Dispatcher.BeginInvoke(() => Load(item, opening));
        }

        void Load(PlaylistItem item, int opening)
        {
            if (opening != generation) return;
            waitingForTemplate = MediaPresenterElement == null;
            if (waitingForTemplate) return;
            var plugin = new ProgressiveMediaPlugin();
            ActiveMediaPlugin = plugin;
            MediaPresenterElement.Content = plugin.VisualElement;
            OnMediaPluginLoaded();
            SetState(MediaPluginState.Opening);
            try {
                plugin.Open(item.MediaSource);
            } catch (Exception ex) {
                SetState(MediaPluginState.Closed);
                // Any file that can be read opens here, whatever its content. Only a read failure
                // fails, and always as 4001 AG_E_NETWORK_ERROR, whereas Silverlight's MediaElement
                // fails a file it cannot decode with 3001 AG_E_INVALID_FILE_FORMAT.
                Raise(MediaFailed, new Exception("4001 AG_E_NETWORK_ERROR " + item.MediaSource + ": " + ex.Message));
                return;
            }
            var acquirer = plugin.LicenseAcquirer;
            if (acquirer == null || acquirer.LicenseServerUriOverride == null) {
                Opened(item, opening);
                return;
            }
            SetState(MediaPluginState.AcquiringLicense);
            acquirer.AcquireLicenseCompleted += (s, e) => {
                if (opening != generation) return;
                if (e.Cancelled) SetState(MediaPluginState.Stopped);
                else Opened(item, opening);
            };
            acquirer.AcquireLicenseAsync(acquirer.LicenseServerUriOverride);
        }

        void Opened(PlaylistItem item, int opening)
        {
            Plugin.Position = item.StartPosition ?? TimeSpan.Zero;
            var h = MediaOpened;
            if (h != null) h(this, EventArgs.Empty);
            if (opening != generation) return;
            if (AutoPlay) Play(); else SetState(MediaPluginState.Paused);
        }

        protected virtual void OnMediaPluginLoaded() { }

        public virtual void Play()
        {
            if (Plugin == null || state == MediaPluginState.Playing) return;
            Plugin.Run(true);
            SetState(MediaPluginState.Playing);
        }

        public virtual void Pause()
        {
            if (Plugin == null) return;
            Plugin.Run(false);
            SetState(MediaPluginState.Paused);
        }

        public void Stop()
        {
            if (Plugin == null) return;
            Plugin.Run(false);
            Plugin.Position = TimeSpan.Zero;
            SetState(MediaPluginState.Stopped);
        }

        /// <summary>The current item has played to its end: the next one plays, or the list has reached its end.</summary>
        protected virtual void OnMediaEnded()
        {
            Plugin.Run(false);
            SetState(MediaPluginState.Stopped);
            var h = MediaEnded;
            if (h != null) h(this, EventArgs.Empty);
            int next = playlist == null ? -1 : playlist.IndexOf(current) + 1;
            if (next > 0 && next < playlist.Count) {
                Open(playlist[next]);
                return;
            }
            var end = PlaylistReachedEnd;
            if (end != null) end(this, EventArgs.Empty);
        }

        void SetState(MediaPluginState value)
        {
            if (state == value) return;
            state = value;
            Raise(PlayStateChanged, value);
        }

        void Raise<T>(EventHandler<CustomEventArgs<T>> handler, T value) { if (handler != null) handler(this, new CustomEventArgs<T>(value)); }

        protected override string ScreenInfo
        {
            get
            {
                return string.Format("[{0}{1} at {2:hh\\:mm\\:ss} of {3:hh\\:mm\\:ss}, rate {4}, volume {5}{6}]", state,
                    current == null ? "" : " " + (current.Title ?? current.MediaSource.ToString()) + " " + current.DeliveryMethod, PlaybackPosition, EndPosition,
                    Plugin == null ? 1.0 : Plugin.PlaybackRate, volume, muted ? " muted" : "");
            }
        }
    }
}
