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
            this.button1.Click += new RoutedEventHandler(button1_Click);
        }

        void InstallPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The button is enabled only if the app is not yet installed. It is disabled on click
            // so Install is not requested twice; a failure leaves it disabled.
            button1.IsEnabled = App.Current.InstallState == InstallState.NotInstalled;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            button1.IsEnabled = false;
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
