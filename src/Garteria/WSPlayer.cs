/*
 * Extends the media-framework player with page integration, DRM license acquisition UI, playback
 * beacons, poster and replay overlays, aspect-ratio correction and playback-speed buttons. The
 * host calls LoadInitParams to read page parameters. It either queues the playlist or lets it
 * play, and OnApplyTemplate then wires template parts such as the poster, the big play button, the
 * replay button and the speed buttons. Player events drive the on-screen text, storyboards, saved
 * volume settings and the beacon thread, which calls page script through the UI dispatcher. The
 * license acquirer's responses can show an embedded browser for a redirect page. Custom data sent
 * back by that page as a message retries the acquisition.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Browser;
using Microsoft.SilverlightMediaFramework.Core;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using System.Threading;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using System.Collections.ObjectModel;

namespace Garteria {
    public class WSPlayer : SMFPlayer {
        /// <summary>
        /// Init-param keys, matched case-insensitively in LoadInitParams. The replay key is also
        /// used as the template part name of the replay button in InitChildren.
        /// </summary>
        private const string initParamsCustomData = "CustomData";
        private const string initParamsLAUrl = "LAUrl";
        private const string initParamsStartPosition = "StartPosition";
        private const string initParamsPosterUrl = "PosterUrl";
        private const string initParamsBeaconInterval = "BeaconInterval";
        private const string initParamsBigPlayButton = "BigPlayButton";
        private const string initParamsReplayButton = "ReplayButton";
        private const string initParamsPauseOnEnd = "PauseOnEnd";
        private const string initParamsMediaTitle = "MediaTitle";
        private const string initParamsAllowFullScreenPinning = "AllowFullScreenPinning";

        private const string browser_redirect_html_oob = @"
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title></title>
    <script type=""text/javascript"">
    function json_string(s) {
        return '""' + String(s).replace(/[\\""\u0000-\u001f]/g, function (c) { return '\\u' + ('000' + c.charCodeAt(0).toString(16)).slice(-4); }) + '""';
    }
    function message_handler(event) {
        var json_str = '{""origin"":' + json_string(event.origin) + ',""data"":' + json_string(event.data) + '}';
        window.external.notify(json_str);
    }
    var attached = false;
    function redirect(url) {
        if (!attached) {
            if (window.addEventListener) {
                window.addEventListener('message', message_handler)
            } else {
                window.attachEvent('onmessage', message_handler)
            }
            attached = true;
        }
        document.getElementById('iframe').src = url;
    }
    </script>
    <style type=""text/css"">
    body {
        margin: 0px 0px 0px 0px;
        overflow: hidden;
    }
    #iframe {
        width: 100%;
        height: 100%;
    }
    </style>
</head>
<body>
<iframe id=""iframe"" src=""about:blank""></iframe>
</body>
</html>
";

        /// <summary>
        /// In-browser variant of the redirect page: redirect() only sets the iframe source and
        /// forwards no messages.
        /// </summary>
        private const string browser_redirect_html_ib = @"
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title></title>
    <script type=""text/javascript"">
    function redirect(url) {
        document.getElementById('iframe').src = url;
    }
    </script>
    <style type=""text/css"">
    body {
        margin: 0px 0px 0px 0px;
        overflow: hidden;
    }
    #iframe {
        width: 100%;
        height: 100%;
    }
    </style>
</head>
<body>
<iframe id=""iframe"" src=""about:blank""></iframe>
</body>
</html>
";

        /// <summary>
        /// Backing field for ReturnClick. The public event only forwards add and remove to it.
        /// </summary>
        private event RoutedEventHandler return_click;
        public event RoutedEventHandler ReturnClick {
            add {
                this.return_click += value;
            }
            remove {
                this.return_click -= value;
            }
        }
        /// <summary>
        /// Raised by the template's ReturnElement, which InitChildren hooks up only out of browser.
        /// The handler is copied to a local first so that it stays the same between the null check
        /// and the call.
        /// </summary>
        void ReturnElement_Click(object sender, RoutedEventArgs e)
        {
            RoutedEventHandler h = this.return_click;
            if (h != null) {
                h(sender, e);
            }
        }

        /// <summary>
        /// Isolated-storage settings from AppSettings.GetSettings, loaded in InitChildren. Volume
        /// and mute state are kept here as strings.
        /// </summary>
        private IsolatedStorageSettings appSettings;

        #region WSPlayer: for UI

        /// <summary>
        /// Chooses the Japanese or English text for status and message-box strings. It is true by
        /// default.
        /// </summary>
        public bool ui_culture_is_ja { get; set; }
        MediaPluginState last_state = MediaPluginState.Stopped;
        /// <summary>
        /// Subscribes to the player's own events here, while template parts are resolved later in
        /// OnApplyTemplate. Full-screen changes are watched on the host content, so leaving full
        /// screen can be forced while the license page is showing.
        /// </summary>
        public WSPlayer()
        {
            ui_culture_is_ja = true;
            this.MediaOpened += new EventHandler(Player_MediaOpened);
            this.MediaFailed += new EventHandler<CustomEventArgs<Exception>>(Player_MediaFailed);
            this.PlayStateChanged += new EventHandler<CustomEventArgs<MediaPluginState>>(Player_PlayStateChanged);
            this.VolumeLevelChanged += new EventHandler<CustomEventArgs<double>>(Player_VolumeLevelChanged);
            this.IsMutedChanged += new EventHandler<CustomEventArgs<bool>>(Player_IsMutedChanged);
            this.PlaylistChanged += new EventHandler<CustomEventArgs<IList<PlaylistItem>>>(Player_PlaylistChanged);
            this.PlaylistReachedEnd += new EventHandler(Player_PlaylistReachedEnd);

            System.Windows.Interop.Content content = Application.Current.Host.Content;
            content.FullScreenChanged += new EventHandler(HostContent_FullScreenChanged);
        }

        /// <summary>
        /// Passes true so that StopFullscreenForAcquireUI treats this as a full-screen change made
        /// by the user: it reverts it and shows a notice.
        /// </summary>
        void HostContent_FullScreenChanged(object sender, EventArgs e)
        {
            this.StopFullscreenForAcquireUI(true);
        }

        /// <summary>
        /// True while the pointer is over the controller bar. It keeps StartStoryboard on the show
        /// animation instead of the auto-hide one.
        /// </summary>
        bool m_bMouseInController = false;
        /// <summary>
        /// Resolves the optional template parts and hooks them up; each part that is missing is
        /// skipped. This runs from OnApplyTemplate, so the init params read by LoadInitParams
        /// (title, poster, buttons) must already be set.
        /// </summary>
        private void InitChildren()
        {
            // Loaded here rather than in the constructor; RestoreVolumeSettings and the volume
            // handlers read it afterwards.
            this.appSettings = AppSettings.GetSettings();

            var controllerContainer = this.GetTemplateChild("ControllerContainer") as Grid;
            if (controllerContainer != null) {
                controllerContainer.MouseEnter += new System.Windows.Input.MouseEventHandler(ControllerContainer_MouseEnter);
                controllerContainer.MouseLeave += new System.Windows.Input.MouseEventHandler(ControllerContainer_MouseLeave);
            }

            // The title bar starts collapsed. It is shown, and its reference kept, only when a
            // title was given and the text block exists, so StartMediaTitleStoryboard does nothing
            // otherwise.
            var media_title_container = this.GetTemplateChild("MediaTitleContainer") as Grid;
            if (media_title_container != null) {
                media_title_container.Visibility = Visibility.Collapsed;
                if (!string.IsNullOrEmpty(this.media_title)) {
                    var media_title_text_block = this.GetTemplateChild("MediaTitleTextBlock") as TextBlock;
                    if (media_title_text_block != null) {
                        media_title_text_block.Text = this.media_title;
                        this.media_title_container = media_title_container;
                        this.media_title_container.MouseEnter += new System.Windows.Input.MouseEventHandler(MediaTitleContainer_MouseEnter);
                        this.media_title_container.MouseLeave += new System.Windows.Input.MouseEventHandler(MediaTitleContainer_MouseLeave);
                        this.media_title_container.Visibility = Visibility.Visible;
                    }
                }
            }

            // Must run after play_speed_control is settled, since that decides whether the speed
            // buttons are shown.
            this.InitSpeedChildren();
            this.PlaylistControlContainer = this.GetTemplateChild("PlaylistControlContainer") as Grid;

            var returnControlContainer = this.GetTemplateChild("ReturnControlContainer") as Grid;
            if (returnControlContainer != null) {
                // The return button makes sense only out of browser, so its container is visible
                // only there.
                returnControlContainer.Visibility = System.Windows.Application.Current.IsRunningOutOfBrowser ? Visibility.Visible : Visibility.Collapsed;
            }
            var returnElement = this.GetTemplateChild("ReturnElement") as ButtonBase;
            if (returnElement != null) {
                if (System.Windows.Application.Current.IsRunningOutOfBrowser) {
                    returnElement.Click += new RoutedEventHandler(ReturnElement_Click);
                }
            }

            // If the template has no replay button, the flag is cleared so
            // Player_PlaylistReachedEnd does not try to show one.
            if (this.use_replay_button) {
                replay_button = this.GetTemplateChild(initParamsReplayButton) as Button;
                if (replay_button != null) {
                    replay_button.Click += new RoutedEventHandler(replay_button_Click);
                } else {
                    this.use_replay_button = false;
                }
            }

            // Poster and big play button apply only when playback waits for the user. With
            // AutoPlay on they stay as the template set them.
            if (!this.AutoPlay) {
                poster = this.GetTemplateChild("Poster") as Image;
                if (poster != null) {
                    if (!string.IsNullOrWhiteSpace(poster_url)) {
                        poster.Source = new BitmapImage(new Uri(poster_url, UriKind.Absolute));
                        poster.Visibility = Visibility.Visible;
                    }
                }

                if (this.use_big_play_button) {
                    big_play_button = this.GetTemplateChild("Big_Play_Button") as Button;
                    if (big_play_button != null) {
                        big_play_button.Click += new RoutedEventHandler(big_play_button_Click);
                        big_play_button.Visibility = Visibility.Visible;
                    }
                }
            }

            // The normal play button also releases a queued playlist, so that pressing it after a
            // deferred load or after the end starts playback.
            Button PlayElement = this.GetTemplateChild("PlayElement") as Button;
            if (PlayElement != null) {
                PlayElement.Click += new RoutedEventHandler(playelement_Click);
            }
        }

        /// <summary>
        /// At the end of the playlist, turns autoplay off and moves the playlist aside into
        /// pending_playlist. StartPosition on the first item is cleared so a replay starts from the
        /// beginning rather than from the init-param position.
        /// </summary>
        private void Player_PlaylistReachedEnd(object sender, System.EventArgs e)
        {
            this.AutoPlay = false;

            var pl = this.Playlist;
            if (pl != null && pl.Count > 0) {
                pl[0].StartPosition = null;
            }
            this.Playlist = null;
            this.pending_playlist = pl;

            if (this.use_replay_button && this.replay_button != null) {
                this.replay_button.Visibility = Visibility.Visible;
            }
        }
        void replay_button_Click(object sender, RoutedEventArgs e)
        {
            this.PlayPendingPlaylist();
        }
        void big_play_button_Click(object sender, RoutedEventArgs e)
        {
            this.PlayPendingPlaylist();
        }
        void playelement_Click(object sender, RoutedEventArgs e)
        {
            this.PlayPendingPlaylist();    
        }
        /// <summary>
        /// Shared by the big play, replay and play buttons. It hides any visible overlays, then,
        /// only if autoplay is off and a playlist was queued, turns autoplay on and assigns the
        /// queued playlist so the player loads and starts it. A second call finds pending_playlist
        /// null and only hides overlays.
        /// </summary>
        public void PlayPendingPlaylist()
        {
            if (this.poster != null && this.poster.Visibility == Visibility.Visible) {
                this.poster.Visibility = Visibility.Collapsed;
            }
            if (this.big_play_button != null && this.big_play_button.Visibility == Visibility.Visible) {
                this.big_play_button.Visibility = Visibility.Collapsed;
            }
            if (this.replay_button != null && this.replay_button.Visibility == Visibility.Visible) {
                this.replay_button.Visibility = Visibility.Collapsed;
            }
            if (!this.AutoPlay && this.pending_playlist != null) {
                this.AutoPlay = true;
                this.Playlist = this.pending_playlist;
                this.pending_playlist = null;
            }
        }

        /// <summary>
        /// Each value is read separately, so a missing or unparsable volume still lets the mute
        /// flag be restored. The catch blocks cover both an absent key and a value that does not
        /// parse. Mute is set on the template's VolumeControl as well as on the player so the
        /// button shows the restored state.
        /// </summary>
        private void RestoreVolumeSettings()
        {
            try {
                this.VolumeLevel = double.Parse(this.appSettings[AppSettings.keyVolumeLevel] as string);
            } catch {
                // No record in IsolatedStorageSettings
            }
            try {
                bool isMuted = bool.Parse(this.appSettings[AppSettings.keyMuted] as string);
                VolumeControl volumeElement = this.GetTemplateChild("VolumeElement") as VolumeControl;
                if (volumeElement != null) {
                    volumeElement.IsMuted = isMuted;
                }
                this.IsMuted = isMuted;
            } catch {
                // No record in IsolatedStorageSettings
            }
        }

        /// <summary>
        /// Storyboards are looked up by key in the PlayerRoot resources. An unknown key does
        /// nothing.
        /// </summary>
        private void BeginStoryBoard(string key)
        {
            var playerRoot = this.GetTemplateChild("PlayerRoot") as FrameworkElement;
            Storyboard storyboard = playerRoot.Resources[key] as Storyboard;
            if (storyboard != null) {
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Controls auto-hide only while media is playing; in every other state they stay shown.
        /// </summary>
        private bool IsAutoController()
        {
            return (this.PlayState == MediaPluginState.Playing);
        }

        /// <summary>
        /// While playing with the pointer outside, the auto-hide animation runs; otherwise the
        /// controller is forced visible.
        /// </summary>
        private void StartStoryboard()
        {
            if (!m_bMouseInController && IsAutoController()) {
                this.BeginStoryBoard("AutoController");
            } else {
                this.BeginStoryBoard("ShowController");
            }
        }

        private void ControllerContainer_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            m_bMouseInController = true;
            this.StartStoryboard();
        }

        /// <summary>
        /// Hides the controller when the pointer leaves only during playback; when paused or
        /// stopped it stays up.
        /// </summary>
        private void ControllerContainer_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            m_bMouseInController = false;
            if (IsAutoController()) {
                this.BeginStoryBoard("HideController");
            }
        }

        /// <summary>
        /// Last pointer state over the title bar, kept so that calls with null can reapply the
        /// right animation.
        /// </summary>
        bool is_mouse_in_media_title_container = false;
        Grid media_title_container = null;
        /// <summary>
        /// A true or false argument records the pointer entering or leaving. Null means a state
        /// change, where the stored pointer state decides. Entering or null shows the title, or
        /// lets it auto-hide when playing with the pointer away. Leaving hides it only while
        /// playing.
        /// </summary>
        private void StartMediaTitleStoryboard(bool? is_mouse_in)
        {
            if (this.media_title_container == null) {
                return;
            }

            if (is_mouse_in != null) {
                this.is_mouse_in_media_title_container = is_mouse_in.Value;
            }

            if (is_mouse_in == null || is_mouse_in.Value) {
                if (!this.is_mouse_in_media_title_container && IsAutoController()) {
                    this.BeginStoryBoard("AutoMediaTitleContainer");
                } else {
                    this.BeginStoryBoard("ShowMediaTitleContainer");
                }
            } else {
                if (IsAutoController()) {
                    this.BeginStoryBoard("HideMediaTitleContainer");
                }
            }
        }

        private void MediaTitleContainer_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.StartMediaTitleStoryboard(true);
        }

        private void MediaTitleContainer_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.StartMediaTitleStoryboard(false);
        }

        /// <summary>
        /// Each new media source clears the license UI, reapplies saved volume, resets speed to
        /// 1.0, computes aspect correction and resyncs the controller and title animations.
        /// </summary>
        private void Player_MediaOpened(object sender, EventArgs e)
        {
            this.UIReset();
            this.RestoreVolumeSettings();
            this.ResetPlaySpeed();
            this.InitAspectRatio();
            this.StartStoryboard();
            this.StartMediaTitleStoryboard(null);
        }

        /// <summary>
        /// A failure in browser after a pause is treated as recoverable: the current item is
        /// replayed from the paused position. The playlist is set to null and then to a new
        /// one-item collection so the player reloads it, and the error is not shown. The paused
        /// flag is cleared first so a second failure reports the error.
        /// </summary>
        private void Player_MediaFailed(object sender, CustomEventArgs<Exception> e)
        {
            this.UIOpened();
            if (!Application.Current.IsRunningOutOfBrowser && this.paused) {
                this.paused = false;
                var cpi = this.CurrentPlaylistItem;
                cpi.StartPosition = this.paused_position;
                var pl = new ObservableCollection<PlaylistItem>();
                pl.Add(cpi);
                this.Playlist = null;
                this.Playlist = pl;
                this.Play();
                return;
            }

            // The error code is taken as the first space-separated token of the message, e.g. "
            // 1234 something" gives 1234. A message whose first word is not a number leaves
            // err_code null and shows plain "Error".
            var delim = new char[]{' '};
            var msg = e.Value.Message;

            int? err_code = null;
            try {
                var msgs = msg.TrimStart(delim).Split(delim);
                err_code = int.Parse(msgs[0]);
            } catch {
            }

            this.tbInfo.Text = err_code.HasValue ? "Error: " + err_code.Value.ToString() : "Error";
            this.tbInfo.Visibility = Visibility.Visible;

            // In browser the page's onMediaFailed function gets the code (0 when none) and the
            // message. Script errors are ignored so a missing function does not break the player.
            // Out of browser there is no page, so the message is shown in a box.
            if (!Application.Current.IsRunningOutOfBrowser) {
                try {
                    HtmlPage.Window.Invoke("onMediaFailed",
                        err_code ?? 0,
                        e.Value.Message);
                } catch (Exception ) {
                }
            } else {
                string ex_message = e.Value.Message;
                if (!String.IsNullOrEmpty(ex_message)) {
                    System.Windows.MessageBox.Show(ex_message);
                }
            }
        }

        /// <summary>
        /// Set on pause with the position at that moment. Player_MediaFailed uses both to resume
        /// after a failure.
        /// </summary>
        Boolean paused = false;
        TimeSpan paused_position = new TimeSpan();
        /// <summary>
        /// Pausing records the position, playing clears the pause and starts the beacon (a no-op if
        /// it is already running), and the individualizing and opening states show status text.
        /// Both storyboards are resynced on every state change.
        /// </summary>
        private void Player_PlayStateChanged(object sender, CustomEventArgs<MediaPluginState> e)
        {
            if (e.Value == MediaPluginState.Paused) {
                this.paused = true;
                this.paused_position = base.PlaybackPosition;
            } else if (e.Value == MediaPluginState.Playing) {
                this.paused = false;
                this.StartBeacon();
            } else if (e.Value == MediaPluginState.Individualizing) {
                this.UIIndividualizing();
            } else if (e.Value == MediaPluginState.Opening) {
                this.UIOpening();
            }
            this.last_state = e.Value;
            this.StartStoryboard();
            this.StartMediaTitleStoryboard(null);
        }

        /// <summary>
        /// Saved only while unmuted, so the stored level is the last one set with sound on. Storage
        /// errors are swallowed and the setting is simply not persisted.
        /// </summary>
        private void Player_VolumeLevelChanged(object sender, CustomEventArgs<double> e)
        {
            if (!this.IsMuted) {
                try {
                    this.appSettings[AppSettings.keyVolumeLevel] = this.VolumeLevel.ToString();
                    this.appSettings.Save();
                } catch {
                    // IsolatedStorageSettings failed completely
                }
            }
        }

        private void Player_IsMutedChanged(object sender, CustomEventArgs<bool> e)
        {
            try {
                this.appSettings[AppSettings.keyMuted] = this.IsMuted.ToString();
                this.appSettings.Save();
            } catch {
                // IsolatedStorageSettings failed completely
            }
        }

        /// <summary>
        /// A new playlist resets the license UI, reapplies volume and rechecks whether the next and
        /// previous controls are needed.
        /// </summary>
        private void Player_PlaylistChanged(object sender, CustomEventArgs<IList<PlaylistItem>> e)
        {
            this.UIReset();
            this.RestoreVolumeSettings();
            this.ShowHidePlaylistControls();
        }

        #region Play: from MediaElementStandAlone

        /// <summary>
        /// Forces AutoPlay on so that later playlist assignments start playing by themselves.
        /// </summary>
        public override void Play()
        {
            this.AutoPlay = true;
            base.Play();
        }
        #endregion
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Following invokes are runnning on here than using constructor
            // because Datacontext's initialization occures only on
            // this event.
            this.InitChildren();
            // Runs after InitChildren because these steps use appSettings and the template parts
            // it resolved.
            this.UIReset();
            this.RestoreVolumeSettings();
            this.ShowHidePlaylistControls();
        }

        Grid PlaylistControlContainer = null;
        /// <summary>
        /// The playlist controls are shown only when there is more than one item; e.g. one item or
        /// a null playlist collapses them.
        /// </summary>
        private void ShowHidePlaylistControls()
        {
            bool has_item = this.Playlist != null ? this.Playlist.Count > 1 : false;
            if (this.PlaylistControlContainer != null) {
                this.PlaylistControlContainer.Visibility = has_item ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #region WSPlayer: init params
        /// <summary>
        /// Values taken from init params by LoadInitParams and read later by InitChildren, the
        /// beacon and the license acquirer. The boolean options can only be switched on by params,
        /// never off.
        /// </summary>
        public string init_param_custom_data = null;

        public string poster_url = null;
        Image poster = null;

        public bool use_big_play_button = false;
        Button big_play_button = null;

        public bool use_replay_button = false;
        Button replay_button = null;

        public bool pause_on_end = false;

        public string media_title = null;

        /// <summary>
        /// Playlist held back until a play, big play or replay button calls PlayPendingPlaylist.
        /// </summary>
        ObservableCollection<PlaylistItem> pending_playlist = null;

        public int? beacon_interval = null;

        /// <summary>
        /// Does nothing out of browser, so none of these options apply there. The custom settings
        /// are read before base.LoadInitParams builds the playlist. The first playlist item is then
        /// replaced with a WSPlaylistItem that carries the license URL, the chosen delivery method
        /// and an optional start position.
        /// </summary>
        public void LoadInitParams(IDictionary<string, string> initParams)
        {
            if (Application.Current.IsRunningOutOfBrowser) {
                return;
            }
            if (initParams.ContainsKeyIgnoreCase(initParamsCustomData)) {
                this.init_param_custom_data = initParams.GetEntryIgnoreCase(initParamsCustomData);
            }

            int nn;
            // A present but non-numeric or non-positive value clears the interval, which keeps the
            // beacon off; e.g. "0" or "abc" give null, "30" gives 30 seconds.
            if (initParams.ContainsKeyIgnoreCase(initParamsBeaconInterval)) {
                if (Int32.TryParse(initParams.GetEntryIgnoreCase(initParamsBeaconInterval), out nn) && nn > 0) {
                    this.beacon_interval = nn;
                } else {
                    this.beacon_interval = null;
                }
            }

            if (initParams.ContainsKeyIgnoreCase(initParamsPosterUrl)) {
               this.poster_url = initParams.GetEntryIgnoreCase(initParamsPosterUrl);
            }

            bool b;
            if (initParams.ContainsKeyIgnoreCase(initParamsBigPlayButton) && bool.TryParse(initParams.GetEntryIgnoreCase(initParamsBigPlayButton), out b)) {
                if (b) {
                    this.use_big_play_button = true;
                }
            }

            if (initParams.ContainsKeyIgnoreCase(initParamsReplayButton) && bool.TryParse(initParams.GetEntryIgnoreCase(initParamsReplayButton), out b)) {
                if (b) {
                    this.use_replay_button = true;
                }
            }

            if (initParams.ContainsKeyIgnoreCase(initParamsPauseOnEnd) && bool.TryParse(initParams.GetEntryIgnoreCase(initParamsPauseOnEnd), out b)) {
                if (b) {
                    this.pause_on_end = true;
                }
            }

            if (initParams.ContainsKeyIgnoreCase(initParamsMediaTitle)) {
                this.media_title = initParams.GetEntryIgnoreCase(initParamsMediaTitle);
            }

            bool ap;
            // Unlike the other booleans, this one is assigned either way, so "false" turns pinning
            // off.
            if (initParams.ContainsKeyIgnoreCase(initParamsAllowFullScreenPinning) && bool.TryParse(initParams.GetEntryIgnoreCase(initParamsAllowFullScreenPinning), out ap)) {
                this.AllowFullScreenPinning = ap;
            }

            // Called after the custom keys so the base class builds Playlist, which the code below
            // rewrites.
            base.LoadInitParams(initParams);

            string sLAUrl = null;
            if (initParams.ContainsKeyIgnoreCase(initParamsLAUrl)) {
                sLAUrl = initParams.GetEntryIgnoreCase(initParamsLAUrl);
            }

            var playlist = this.Playlist;
            if (playlist != null && playlist.Count > 0) {
                var pi = playlist[0];

                var delivery_method = pi.DeliveryMethod;
                // When unspecified, the method is guessed from the URL ending, case-insensitively:
                // ".../Video.ism/Manifest" or "stream.mpd" counts as adaptive streaming, anything
                // else as progressive download.
                if (delivery_method == DeliveryMethods.NotSpecified) {
                        string url = pi.MediaSource.ToString();
                        if (!string.IsNullOrEmpty(url) && (url.ToLower().EndsWith("manifest") || url.ToLower().EndsWith(".mpd")))
                        {
                            delivery_method = DeliveryMethods.AdaptiveStreaming;
                        }
                        else
                        {
                            delivery_method = DeliveryMethods.ProgressiveDownload;
                        }
                }
                if (delivery_method != DeliveryMethods.ProgressiveDownload)
                {
                    // PR 再生速度変更は ProgressiveDownload だけなので先にクリアしておく
                    this.play_speed_control = null;
                }
                // Only the media source and delivery method of the original item are kept,
                // together with the license URL read above.
                var wspi = new WSPlaylistItem(){ la_url = sLAUrl, MediaSource = pi.MediaSource, DeliveryMethod = delivery_method, };
                
                TimeSpan start_position;
                // Parsed with TimeSpan.TryParse, e.g. "00:01:30" starts 90 seconds in. An invalid
                // value leaves the start position unset.
                if (initParams.ContainsKeyIgnoreCase(initParamsStartPosition) && TimeSpan.TryParse(initParams.GetEntryIgnoreCase(initParamsStartPosition), out start_position)) {
                    wspi.StartPosition = start_position;
                }

                // The same collection object is reused with just the new item. Without autoplay it
                // is parked in pending_playlist and Playlist is nulled so nothing loads until a
                // button press.
                playlist.Clear();
                playlist.Add(wspi);
                if (!this.AutoPlay) {
                    this.pending_playlist = playlist;
                    this.Playlist = null;
                } else {
                    this.Playlist = playlist;
                }
            }
        }
        #endregion

        #region WSPlayer: Beacon
        /// <summary>
        /// Runs on every change to Playing. It returns early out of browser, when already enabled,
        /// or without a positive interval. Backdating dtLastBeacon by one interval makes the first
        /// beacon fire on the next poll, within about 0.1 s, instead of after a full interval.
        /// </summary>
        protected void StartBeacon()
        {
            if (Application.Current.IsRunningOutOfBrowser) {
                return;
            }
            if (this.is_beacon_enabled) {
                return;
            }
            if (this.beacon_interval == null || this.beacon_interval.Value < 1) {
                return;
            }
            this.dtLastBeacon = DateTime.Now - new TimeSpan(0, 0, this.beacon_interval.Value);
            // The thread is created once and then reused. StopBeacon only clears the flag, and
            // the loop keeps polling while the flag is off.
            if (this.threadBeacon == null) {
                this.threadBeacon = new Thread(() => DoBeaconWork());
                this.threadBeacon.Start();
            }
            this.is_beacon_enabled = true;
        }
        /// <summary>
        /// Returns whether the beacon was running, which lets ReportStop and ReportComplete send
        /// their notice only once per run.
        /// </summary>
        protected bool StopBeacon()
        {
            if (this.is_beacon_enabled) {
                this.is_beacon_enabled = false;
                return true;
            } else {
                return false;
            }
        }

        private bool is_beacon_enabled = false;
        private Thread threadBeacon = null;
        private DateTime dtLastBeacon;
        /// <summary>
        /// Polls every 100 ms on the background thread. When enabled and more than beacon_interval
        /// seconds have passed, it resets the timestamp and queues ReportBeacon on the UI
        /// dispatcher, since that reads player state and calls page script. E.g. with interval 30 a
        /// beacon goes out roughly every 30.1 s or less.
        /// </summary>
        protected void DoBeaconWork()
        {
            // スレッド上のプロセスループ
            while (true) {
                if (this.is_beacon_enabled) {
                    var ts = DateTime.Now - this.dtLastBeacon;

                    // 指定時間経過したらレポートさせる
                    if (ts > new TimeSpan(0, 0, this.beacon_interval.Value)) {
                        this.dtLastBeacon = DateTime.Now;

                        // 指定したdispatcherを介してビーコン通知を呼び出す
                        this.Dispatcher.BeginInvoke(() => ReportBeacon());
                    }
                }

                // 0.1秒待つ
                Thread.Sleep(100);
            }
        }

        #region WSPlayer: report beacon
        /* プレイヤー側スクリプトに投げる情報
         *      0:00:00形式。先頭はh
         * movieComplete last
         * movieBeacon now, total
         * movieStop now, total
         */

        protected void InvokeScript(string func, object[] param)
        {
            // Errors from the page, such as a function that does not exist, are ignored so
            // reporting never interrupts playback.
            try {
                HtmlPage.Window.Invoke(func, param);
            } catch {
            }
        }

        /// <summary>
        /// Formats as hours:mm:ss using the TimeSpan components, e.g. 1 h 5 min 9 s gives "1:05:09"
        /// and 45 s gives "0:00:45".
        /// </summary>
        protected static string GetPts(TimeSpan ts)
        {
            return String.Format("{0}:{1:D2}:{2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
        }

        /// <summary>
        /// Sends the current position and the end position to the page's movieBeacon function.
        /// </summary>
        protected void ReportBeacon()
        {
            TimeSpan playback = base.PlaybackPosition;
            TimeSpan tsEnd = base.EndPosition;
            this.InvokeScript("movieBeacon", new object[] { GetPts(playback), GetPts(tsEnd), });
        }

        /// <summary>
        /// Only sends movieStop if the beacon was running, so repeated pauses report once.
        /// </summary>
        protected void ReportStop()
        {
            if (this.StopBeacon()) {
                TimeSpan playback = base.PlaybackPosition;
                TimeSpan tsEnd = base.EndPosition;
                this.InvokeScript("movieStop", new object[] { GetPts(playback), GetPts(tsEnd), });
            }
        }

        /// <summary>
        /// Sends movieComplete with the end position captured by OnMediaEnded, again only while a
        /// beacon was running.
        /// </summary>
        protected void ReportComplete(TimeSpan last)
        {
            if (this.StopBeacon()) {
                this.InvokeScript("movieComplete", new object[] { GetPts(last), });
            }
        }

        /// <summary>
        /// Every pause, user or pause_on_end, stops the beacon and reports movieStop.
        /// </summary>
        public override void Pause()
        {
            base.Pause();
            this.ReportStop();
        }

        protected override void OnMediaEnded()
        {
            // 一時停止
            if (this.pause_on_end) {
                // With pause_on_end the media is paused instead of ended, so it reports movieStop
                // rather than movieComplete and the base end handling is skipped.
                this.Pause();
                return;
            }

            // 再生コンテンツの終端位置を記録したうえで、スーパークラスの終了処理を実行
            TimeSpan tsLast = base.EndPosition;
            // The end position is read first so the completion report uses the value as it was
            // before the base class handles the end.
            base.OnMediaEnded();

            // 終端通知
            this.ReportComplete(tsLast);
        }
        #endregion

        #endregion

        #region WSPlayer: License
        /// <summary>
        /// This is set while an acquisition runs, from OnAcquireStart until AcquireLicenseCompleted.
        /// It lets a retry through while the plugin still reports Opening.
        /// </summary>
        bool isInAcquireLicense = false;
        /// <summary>
        /// Returns null when the current item is not a WSPlaylistItem or has no license URL. A
        /// non-null URL is parsed as a Uri, so an invalid string throws here.
        /// </summary>
        private Uri GetCurrentPlayItemLicenseServerUri()
        {
            var pi = this.CurrentPlaylistItem as WSPlaylistItem;
            if (pi == null || pi.la_url == null) {
                return null;
            }
            return new Uri(pi.la_url);
        }

        /// <summary>
        /// Builds the acquirer for the active plugin. The license URL override and challenge custom
        /// data come from the current item and init params. Its events drive the license UI: start
        /// shows status, the response chooses between applying a license, showing a redirect page
        /// or cancelling, and completion resets or shows failure.
        /// </summary>
        protected WSPRLicenseAcquirer CreateWSPRLicenseAcquirer()
        {
            var pla = new WSPRLicenseAcquirer();
            pla.LicenseServerUriOverride = this.GetCurrentPlayItemLicenseServerUri();
            pla.ChallengeCustomData = WSPRLicenseAcquirer.GetChallengeCustomData(this.init_param_custom_data);

            pla.OnAcquireStart += (sender, e) => {
                this.isInAcquireLicense = true;
                this.UIStart();
            };

            pla.OnAcquireResponse += (sender, e) => {
                String sResponse = e.responseStr;
                // The whole response is parsed as XML, and only its first matching element decides
                // the outcome.
                XElement xmlResponse = XElement.Parse(sResponse);
                
                if (xmlResponse != null) {
                    // ライセンス発行の場合は、レスポンスはライセンスが含まれているはず
                    XNamespace ns = "http://schemas.microsoft.com/DRM/2007/03/protocols";
					// Any Licenses element in the DRM protocols namespace means the response
					// already holds a license, so the full response text is handed to the
					// acquirer.
					foreach (XElement xLicenses in xmlResponse.Descendants(ns + "Licenses")) {
                        pla.SetLicenseString(sResponse);
                        return;
				}

                    // リダイレクトの場合はURLを取得 
                    foreach (XElement xRedirectUrl in xmlResponse.Descendants("RedirectUrl")) {
                        UIBrowseUrl(xRedirectUrl.Value);
						return;
					}
				}
                // A response with neither element cancels the acquisition, which ends in
                // AcquireLicenseCompleted with Cancelled set.
                pla.CancelAsync();
            };

            // Clears the in-progress flag first so no more retries are accepted, then shows
            // failure on cancel or hides the UI on success.
            pla.AcquireLicenseCompleted += (sender, e) => {
                this.isInAcquireLicense = false;
                if (e.Cancelled) {
                    this.UICancel();
                    return;
                }
                this.UIOK();
            };
            return pla;
        }

        /// <summary>
        /// Retries the license request with custom data returned by the redirect page. It acts only
        /// while the plugin is acquiring a license, or is still opening while an acquisition is in
        /// progress; messages at other times are ignored.
        /// </summary>
        private void acquireUI_CustomDataCallback(string custom_data)
        {
            WSPRLicenseAcquirer pla = this.ActiveLicenseAcquirer;
            var ps = this.PlayState;
            if (pla != null) {
                if (
                    ps == MediaPluginState.AcquiringLicense ||
                    ((ps == MediaPluginState.Opening) && this.isInAcquireLicense)
                    ) {
                    this.UIReset();
                    pla.RetryAcquireLicense(custom_data);
                }
            }
        }

        /// <summary>
        /// The plugin exists only after loading, so this is where the custom acquirer is attached.
        /// </summary>
        protected override void OnMediaPluginLoaded()
        {
            base.OnMediaPluginLoaded();
            this.ActiveMediaPlugin.LicenseAcquirer = this.CreateWSPRLicenseAcquirer();
        }

        /// <summary>
        /// Null when the plugin's acquirer is not a WSPRLicenseAcquirer.
        /// </summary>
        public WSPRLicenseAcquirer ActiveLicenseAcquirer
        {
            get
            {
                return this.ActiveMediaPlugin.LicenseAcquirer as WSPRLicenseAcquirer;
            }
        }
        #endregion

        /// <summary>
        /// Out-of-browser path: the page's message_handler sends JSON with origin and data. Data is
        /// passed on only for an accepted origin, and malformed JSON or missing fields are ignored
        /// by the catch.
        /// </summary>
        void wbHost_ScriptNotify(object sender, NotifyEventArgs e)
        {
            try {
                string sJson = e.Value;

                var jv = System.Json.JsonValue.Parse(sJson) as System.Json.JsonObject;
                string sData = (string)jv["data"];
                string sOrigin = (string)jv["origin"];

                if (IsValidMessageOrigin(sOrigin)) {
                    this.acquireUI_CustomDataCallback(sData);
                }
            } catch {
            }
         }

      /// <summary>
      /// In-browser path: reads the message event's origin and data from the host page window and
      /// applies the same origin check before retrying the license.
      /// </summary>
      void message_handler(object sender, HtmlEventArgs e)
      {
          var data = e.EventObject.GetProperty("data") as string;
          var origin = e.EventObject.GetProperty("origin") as string;
          if (IsValidMessageOrigin(origin)) {
              this.acquireUI_CustomDataCallback(data); 
          }
      }

        #region "UI for Licensing"
        /// <summary>
        /// License UI parts handed over by SetUIElements. Every UI method is a no-op while
        /// UIEnabled is false.
        /// </summary>
        TextBlock tbInfo;
        Grid wbContainer;
        WebBrowser wbHost;
        WSHtmlHost wsHtmlHost;
        bool UIEnabled = false;
        /// <summary>
        /// Must be called by the host to enable the license UI. Out of browser the text block, grid
        /// and WebBrowser are all needed; the redirect page is loaded and the message bridge wired.
        /// In browser the text block and HTML host are needed, and the window message handler is
        /// attached only once, guarded by message_event_attached.
        /// </summary>
        public void SetUIElements(TextBlock tb, Grid grid, WebBrowser wb, WSHtmlHost wshh)
        {
            this.tbInfo = tb;
            this.wbContainer = grid;
            this.wbHost = wb;
            this.wsHtmlHost = wshh;
            if (System.Windows.Application.Current.IsRunningOutOfBrowser) {
                UIEnabled = tb != null && grid != null && wb != null;
                if (this.wbHost != null) {
                    this.wbHost.ScriptNotify += new EventHandler<NotifyEventArgs>(wbHost_ScriptNotify);
                    this.wbHost.NavigateToString(WSPlayer.browser_redirect_html_oob.Trim());
                    wbHost.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(wbHost_LoadCompleted);
                    this.NavigateToLicenseRequestHtml();
                }
            } else {
                UIEnabled = tb != null && wshh != null;
                if (!message_event_attached) {
                    HtmlPage.Window.AttachEvent("message", this.message_handler);
                    message_event_attached = true;
                }
            }
        }
      
		bool message_event_attached = false;
        /// <summary>
        /// Set when the WebBrowser finishes loading, or at once where no separate page is fetched.
        /// UIBrowseUrl waits on it before redirecting.
        /// </summary>
        bool license_request_html_loaded = false;
        void wbHost_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            this.license_request_html_loaded = true;
        }

        /// <summary>
        /// Runs only until the flag is set. Out of browser on Windows NT it loads
        /// license_request.html from the folder of the application package, dropping any query,
        /// e.g. ".../ClientBin/Player.xap" becomes ".../ClientBin/license_request.html". Elsewhere,
        /// or when the URL has no slash, the flag is set at once.
        /// </summary>
        void  NavigateToLicenseRequestHtml()
        {
            if(!this.license_request_html_loaded) {
                if (Application.Current.IsRunningOutOfBrowser && System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                    string url = Application.Current.Host.Source.GetComponents(UriComponents.SchemeAndServer | UriComponents.UserInfo | UriComponents.Path, UriFormat.SafeUnescaped);
                    int k = url.LastIndexOf('/');
                    if (k >= 0) {
                        string s = url.Substring(0, k + 1) + "license_request.html";
                        this.wbHost.Navigate(new Uri(s));
                        return;
                    }
                }
                this.license_request_html_loaded = true;
            }
        }

        /// <summary>
        /// Applies only in browser while full screen and the HTML license page are showing. True
        /// means the user just entered full screen: it is undone, then explained. False means the
        /// page is about to appear: the user is told first, then full screen ends.
        /// </summary>
        void StopFullscreenForAcquireUI(bool IsChanged)
        {
            if (!Application.Current.IsRunningOutOfBrowser && Application.Current.Host.Content.IsFullScreen && this.wsHtmlHost.HostVisible) {
                if (IsChanged) {
                    Application.Current.Host.Content.IsFullScreen = false;
                    MessageBox.Show(this.ui_culture_is_ja ? "ライセンス取得中は全画面表示にできません" : "Cannot enter full-screen mode while acquiring license.");
                } else {
                    MessageBox.Show(this.ui_culture_is_ja ? "ライセンス取得のため全画面表示を終了します" : "Exit full-screen mode for acquire license.");
                    Application.Current.Host.Content.IsFullScreen = false;
                }
            }
        }

        /// <summary>
        /// Accepts only absolute URIs whose host equals the fixed domain or is a subdomain of it,
        /// ignoring case. A host that only ends with the domain text but has no dot before it is
        /// rejected, as are null, empty or relative origins.
        /// </summary>
        internal static bool IsValidMessageOrigin(string origin)
        {
            const string domain = "player-portal.example";
            Uri uri;
            if (string.IsNullOrEmpty(origin) || !Uri.TryCreate(origin, UriKind.Absolute, out uri)) {
                return false;
            }
            string host = uri.Host;
            if (string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Hides the status text, browser container and HTML host. The changes are queued through
        /// SmartDispatcher like the other UI updates here.
        /// </summary>
        void UIReset()
        {
            if (this.UIEnabled) {
                System.Windows.Threading.SmartDispatcher.BeginInvoke(() => {
                    this.tbInfo.Visibility = Visibility.Collapsed; 
                    if (this.wbContainer != null) this.wbContainer.Visibility = Visibility.Collapsed;
                    if (this.wsHtmlHost != null) this.wsHtmlHost.HostVisible = false;
                });
            }
        }
        /// <summary>
        /// The opening message is shown only in browser.
        /// </summary>
        void UIOpening()
        {
            if (this.UIEnabled && !System.Windows.Application.Current.IsRunningOutOfBrowser) {
                System.Windows.Threading.SmartDispatcher.BeginInvoke(() => { this.tbInfo.Text = ui_culture_is_ja ? "再生の準備をしています（しばらくお待ちください）" : "Preparing for playback... (wait a moment)"; this.tbInfo.Visibility = Visibility.Visible; });
            }
        }

		/// <summary>
		/// Called from Player_MediaFailed; it sets visibility directly rather than through the
		/// dispatcher.
		/// </summary>
		void UIOpened()
		{
            if (this.UIEnabled && !System.Windows.Application.Current.IsRunningOutOfBrowser) {
                this.tbInfo.Visibility = Visibility.Collapsed; 
            }
		}

		void UIIndividualizing()
		{
            if (this.UIEnabled) {
                System.Windows.Threading.SmartDispatcher.BeginInvoke(() => { this.tbInfo.Text = ui_culture_is_ja ? "ライセンス初期化（しばらくお待ちください）" : "Individualizing... (wait a moment)"; this.tbInfo.Visibility = Visibility.Visible; });
            }
		}
        /// <summary>
        /// Also starts loading the license request page, if not done yet, so it is ready before any
        /// redirect arrives.
        /// </summary>
        void UIStart()
        {
            if (this.UIEnabled) {
                System.Windows.Threading.SmartDispatcher.BeginInvoke(() => {
                    this.tbInfo.Text = ui_culture_is_ja ? "ライセンスを取得" : "Acquiring license..."; this.tbInfo.Visibility = Visibility.Visible;
                    this.NavigateToLicenseRequestHtml();
                });
            }
        }

        /// <summary>
        /// Ignored until the request page has loaded. It hides the status text and sends the URL to
        /// whichever host is present: the WebBrowser through its redirect script or the HTML host
        /// through NavigationUrl. It then leaves full screen so the page can be seen.
        /// </summary>
        void UIBrowseUrl(string url)
        {
            if (this.UIEnabled && this.license_request_html_loaded) {
                System.Windows.Threading.SmartDispatcher.BeginInvoke(() => {
                    this.tbInfo.Visibility = Visibility.Collapsed;
                    if (this.wbContainer != null) this.wbContainer.Visibility = Visibility.Visible;
                    if (this.wbHost != null) this.wbHost.InvokeScript("redirect", url);
                    if (this.wsHtmlHost != null) {
                        this.wsHtmlHost.HostVisible = true;
                        this.wsHtmlHost.NavigationUrl = url;
                    }

                    this.StopFullscreenForAcquireUI(false);
                });
            }
        }

        void UIOK()
        {
            this.UIReset();
        }

        /// <summary>
        /// Hides the license page and shows the failure text in its place.
        /// </summary>
        void UICancel()
        {
            if (this.UIEnabled) {
                System.Windows.Threading.SmartDispatcher.BeginInvoke(() => { if (this.wbContainer != null) this.wbContainer.Visibility = Visibility.Collapsed; if (this.wsHtmlHost != null) this.wsHtmlHost.HostVisible = false; this.tbInfo.Text = ui_culture_is_ja ? "ライセンスの取得に失敗しました" : "Failed in acquiring license."; this.tbInfo.Visibility = Visibility.Visible; });
            }
        }
        #endregion

        #region Aspect Ratio
        /// <summary>
        /// Aspect ratio to force, as width and height. When non-null, the video is stretched to
        /// fill and margined to this ratio.
        /// </summary>
        public System.Tuple<int,int> player_aspect_ratio { get; set; }
        /// <summary>
        /// Optional provider asked for an override ratio for the current license URL and the
        /// video's natural size.
        /// </summary>
        public IFixAspectRatio fix_aspect_ratio { get; set; }
        /// <summary>
        /// Runs on each media open. It detaches any earlier resize handler and defaults to uniform
        /// stretch. When the presenter shows the plugin's MediaElement and a provider is set, it
        /// asks for an override; with a ratio it switches to fill, sets margins and re-margins on
        /// every resize.
        /// </summary>
        public void InitAspectRatio() // アスペクト比
        {
            this.MediaPresenterElement.SizeChanged -= new SizeChangedEventHandler(MediaPresenterElement_SizeChanged);
            this.MediaPresenterElement_SizeChanged_attached = false;

            var pi = this.ActiveMediaPlugin;
            if (pi != null) {
                pi.Stretch = Stretch.Uniform;
                if (this.MediaPresenterElement != null && this.MediaPresenterElement.Content.Equals(pi.VisualElement)) {
                    var mel = pi.VisualElement as System.Windows.Controls.MediaElement;
                    if (mel != null && this.fix_aspect_ratio != null) {
                        var u = GetCurrentPlayItemLicenseServerUri();
                        string license_url = u != null ? u.ToString() : null;
                        this.player_aspect_ratio = this.fix_aspect_ratio.GetOverrideAspectRatio(license_url, mel.NaturalVideoWidth, mel.NaturalVideoHeight);
                    }
                    if (this.player_aspect_ratio != null) {
                        pi.Stretch = Stretch.Fill;
                        this.SetVisualElementMarginToFitAspectRatio();
                        this.MediaPresenterElement.SizeChanged += new SizeChangedEventHandler (MediaPresenterElement_SizeChanged);
                        this.MediaPresenterElement_SizeChanged_attached = true;
                    }
                }
            }
        }

        bool MediaPresenterElement_SizeChanged_attached = false;
        /// <summary>
        /// Computes margins that letterbox or pillarbox the filled video to player_aspect_ratio.
        /// target_height is in fact the width matching the current height. E.g. a 1000x500 area at
        /// 16:9 gives 500*16/9 ≈ 888.9, and since 1000 &gt; 888.9 the left and right margins are
        /// 55.6 each.
        /// </summary>
        private void SetVisualElementMarginToFitAspectRatio() {
            var pi = this.ActiveMediaPlugin;
            var ve = pi != null ? pi.VisualElement : null;
            var mp = this.MediaPresenterElement;

            if (ve != null && mp != null && this.player_aspect_ratio != null) {
                pi.Stretch = Stretch.Fill;
                int ar_x = this.player_aspect_ratio.Item1;
                int ar_y = this.player_aspect_ratio.Item2;

                Thickness m = new Thickness(0);

                // hold width
                var target_height = mp.ActualHeight * ar_x / ar_y;
                if (mp.ActualWidth > target_height) {
                    m.Left = m.Right = (mp.ActualWidth - target_height) / 2;
                } else {
                    // hold height
                    var target_width = mp.ActualWidth * ar_y / ar_x;
                    // E.g. an 800x600 area at 16:9: 600*16/9 ≈ 1066.7 is not below 800, so the
                    // height is 800*9/16 = 450 and the top and bottom margins are 75 each.
                    m.Top = m.Bottom = (mp.ActualHeight - target_width) / 2;
                }
                ve.Margin = m;
            }
        }
        void MediaPresenterElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.SetVisualElementMarginToFitAspectRatio();
        }

        #endregion

        #region Play Speed
        /// <summary>
        /// Speed limits for progressive playback. LoadInitParams clears it for other delivery
        /// methods, which hides the speed buttons.
        /// </summary>
        public IPlaySpeedControl play_speed_control { get; set; }
        
        /// <summary>
        /// The speed container is shown and its up and down buttons wired only when a speed control
        /// is set; otherwise it is collapsed.
        /// </summary>
        private void InitSpeedChildren() {
            var container = this.GetTemplateChild("PlaySpeedControlContainer") as Grid;

            if (container != null) {
                if (this.play_speed_control != null) {
                    container.Visibility = Visibility.Visible;
                    var up = this.GetTemplateChild("PlaySpeedUpBtn") as ButtonBase;
                    if (up != null) {
                        up.Click += new RoutedEventHandler(PlaySpeedUpBtn_Click);
                    }
                    var dn = this.GetTemplateChild("PlaySpeedDnBtn") as ButtonBase;
                    if (dn != null) {
                        dn.Click += new RoutedEventHandler(PlaySpeedDnBtn_Click);
                    }
                } else {
                    container.Visibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Steps the rate in decimal 0.1 increments so repeated clicks land on exact values such as
        /// 1.1 and 1.2. The setter rejects steps outside the limits.
        /// </summary>
        private void PlaySpeedUpBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SelectedPlaybackRate += 0.1m;
        }

        private void PlaySpeedDnBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SelectedPlaybackRate -= 0.1m;
        }
        /// <summary>
        /// Called on media open. If the rate is already 1.0 the setter does nothing.
        /// </summary>
        private void ResetPlaySpeed()
        {
            this.SelectedPlaybackRate = 1.0m;
        }
        decimal _selected_playback_rate = 1.0m;
        /// <summary>
        /// Applies a new rate only to a progressive plugin with a speed control and only within its
        /// Minimum and Maximum; an out-of-range value is ignored and the old rate kept. Without
        /// such a plugin or control, the stored rate falls back to 1.0. E.g. from 1.0 an up click
        /// gives 1.1, sets the plugin rate and shows "x 1.1".
        /// </summary>
        private decimal SelectedPlaybackRate
        {
            get
            {
                return this._selected_playback_rate;
            }
            set
            {
                if (this._selected_playback_rate != value) {
                    Microsoft.SilverlightMediaFramework.Plugins.Progressive.ProgressiveMediaPlugin pi = this.ActiveMediaPlugin as Microsoft.SilverlightMediaFramework.Plugins.Progressive.ProgressiveMediaPlugin;
                    var speed = this.play_speed_control;
                    if (pi != null && speed != null) {
                        if (speed.Minimum <= value && value <= speed.Maximum) {
                            pi.PlaybackRate = (double)value;
                            //音声が視聴者に届くまでの遅延を考慮するとかなり前もって音量を変更しなければならない
                            //とりあえず小さい値に設定して精度の低さをごまかす
                            if ((0.49m < value && value < 2.01m) && !this.IsMuted) {
                                // Between 0.5 and 2.0 while unmuted, the volume is lowered by 0.01
                                // and then restored, which sets the volume level again after the
                                // rate change.
                                var volume_level = base.VolumeLevel;
                                base.VolumeLevel -= 0.01;
                                base.VolumeLevel = volume_level;
                            }
                            var stb = this.GetTemplateChild("PlaySpeedTB") as TextBlock;
                            if (stb != null) {
                                stb.Text = string.Format("x {0:0.0}", value);
                            }
                            // Stored only after the plugin accepted the value, so the getter
                            // reflects the rate actually applied.
                            this._selected_playback_rate = value;
                        }
                    } else {
                        this._selected_playback_rate = 1.0m;
                    }
                }
            }
        }
        #endregion
    }
}
