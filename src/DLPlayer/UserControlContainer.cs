using System.Windows;
using System.Windows.Controls;

namespace DLPlayer
{
	/// <summary>
	/// The root visual: shows one page (InstallPage, FileListPage, Garteria.PlayerPage) at a time.
	/// </summary>
	public class UserControlContainer : UserControl
	{
		private static UserControlContainer current;
		public UserControlContainer()
		{
			current = this;
		}

		public static void SwitchControl(UIElement control)
		{
			current.Content = control;
		}
	}
}
