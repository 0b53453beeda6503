using System.Windows;

namespace GarteriaExample
{
    /// <summary>
    /// A page application that embeds Garteria's player and hands it the page's init params.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            this.Startup += this.Application_Startup;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var page = new Garteria.PlayerPage();
            this.RootVisual = page;
            page.Player.LoadInitParams(e.InitParams);
        }
    }
}
