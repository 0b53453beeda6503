/*
 * A dialog for the player's one setting, full screen on start: the constructor shows the stored
 * value, OK saves the box's state, and either button closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Garteria;

namespace DLPlayer
{
    /// <summary>
    /// Settings that apply to the player alone.
    /// </summary>
    public partial class CWPlayerSettings : ChildWindow
    {
        public CWPlayerSettings()
        {
            InitializeComponent();
            cbPlayerFullScreen.IsChecked = AppSettings.GetBool(AppSettings.keyPlayerFullScreen);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.GetSettings();
            // A null (indeterminate) box counts as unchecked, so only "True" or "False" is stored,
            // which are the strings GetBool parses.
            settings[AppSettings.keyPlayerFullScreen] = (cbPlayerFullScreen.IsChecked == true).ToString();
            settings.Save();
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
