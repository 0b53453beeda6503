using System;
using System.Windows;

namespace DLPlayer
{
	/// <summary>
	/// The out-of-browser update check: the host compares the application at its origin with this one
	/// and downloads a newer one, which runs from the next start.
	/// </summary>
	public class UpdateCheck
	{
		public enum Status
		{
			NotChecked,
			Checking,
			UpToDate,
			UpdateNeeded,
			Error,
		}

		public Status status { get; private set; }

		/// <summary>
		/// Raised for every outcome of the check, an error included.
		/// </summary>
		public event RoutedEventHandler StatusChanged;

		public void StartCheck()
		{
			status = Status.Checking;
			Application.Current.CheckAndDownloadUpdateCompleted += this.App_CheckAndDownloadUpdateCompleted;
			Application.Current.CheckAndDownloadUpdateAsync();
		}

		private void App_CheckAndDownloadUpdateCompleted(object sender, CheckAndDownloadUpdateCompletedEventArgs e)
		{
			Application.Current.CheckAndDownloadUpdateCompleted -= this.App_CheckAndDownloadUpdateCompleted;
			status = e.Error != null ? Status.Error : e.UpdateAvailable ? Status.UpdateNeeded : Status.UpToDate;
			RoutedEventHandler h = this.StatusChanged;
			if (h != null) {
				h(this, new RoutedEventArgs());
			}
		}

		/// <summary>
		/// The update is already downloaded and takes effect when the application starts again, which
		/// an out-of-browser application cannot do itself: it closes, saving as on every exit.
		/// </summary>
		public void StartUpdate()
		{
			Application.Current.MainWindow.Close();
		}
	}
}
