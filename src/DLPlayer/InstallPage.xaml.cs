/*
 * Offers out-of-browser installation: the button is enabled on load only when the app is not
 * installed yet. A click disables the button and calls Install only if the app is still not
 * installed, ignoring any exception, so the button stays disabled whatever the result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DLPlayer
{
    public partial class InstallPage : UserControl
    {
        public InstallPage()
        {
            InitializeComponent();
            InitInstallPage();
        }

        void InitInstallPage()
        {
            this.Loaded += new RoutedEventHandler(InstallPage_Loaded);
            this.btnInstall.Click += new RoutedEventHandler(btnInstall_Click);
        }

        void InstallPage_Loaded(object sender, RoutedEventArgs e)
        {
            btnInstall.IsEnabled = App.Current.InstallState == InstallState.NotInstalled;
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            btnInstall.IsEnabled = false;
            if (App.Current.InstallState == InstallState.NotInstalled)
            {
                try
                {
                    App.Current.Install();
                }
                catch(Exception ex)
                {
                }
            }
        }
    }
}
