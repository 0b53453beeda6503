/*
 * Keeps a playlist of local media files, shows it in a grid and hands chosen entries to a player
 * page for playback, saving the list as XML in the application's isolated store. Rows come from
 * ReadPlaylist at start-up and from AddFiles2Playlist (file dialog or drop). The row buttons
 * reorder or delete rows, and PlayStart turns the chosen rows into player items that remember
 * their row index. Resume points are kept in two places: a per-row Position when one row is played
 * alone, and start_index/start_position when several rows are played. Every change sets modified,
 * and the application-wide save event writes the file only when that flag is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO.IsolatedStorage;

namespace DLPlayer
{
    public partial class FileListPage : UserControl
    {
        /// <summary>
        /// File name inside the isolated store; when null, ReadPlaylist and WritePlaylist both do
        /// nothing.
        /// </summary>
        public string PlaylistFilename = "Playlist.xml";
        /// <summary>
        /// Static because the static CheckLaUrl needs it too; it decides whether non-DRM files are
        /// accepted and which license URLs are valid.
        /// </summary>
        private static Features features = new Features();
        /// <summary>
        /// Prepended to FullName when building media URIs and when writing MediaSource;
        /// ReadPlaylist takes the path back through Uri.LocalPath.
        /// </summary>
        private const string local_file_prefix = "file://";
        Garteria.PlayerPage player_page;
        /// <summary>
        /// Set by every edit and every position save or clear; FileListPage_save_data writes only
        /// while it is true and then resets it.
        /// </summary>
        bool modified;
        /// <summary>
        /// Backs the grid. Its indexes are stored in player items and in start_index, so reordering
        /// or deleting rows changes what those stored numbers point to.
        /// </summary>
        ObservableCollection<PlaylistItemElement> elements;

        /// <summary>
        /// Resume point for whole-list playback, set as a pair by SavePosition and cleared by
        /// ResetStart; WritePlaylist stores it only when both have values.
        /// </summary>
        int? start_index;
        TimeSpan? start_position;

        public FileListPage()
        {
            InitializeComponent();
            InitFileListPage();
        }

        /// <summary>
        /// The collection must exist before ReadPlaylist, which clears and refills it. ResetStart
        /// runs first so that values read from the file are the only ones left. One player page is
        /// created here and reused for every playback.
        /// </summary>
        void InitFileListPage()
        {
            // Subscribes to the application-wide save event, so the current playback position and
            // list are written when the app asks for a save.
            AppDL.save_data_handler += FileListPage_save_data;
            ResetStart();

            player_page = PlayerTool.CreatePlayerPage(features);
            player_page.Player.AutoPlay = true;
            player_page.Player.MediaEnded += new System.EventHandler(Player_MediaEnded);
            player_page.Player.PlaylistReachedEnd += new System.EventHandler(Player_PlaylistReachedEnd);
            player_page.Player.ReturnClick += new System.Windows.RoutedEventHandler(Player_ReturnClick);

            this.elements = new ObservableCollection<PlaylistItemElement>();
            // A result of -1 (no file, read error or no Selected attribute) becomes 0. The range
            // check below still leaves nothing selected for an empty list, or for a stored value
            // of 5 with only 3 rows.
            int selected = ReadPlaylist();
            if (selected < 0)
                selected = 0;
            dgElement.ItemsSource = this.elements;
            if (0 <= selected && selected < this.elements.Count)
                dgElement.SelectedIndex = selected;

            UpdateControls();
        }

        private void ResetStart()
        {
            start_index = null;
            start_position = null;
        }

        /// <summary>
        /// SavePosition runs first because it may set modified, so a position captured from the
        /// running player is included in this write.
        /// </summary>
        void FileListPage_save_data(object sender, EventArgs e)
        {
            SavePosition();

            if (modified)
            {
                // The grid's current selection is written as the Selected attribute and restored
                // on the next start.
                WritePlaylist(dgElement.SelectedIndex);
                modified = false;
            }
        }

        /// <summary>
        /// Clears the rows, then loads them from the XML file and returns the stored selection, or
        /// -1 on any failure. Missing or non-numeric attributes are skipped and keep their
        /// defaults.
        /// </summary>
        int ReadPlaylist()
        {
            if (this.PlaylistFilename != null)
            {
                try
                {
                    int selected = -1;
                    this.elements.Clear();
                    using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                    using (var reader = new StreamReader(file.OpenFile(this.PlaylistFilename, FileMode.Open)))
                    {
                        var xPlaylist = XElement.Load(reader);
                        int value;
                        if (xPlaylist.Attribute("Selected") != null && int.TryParse(xPlaylist.Attribute("Selected").Value, out value))
                            selected = value;
                        int index;
                        if (xPlaylist.Attribute("Index") != null && int.TryParse(xPlaylist.Attribute("Index").Value, out index))
                            start_index = index;
                        long ticks;
                        if (xPlaylist.Attribute("Position") != null && long.TryParse(xPlaylist.Attribute("Position").Value, out ticks))
                            start_position = new TimeSpan(ticks);
                        // Items with no MediaSource, or with a scheme other than file, are
                        // dropped, so the list can have fewer rows than the XML; Title may be
                        // null.
                        foreach (var xItem in xPlaylist.Elements("PlaylistItem"))
                        {
                            string title = xItem.Attribute("Title") != null ? xItem.Attribute("Title").Value : null;
                            TimeSpan? position = null;
                            if (xItem.Attribute("Position") != null && long.TryParse(xItem.Attribute("Position").Value, out ticks))
                            {
                                position = new TimeSpan(ticks);
                            }
                            if (xItem.Attribute("MediaSource") != null)
                            {
                                // A malformed URI throws and ends the read through the catch
                                // below, which returns -1; rows added before that point stay in
                                // the list.
                                var uri = new Uri(xItem.Attribute("MediaSource").Value);
                                if (uri.Scheme.Equals("file", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string FullName = uri.LocalPath;

                                    var pie = new PlaylistItemElement { Title = title, FullName = FullName, Position = position };
                                    this.elements.Add(pie);
                                }
                            }
                        }
                    }
                    return selected;
                }
                catch
                {
                }
            }
            return -1;
        }

        /// <summary>
        /// Rebuilds the whole document and overwrites the file (FileMode.Create) on each call;
        /// exceptions are swallowed.
        /// </summary>
        void WritePlaylist(int selected)
        {
            if (this.PlaylistFilename != null)
            {
                try
                {
                    using (var file = IsolatedStorageFile.GetUserStoreForApplication())
                    using (var writer = new IsolatedStorageFileStream(this.PlaylistFilename, FileMode.Create, file))
                    {
                        var xPlaylist = new XElement("Playlist");
                        xPlaylist.SetAttributeValue("Selected", selected);
                        // The whole-list resume point is written only as a complete pair, matching
                        // how SavePosition sets it.
                        if (start_index.HasValue && start_position.HasValue)
                        {
                            xPlaylist.SetAttributeValue("Index", start_index.Value);
                            xPlaylist.SetAttributeValue("Position", start_position.Value.Ticks);
                        }

                        foreach (var item in this.elements)
                        {
                            var xItem = new XElement("PlaylistItem");
                            xItem.SetAttributeValue("Title", item.Title);
                            xItem.SetAttributeValue("MediaSource", local_file_prefix + item.FullName);
                            if (item.Position != null)
                            {
                                xItem.SetAttributeValue("Position", item.Position.Value.Ticks);
                            }
                            xPlaylist.Add(xItem);
                        }
                        xPlaylist.Save(writer);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Returns whether a file may be played and passes out its license URL. An MP4 file passes
        /// when non-DRM files are accepted, and la_url stays null. Any other file is read as ASF:
        /// an empty license URL means non-DRM, otherwise the URL may be replaced and must pass
        /// IsValidLaUrl. Any exception, such as a missing or unparsable file, gives false.
        /// </summary>
        internal static bool CheckLaUrl(out string la_url, string path)
        {
            la_url = null;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (MP4File.IsMP4File(fs))
                    {
                        // mp4
                        return features.AcceptNonDRM;
                    }

                    var afile = new AsfEncryptedFile(fs, fs.Length);
                    fs.Close();

                    var info = afile.GetLaInfo();
                    la_url = info.la_url;
                    if (string.IsNullOrEmpty(la_url))
                    {
                        // DRMじゃない
                        return features.AcceptNonDRM;
                    }

                    // DRMの場合
                    ILaUrlOverride wsfeatures = features;
                    if (features.AcceptWmvPyv && wsfeatures != null)
                    {
                        // ライセンスの確認先を差し替える
                        string new_la_url = null;
                        // GetLaUrlOverride returns true only when it supplies a replacement;
                        // otherwise the URL found in the file is kept.
                        if (wsfeatures.GetLaUrlOverride(ref new_la_url, la_url, info.content_distributor, info.cid))
                        {
                            la_url = new_la_url;
                        }
                    }

                    // ソースが正しいか確認（ここでは再生可能かは未確認）
                    if (!features.IsValidLaUrl(la_url))
                    {
                        return false;
                    }

                    // OK
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Builds the player playlist from row indexes that must be valid in elements, switches to
        /// the player and picks full-screen mode. If no row is playable it shows one message chosen
        /// from the skip counters.
        /// </summary>
        void PlayStart(IList<int> item_indexes, int? starting_index, TimeSpan? starting_position)
        {
            int count_not_exist = 0;
            int count_not_valid = 0;

            var pis = new ObservableCollection<Microsoft.SilverlightMediaFramework.Core.Media.PlaylistItem>();
            Microsoft.SilverlightMediaFramework.Core.Media.PlaylistItem current_pi = null;

            foreach (var item_index in item_indexes)
            {
                var element = this.elements[item_index];

                string path = element.FullName;
                // Rows with an empty path are skipped without being counted, so if every row is
                // skipped this way no message is shown.
                if (string.IsNullOrEmpty(path))
                    continue;
                var fi = new FileInfo(path);
                if (!fi.Exists)
                {
                    ++count_not_exist;
                    continue;
                }

                // ファイルが再生できるか確認（ここでは再生可能かは未確認）
                string la_url;
                if (!CheckLaUrl(out la_url, path))
                {
                    ++count_not_valid;
                    continue;
                }

                var pi = new Garteria.WSPlaylistItem()
                {
                    index = item_index, // インデックスを保持する
                    la_url = la_url, // ライセンス情報をプレイリストに保持する（ここで確認しているやつ）
                    MediaSource = new Uri(local_file_prefix + fi.FullName),
                    DeliveryMethod = Microsoft.SilverlightMediaFramework.Plugins.Primitives.DeliveryMethods.Progressive,
                    Title = element.Title,
                };
                // A null starting_index becomes -1, which no row index equals, so no item gets a
                // start position and playback begins at the first item.
                if (item_index == (starting_index ?? -1))
                {
                    pi.StartPosition = starting_position;
                    current_pi = pi;
                }

                pis.Add(pi);
            }
            if (pis.Count() > 0)
            {
                this.player_page.Player.CurrentPlaylistItem = null;
                // The player parks a finished list with AutoPlay off, so it is switched on again here.
                this.player_page.Player.AutoPlay = true;
                this.player_page.Player.Playlist = pis;
                if (current_pi != null)
                {
                    // 再開の場合はこうしないと再開位置に行かない
                    this.player_page.Player.CurrentPlaylistItem = current_pi;
                }
                UserControlContainer.SwitchControl(this.player_page);

                // フルスクリーン指定(ユーザ設定優先)
                bool fullscreen = false;
                try
                {
                    var settings = Garteria.AppSettings.GetSettings();
                    // A missing or unparsable setting leaves fullscreen false.
                    fullscreen = bool.Parse(settings[Garteria.AppSettings.keyPlayerFullScreen] as string);
                }
                catch
                {
                }
                // shift なら設定値と反転させる
                fullscreen ^= (ModifierKeys.Shift & Keyboard.Modifiers) != ModifierKeys.None;

                if (fullscreen)
                    Application.Current.Host.Content.IsFullScreen = true;


            }
            else
            {
                bool is_ja = AppDL.ui_culture_is_ja;
                // エラーの場合
                string message = null;
                // 「ファイルが存在しない + 再生できない」の組み合わせがあるので特別扱いする
                if (count_not_exist > 0 && count_not_valid > 0)
                {
                    message = is_ja ? "存在しないか再生できないファイルです" : "Not exist or not supported file.";
                }
                else if(count_not_exist > 0)
                {
                    message = is_ja ? "存在しないファイルです" : "Not exist file.";
                }
                else if(count_not_valid > 0)
                {
                    message = is_ja ? "再生できないファイルです" : "Not supported file.";
                }
                if (!string.IsNullOrEmpty(message))
                {
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show(message, Application.Current.MainWindow.Title, MessageBoxButton.OK);
                    });
                }
            }
        }

        /// <summary>
        /// Plays only the selected row. With resume, the row's own index and stored Position are
        /// passed, so PlayStart starts that item there; without resume both are null.
        /// </summary>
        void PlayStartOne(bool resume)
        {
            int n = dgElement.SelectedIndex;
            if (0 <= n && n <= this.elements.Count() - 1)
            {
                var indexes = new List<int>() { n };
                var index = resume ? n : (int?)null;
                var position = resume ? this.elements[n].Position : (TimeSpan?)null;
                PlayStart(indexes, index, position);
            }
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            PlayStartOne(false);
        }

        /// <summary>
        /// Passes every row index from 0 to Count-1 with no resume point.
        /// </summary>
        private void btnPlayAll_Click(object sender, RoutedEventArgs e)
        {
            var indexes = Enumerable.Range(0, this.elements.Count()).ToList();
            PlayStart(indexes, null, null);
        }

        private void btnPlayResume_Click(object sender, RoutedEventArgs e)
        {
            PlayStartOne(true);
        }

        private void btnPlayAllResume_Click(object sender, RoutedEventArgs e)
        {
            var indexes = Enumerable.Range(0, this.elements.Count()).ToList();
            // Uses the whole-list resume point loaded from the file or saved by SavePosition
            // during multi-row playback.
            PlayStart(indexes, start_index, start_position);
        }

        /// <summary>
        /// The play-all buttons need more than one row, and resume-all also needs the button
        /// visible and a start_index. The row buttons follow the selection: with 3 rows and row 2
        /// selected, Up is enabled and Down (2 &lt;= 1) is disabled.
        /// </summary>
        void UpdateControls()
        {
            this.btnPlayAll.IsEnabled = this.elements.Count() > 1;
            this.btnPlayAllResume.IsEnabled = this.btnPlayAllResume.Visibility == System.Windows.Visibility.Visible && this.elements.Count() > 1 && start_index != null;

            int n = this.dgElement.SelectedIndex;
            if (n < 0)
            {
                this.btnPlay.IsEnabled = false;
                this.btnPlayResume.IsEnabled = false;
                this.btnUp.IsEnabled = false;
                this.btnDown.IsEnabled = false;
                this.btnDelete.IsEnabled = false;
                return;
            }
            this.btnPlay.IsEnabled = true;
            this.btnPlayResume.IsEnabled = this.elements[n].Position != null;
            this.btnUp.IsEnabled = (1 <= n);
            this.btnDown.IsEnabled = (n <= this.elements.Count() - 2);
            this.btnDelete.IsEnabled = true;
        }

        private void dgElement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateControls();
        }

        /// <summary>
        /// Adds files one by one, skipping any whose FullName is already listed and any that
        /// CheckLaUrl rejects. A .wmv file may be renamed on disk to .wswmv, and the last row is
        /// selected when anything was added.
        /// </summary>
        void AddFiles2Playlist(IEnumerable<FileInfo> files)
        {
            bool is_rename_wmv = false;
            // The rename setting is read only when the features allow it; a missing or unparsable
            // value leaves renaming off.
            if (features.AcceptWmvPyv && features.CanChangeWmvToWswmv)
            {
                try
                {
                    var settings = Garteria.AppSettings.GetSettings();
                    is_rename_wmv = bool.Parse(settings[Garteria.AppSettings.keyRenameWmv] as string);
                }
                catch
                {
                }
            }

            int count_added = 0;
            int count_added_skip = 0;
            int count_not_valid = 0;
            foreach (var fi in files)
            {
                // リストにあるかの確認
                if (this.elements.Any(e => (e.FullName == fi.FullName)))
                {
                    ++count_added_skip;
                    continue;
                }

                // ファイルが再生できるか確認（ここでは再生可能かは未確認）
                string la_url;
                // The check runs on the original path, before any rename below.
                if (!CheckLaUrl(out la_url, fi.FullName))
                {
                    ++count_not_valid;
                    continue;
                }

                string title = fi.Name;
                string path = fi.FullName;
                if (is_rename_wmv && fi.Extension.Equals(".wmv", StringComparison.InvariantCultureIgnoreCase))
                {
                    // wmv-pyv の保護タイプ「WMDRM-1.x/PD-V」の場合は変換できないので
                    // wmv -> wswmv に拡張子だけ書き換える
                    try
                    {
                        // "movie.wmv" becomes "movie.wswmv" in the same folder, and the title
                        // becomes the new file name; if the move fails, the original name and path
                        // are kept.
                        var new_path = Path.ChangeExtension(path, ".wswmv");
                        File.Move(path, new_path);
                        title = Path.GetFileName(new_path);
                        path = new_path;
                    }
                    catch
                    {
                    }
                }


                var pie = new PlaylistItemElement { Title = title, FullName = path };
                this.elements.Add(pie);
                this.modified = true;
                ++count_added;
            }
            // New rows are appended, so the last row is the last file added.
            if (count_added > 0)
                dgElement.SelectedIndex = this.elements.Count() - 1;

            {
                bool is_ja = AppDL.ui_culture_is_ja;
                // エラーの場合
                string message = null;
                // 「追加済み + 再生できない」の組み合わせがあるので特別扱いする
                if (count_added_skip > 0 && count_not_valid > 0)
                {
                    message = is_ja ? "すでにリストにあるか再生できないファイルです" : "Already in list or not supported file.";
                }
                else if (count_added_skip > 0)
                {
                    message = is_ja ? "すでにリストにあるファイルです" : "Already in list";
                }
                else if (count_not_valid > 0)
                {
                    message = is_ja ? "再生できないファイルです" : "Not supported file.";
                }
                if (!string.IsNullOrEmpty(message))
                {
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show(message, Application.Current.MainWindow.Title, MessageBoxButton.OK);
                    });
                }
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog() { Multiselect = true };
            var ret = ofd.ShowDialog();
            if (ret == true)
            {
                AddFiles2Playlist(ofd.Files);
            }
        }

        /// <summary>
        /// ResetStart is needed because removing a row shifts the rows after it, so a stored
        /// start_index would point to a different row.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            int index = this.dgElement.SelectedIndex;
            if (0 <= index && index <= this.elements.Count() - 1)
            {
                this.elements.RemoveAt(index);
                this.modified = true;
                ResetStart();
            }
        }

        /// <summary>
        /// Moves the selected row up by removing it and inserting it one place earlier; the
        /// selection follows the row, and the whole-list resume point is dropped because indexes
        /// change.
        /// </summary>
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            var index = this.dgElement.SelectedIndex;
            if (1 <= index && index <= this.elements.Count() - 1)
            {
                var item = this.elements[index];
                this.elements.RemoveAt(index);
                this.elements.Insert(index - 1, item);
                this.modified = true;
                this.dgElement.SelectedIndex = index - 1;
                ResetStart();
            }
        }

        /// <summary>
        /// Same as btnUp_Click in the other direction; the bound Count-2 keeps the last row from
        /// moving past the end.
        /// </summary>
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            var index = this.dgElement.SelectedIndex;
            if (0 <= index && index <= this.elements.Count() - 2)
            {
                var item = this.elements[index];
                this.elements.RemoveAt(index);
                this.elements.Insert(index + 1, item);
                this.modified = true;
                this.dgElement.SelectedIndex = index + 1;
                ResetStart();
            }
        }

        /// <summary>
        /// Only a committed cell edit marks the list dirty; a cancelled edit changes nothing.
        /// </summary>
        private void dgElement_CellEditEnded(object sender, DataGridCellEditEndedEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                this.modified = true;
            }
        }

        /// <summary>
        /// Handles only a drop whose data is a FileInfo array; anything else is left unhandled.
        /// </summary>
        private void dgElement_Drop(object sender, DragEventArgs e)
        {
            if (e.Data != null)
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as FileInfo[];
                if (files != null)
                {
                    AddFiles2Playlist(files);
                    e.Handled = true;
                    return;
                }
                e.Handled = false;
            }
        }

        /// <summary>
        /// Setting the playlist to null makes SavePosition and ClearPosition do nothing afterwards,
        /// because both require a non-null playlist.
        /// </summary>
        void BackToThis()
        {
            Garteria.WSPlayer player = this.player_page.Player;
            player.Stop();
            player.Playlist = null;
            UserControlContainer.SwitchControl(this);
        }

        /// <summary>
        /// Records where the player is in its current item, when that item is a WSPlaylistItem with
        /// a row index. With several items the position becomes the whole-list resume point; with
        /// one item it goes to that row, so playing row 2 alone and stopping at 90 seconds stores
        /// 90 seconds in elements[2].Position and enables Resume.
        /// </summary>
        void SavePosition()
        {
            Garteria.WSPlayer player = this.player_page.Player;
            if (player.Playlist != null && player.CurrentPlaylistItem != null)
            {
                var pi = player.CurrentPlaylistItem as Garteria.WSPlaylistItem;
                if (pi != null)
                {
                    if (pi.index != null)
                    {
                        if (player.Playlist.Count() > 1)
                        {
                            // 複数の場合
                            this.start_index = pi.index;
                            this.start_position = player.PlaybackPosition;
                        }
                        else
                        {
                            // 単独の場合
                            this.elements[pi.index.Value].Position = player.PlaybackPosition;
                        }
                        this.modified = true;
                        UpdateControls();
                    }
                }
            }
        }

        /// <summary>
        /// Drops a finished item's per-row position, so the next resume for that row starts at the
        /// beginning; the whole-list resume point is not changed.
        /// </summary>
        void ClearPosition()
        {
            Garteria.WSPlayer player = this.player_page.Player;
            if (player.Playlist != null && player.CurrentPlaylistItem != null)
            {
                var pi = player.CurrentPlaylistItem as Garteria.WSPlaylistItem;
                if (pi != null)
                {
                    if (pi.index != null)
                    {
                        this.elements[pi.index.Value].Position = null;
                        this.modified = true;
                        UpdateControls();
                    }
                }
            }
        }

        void Player_MediaEnded(object sender, EventArgs e)
        {
            ClearPosition();
        }

        /// <summary>
        /// Reaching the end returns to the list without saving a position.
        /// </summary>
        void Player_PlaylistReachedEnd(object sender, EventArgs e)
        {
            BackToThis();
        }

        /// <summary>
        /// SavePosition must come first, because BackToThis clears the playlist and would make the
        /// save do nothing.
        /// </summary>
        void Player_ReturnClick(object sender, RoutedEventArgs e)
        {
            SavePosition();
            BackToThis();
        }

        /// <summary>
        /// The settings window depends on whether the app was started from the launcher; both share
        /// the same closed handler.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (AppDL.is_from_launcher)
            {
                var win = new CWPlayerSettings();
                win.Closed += Settings_Closed;
                win.Show();
            }
            else
            {
                var settings = new CWSettings();
                settings.Closed += Settings_Closed;
                settings.Show();
            }
        }

        private void Settings_Closed(object sender, EventArgs e)
        {
        }
    }
}
