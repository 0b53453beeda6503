using System.Windows;

namespace DLPlayer
{
	/// <summary>
	/// The application class that the host creates; AppDL does the rest.
	/// </summary>
	public class App : Application
	{
		private AppDL app_dl;
		public App()
		{
			this.app_dl = new AppDL(this);
		}
	}
}
