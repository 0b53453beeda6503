using System;

namespace System.Windows.Threading
{
	/// <summary>
	/// Runs actions on the UI thread from any thread: at once when already on it, else queued.
	/// </summary>
	public static class SmartDispatcher
	{
		private static Dispatcher instance;

		public static void Initialize()
		{
			if (instance == null) {
				instance = Deployment.Current.Dispatcher;
			}
		}

		public static void BeginInvoke(Action a)
		{
			Initialize();
			if (instance.CheckAccess()) {
				a();
			} else {
				instance.BeginInvoke(a);
			}
		}
	}
}
