using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Garteria;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;

namespace DLPlayer
{
	/// <summary>
	/// Creates the player page and plays a single file on it, with the list's checks and settings.
	/// </summary>
	public static class PlayerTool
	{
		public static PlayerPage CreatePlayerPage(Features features)
		{
			var page = new PlayerPage();
			page.Player.fix_aspect_ratio = features;
			page.Player.play_speed_control = features;
			page.Player.ui_culture_is_ja = AppDL.ui_culture_is_ja;
			return page;
		}

		/// <summary>
		/// The path that will be played: a playable .wmv is renamed to .wswmv as the list does on adding,
		/// where the features and the setting allow it; otherwise the path stays.
		/// </summary>
		public static string GetFinalPath(Features features, string path)
		{
			string la_url;
			if (!features.AcceptWmvPyv || !features.CanChangeWmvToWswmv || !AppSettings.GetBool(AppSettings.keyRenameWmv)
				|| !".wmv".Equals(Path.GetExtension(path), StringComparison.InvariantCultureIgnoreCase) || !FileListPage.CheckLaUrl(out la_url, path)) {
				return path;
			}
			try {
				var new_path = Path.ChangeExtension(path, ".wswmv");
				File.Move(path, new_path);
				return new_path;
			} catch {
				return path;
			}
		}

		/// <summary>
		/// An item for a file that the list would accept, or null.
		/// </summary>
		public static WSPlaylistItem CreatePlaylistItem(Features features, string path)
		{
			string la_url;
			if (!File.Exists(path) || !FileListPage.CheckLaUrl(out la_url, path)) {
				return null;
			}
			var fi = new FileInfo(path);
			return new WSPlaylistItem() {
				la_url = la_url,
				MediaSource = new Uri("file://" + fi.FullName),
				DeliveryMethod = DeliveryMethods.Progressive,
				Title = fi.Name,
			};
		}

		/// <summary>
		/// Plays the item in place of what plays; full screen by the setting, reversed while Shift is held.
		/// </summary>
		public static void StartPlayer(PlayerPage page, WSPlaylistItem item)
		{
			page.Player.Playlist = new ObservableCollection<PlaylistItem>() { item };
			bool fullscreen = AppSettings.GetBool(AppSettings.keyPlayerFullScreen) ^ ((ModifierKeys.Shift & Keyboard.Modifiers) != ModifierKeys.None);
			if (fullscreen) {
				Application.Current.Host.Content.IsFullScreen = true;
			}
		}
	}
}
