/*
 * The playlist screen's dialog for two stored flags, full screen on start and renaming .wmv files
 * to .wswmv. The constructor shows both, OK writes both and saves, and Cancel closes without
 * writing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Garteria;

namespace DLPlayer
{
    /// <summary>
    /// Settings from the playlist screen: the player's, and the .wmv rename where the features allow it.
    /// </summary>
    public partial class CWSettings : ChildWindow
    {
        public CWSettings()
        {
            InitializeComponent();
            var features = new Features();
            // The rename box shows only when Features allows both .wmv files and their renaming.
            // While it is hidden, its stored value is still loaded and saved back unchanged by OK.
            cbRenameWmv.Visibility = features.AcceptWmvPyv && features.CanChangeWmvToWswmv ? Visibility.Visible : Visibility.Collapsed;
            cbPlayerFullScreen.IsChecked = AppSettings.GetBool(AppSettings.keyPlayerFullScreen);
            cbRenameWmv.IsChecked = AppSettings.GetBool(AppSettings.keyRenameWmv);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.GetSettings();
            settings[AppSettings.keyPlayerFullScreen] = (cbPlayerFullScreen.IsChecked == true).ToString();
            settings[AppSettings.keyRenameWmv] = (cbRenameWmv.IsChecked == true).ToString();
            settings.Save();
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
