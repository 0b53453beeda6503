using System.IO.IsolatedStorage;

namespace Garteria
{
	/// <summary>
	/// The application's settings; values are stored as strings.
	/// </summary>
	public static class AppSettings
	{
		public const string keyVolumeLevel = "VolumeLevel";
		public const string keyMuted = "Muted";
		public const string keyPlayerFullScreen = "PlayerFullScreen";
		public const string keyRenameWmv = "RenameWmv";

		public static IsolatedStorageSettings GetSettings()
		{
			return IsolatedStorageSettings.ApplicationSettings;
		}

		/// <summary>
		/// A stored "True" or "False"; a missing or unparsable value is false.
		/// </summary>
		public static bool GetBool(string key)
		{
			try {
				return bool.Parse(GetSettings()[key] as string);
			} catch {
				return false;
			}
		}
	}
}
