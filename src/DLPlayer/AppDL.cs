/*
 * Wires the Silverlight application's startup, exit and unhandled-error events and decides what
 * the player shows. Out of browser it hides the first main window, routes HTTP through the client
 * stack and hands the rest of startup to AppSingleton. That callback restores the saved window
 * placement, registers the save handler, reads launcher query parameters and shows either the
 * player page or the file list. In the browser it shows the install page instead and follows
 * install-state changes by navigating to URLs taken from the init parameters. Saving goes through
 * the static save_data_handler event, which DoSave raises on exit or when a later instance asks
 * this one to close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Browser;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Media.Animation;
using System.Threading;
using System.Windows.Messaging;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.SilverlightMediaFramework.Core;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using System.IO.IsolatedStorage;
using System.IO;
using System.Text.RegularExpressions;
using Garteria;

namespace DLPlayer
{
	public class AppDL
	{
		/// <summary>
		/// Created on the first Startup only; later Startup events reuse it and keep the culture
		/// choice made then.
		/// </summary>
		private static Features features = null;
		/// <summary>
		/// Only subscribes to the application events; no work happens until Startup fires.
		/// </summary>
		public AppDL(Application App)
		{
			App.Startup += this.App_Startup;
			App.Exit += this.App_Exit;
			App.UnhandledException += this.App_UnhandledException;
		}
		
		/// <summary>
		/// Static so the update check is created at most once per process.
		/// </summary>
		public static UpdateCheck update_check = null;
		
		/// <summary>
		/// Raised by DoSave so subscribers can store their state; the startup callback adds
		/// AppDL_save_data here.
		/// </summary>
		public static event EventHandler save_data_handler;
		
		// フォーマットや表示文字列などの切替に関するオプション
		public static bool ui_culture_is_ja { get; set; }
		
		private void App_Startup(object sender, StartupEventArgs e)
		{
			if(features == null){
				features = new Features();
				
				bool is_multi_language = features.CanUseMultiLanguage;
				// Japanese is forced when the multi-language feature is off; otherwise it follows
				// the UI culture, so an en culture gives false.
				ui_culture_is_ja = !is_multi_language || Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ja";
			}

			Application app = Application.Current;
			// The container stays the root visual, and pages are swapped inside it through
			// UserControlContainer.SwitchControl.
			app.RootVisual = new UserControlContainer ();

			// Must run before any SmartDispatcher.BeginInvoke, which the singleton check and the
			// message boxes rely on.
			SmartDispatcher.Initialize ();

			if (app.IsRunningOutOfBrowser) {
				// 呼び出し元の新規フレームワークにおいて、さらにもう一つスタックされた
				// メインウィンドウは、初回が、非表示なので、隠す
				// ※２回目は、前の非表示メインウィンドウが、表示が戻った後に behind に生成されあるため
				// ※初回は、前の非表示メインウィンドウが behind になるということがなく、２回目が behind になることにより、順列が前になったからである
				// ※スタックは、[（最初の前の非表示のmain window)] [behind 2つ目のmain window(最新のこちらが使われる)]
				// ※という順で作られるが、下記に記載があるように2つめのmain windowを使うような仕様である。。(こちらでは最初のみ前のmain windowを非表示)
				// http://social.msdn.microsoft.com/Forums/en-US/silverlightnet/thread/5e171e40-a9db-415d-be33-c6affe4431ea
				Window main_window = Application.Current.MainWindow;
				// Remembered so that RestoreWindowPlacement shows the window again only if it was
				// hidden here.
				bool show_hide_main = main_window.Visibility != System.Windows.Visibility.Collapsed;
				if(show_hide_main){
					main_window.Hide ();
				}
				
				// Both schemes use the client HTTP stack, so web requests made out of browser,
				// such as the license posts, go through it.
				WebRequest.RegisterPrefix ("http://", WebRequestCreator.ClientHttp);
				WebRequest.RegisterPrefix ("https://", WebRequestCreator.ClientHttp);
				
				// The callback runs on the UI thread only after this instance wins the singleton
				// check; an instance that loses never restores placement or shows a page.
				singleton = new AppSingleton(new Action(() =>
				{
					this.RestoreWindowPlacement(show_hide_main);
					AppDL.save_data_handler += new EventHandler(this.AppDL_save_data);
					
					// Runs before the update check, so is_from_launcher is already known when
					// deciding whether to start that check.
					CheckFromLauncher();
					
					// In file mode CheckFromLauncher has already shown the player page, so the
					// file list is skipped.
					if(!is_file_mode){
						UserControlContainer.SwitchControl(new FileListPage());
					}
					
					// UpdateCheckは１回だけチェックするようにする
					if(update_check == null){
						update_check = new UpdateCheck();
						// A launcher start creates the UpdateCheck but never starts it.
						if(!is_from_launcher){
							update_check.StatusChanged += this.UpdateCheck_StatusChanged;
							update_check.StartCheck();
						}
					}
				}
				));
				singleton.Start();
			} else {
				if (!is_not_installable) {
					app.InstallStateChanged += this.App_InstallStateChanged;
					IDictionary<string, string> initParams = e.InitParams;
					// TryGetValue leaves a URL null when its key is absent, and the Navigate calls
					// then throw inside their try blocks, where the error is ignored.
					initParams.TryGetValue ("Installed", out this.InstalledUrl);
					initParams.TryGetValue ("InstallSucceeded", out this.InstallSucceededUrl);
					initParams.TryGetValue ("InstallFailed", out this.InstallFailedUrl);

					// If the app is already installed the browser goes to the Installed page; the
					// install page is still set as content below.
					if (app.InstallState == InstallState.Installed) {
						try {
							HtmlPage.Window.Navigate (new Uri (this.InstalledUrl, UriKind.RelativeOrAbsolute));
						} catch (Exception) {
						}
					}
					UserControlContainer.SwitchControl(new InstallPage());
				} else {
					// When installing is not possible in the browser, the plugin shows nothing.
					app.RootVisual.Visibility = Visibility.Collapsed;
				}
			}
		}

		public static bool is_not_installable;
		
		public static bool is_no_file_list;
		public static bool is_from_launcher;
		
		public static bool is_file_mode;
		
		/// <summary>
		/// Set only by RestoreWindowPlacement, so an exit before the singleton check succeeds never
		/// overwrites the stored placement.
		/// </summary>
		private bool need_save_window_placement;
		
		private void AppDL_save_data (object sender, EventArgs e)
		{
			SaveWindowPlacement ();
		}

		private string InstalledUrl;
		private string InstallSucceededUrl;
		private string InstallFailedUrl;
		
		private void UpdateCheck_StatusChanged(object sender, RoutedEventArgs e)
		{
			// The dialog and StartUpdate are queued through SmartDispatcher so they run on the UI
			// thread; StartUpdate runs only after OK closes the modal box.
			if (update_check.status == UpdateCheck.Status.UpdateNeeded) {
				SmartDispatcher.BeginInvoke(()=>{
					String update_info_str;
					if(ui_culture_is_ja){
						update_info_str = "重要な更新が見つかりました" + Environment.NewLine + "すぐに更新を開始します";
					}else{
						update_info_str = "Important update available." + Environment.NewLine + "Begin update right now.";
					}
					MessageBox.Show(update_info_str,Application.Current.MainWindow.Title,MessageBoxButton.OK);
					update_check.StartUpdate();
				});
			}
		}
		
		private void App_Exit (object sender, EventArgs ee)
		{
			// Saving applies only out of browser, where the window placement exists.
			if (Application.Current.IsRunningOutOfBrowser) {
				AppDL.DoSave(this);
			}
		}
		
		public static void DoSave(object sender)
		{
			// Copied to a local first so that a handler removed between the check and the call
			// cannot cause a null invocation.
			EventHandler eh = save_data_handler;
			if (eh != null) {
				eh(sender, null);
			}
		}

		private bool IsValidSize(double width, double height)
		{
			// The minimum is 200 by 150: 800x600 passes and 199x600 fails. Save and restore both
			// use it, so a tiny window is neither stored nor restored.
			return width >= 200 && height >= 150;
		}

		private void RestoreWindowPlacement(bool show_hide_main)
		{
			Window window = Application.Current.MainWindow;
			bool placement_setup = false;
			try {
				// On a first run the indexer throws for the missing key, and the empty catch then
				// leaves placement_setup false.
				IsolatedStorageSettings ais = IsolatedStorageSettings.ApplicationSettings;
				// null の場合 unboxing で NullReferenceException になるので Nullable で
				double? top = ais ["WindowTop"] as double?;
				double? left = ais ["WindowLeft"] as double?;
				double? width = ais ["WindowWidth"] as double?;
				double? height = ais ["WindowHeight"] as double?;
				uint? state = ais ["WindowState"] as uint?;
				if (top != null && left != null && width != null && height != null &&
					state != null && IsValidSize (width.Value, height.Value)) {
					window.Top = top.Value;
					window.Left = left.Value;
					window.Width = width.Value;
					window.Height = height.Value;
					// WindowState is stored as uint because of the cast on save.
					window.WindowState = (WindowState)state.Value;
					placement_setup = true;
				}
			} catch {
			}
			// The fallback moves the window left by 400 and up by 300 and sizes it 800x600; a
			// window at Left 1000, Top 700 ends at 600, 400.
			if (!placement_setup) {
				window.Left -= 400;
				window.Top -= 300;
				window.Width = 800;
				window.Height = 600;
			}
			// Only the window hidden in App_Startup is shown again; an Activate failure is
			// ignored.
			if (show_hide_main) {
				window.Show();
				try{
					window.Activate();
				}catch{}
			}
			need_save_window_placement = true;
		}

		private void SaveWindowPlacement()
		{
			if (!need_save_window_placement) {
				return;
			}
			// Full screen is left first so that the values read below are those of the windowed
			// main window.
			if (Application.Current.Host.Content.IsFullScreen) {
				Application.Current.Host.Content.IsFullScreen = false;
			}
			IsolatedStorageSettings ais = IsolatedStorageSettings.ApplicationSettings;
			Window window = Application.Current.MainWindow;
			if(IsValidSize(window.Width, window.Height)){
				ais["WindowTop"] = window.Top;
				ais["WindowLeft"] = window.Left;
				ais["WindowWidth"] = window.Width;
				ais["WindowHeight"] = window.Height;
				// Stored as uint; RestoreWindowPlacement reads it back with as uint? and casts it.
				ais["WindowState"] = (uint)window.WindowState;
				ais.Save ();
			}
			// Cleared even when the size fails IsValidSize, so each restore allows one save
			// attempt and later DoSave calls return early.
			need_save_window_placement = false;
		}

		private void App_InstallStateChanged(object sender, EventArgs ee)
		{
			InstallState installState = Application.Current.InstallState;
			try {
				// Installed goes to the success URL and InstallFailed to the failure URL, while
				// NotInstalled submits the host document; navigation or DOM errors are swallowed.
				if(installState == InstallState.Installed){
					HtmlPage.Window.Navigate(new Uri(this.InstallSucceededUrl, UriKind.RelativeOrAbsolute));
				}else if(installState == InstallState.InstallFailed){
					HtmlPage.Window.Navigate(new Uri(this.InstallFailedUrl, UriKind.RelativeOrAbsolute));
				}else if(installState == InstallState.NotInstalled){
					HtmlPage.Document.Submit();
				}
			}catch(Exception){
			}
		}
		
		private AppSingleton singleton;
		
		private void App_UnhandledException (object sender, ApplicationUnhandledExceptionEventArgs e)
		{
			// With a debugger attached the exception stays unhandled so it breaks there; otherwise
			// the app keeps running and the error is reported later on the dispatcher.
			if (!Debugger.IsAttached) {
				e.Handled = true;
				Deployment.Current.Dispatcher.BeginInvoke (delegate {
					this.ReportErrorToDOM (e);
				});
			}
		}

		private void ReportErrorToDOM (ApplicationUnhandledExceptionEventArgs e)
		{
			try {
				string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
				// Quotes and line breaks (CRLF or LF) are escaped, because the message is inserted
				// into a JavaScript string literal.
				errorMsg = errorMsg.Replace ('"', '\'').Replace ("\r\n", "\\n").Replace ("\n", "\\n");
				// Eval throws a JavaScript Error in the host page, so the message appears in the
				// browser's error reporting; any failure here is ignored.
				HtmlPage.Window.Eval ("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
			} catch (Exception) {}
		}

		private void CheckFromLauncher()
		{
			string query = Application.Current.Host.Source.Query;
			string filepath = null;
			if(!String.IsNullOrEmpty(query)){
				// Matches sll= as the first or any later parameter, so ?a=1&sll=x matches. Its
				// value is unused and only marks a launcher start.
				Regex regex = new Regex(@"[?&]sll=(?<sll>[^&]*)(?:&.*)?$", RegexOptions.IgnoreCase);
				Match m = regex.Match(query);
				if(m.Success){
					is_from_launcher = true;
				}
				
				// The value runs up to the next &; ?filepath=a%20b.wmv&x=1 yields "a b.wmv" after
				// UrlDecode.
				Regex regex2 = new Regex(@"[?&]filepath=(?<filepath>[^&]*)(?:&.*)?$", RegexOptions.IgnoreCase);
				Match m2 = regex2.Match(query);
				if(m2.Success){
					is_from_launcher = true;
					filepath = HttpUtility.UrlDecode(m2.Groups["filepath"].Value);
				}
			}
			
			// File mode is entered when a path came in or the file list is disabled; the player
			// page is created here and kept in the static field.
			if(!String.IsNullOrEmpty(filepath) || is_no_file_list){
				is_file_mode = true;
				player_page = PlayerTool.CreatePlayerPage(features);
				player_page.AllowDrop = true;
				player_page.Drop += this.player_page_Drop;
				player_page.Player.ReturnClick += this.Player_ReturnClick;
				UserControlContainer.SwitchControl(player_page);
				
				// Without a path, the empty player waits for a dropped file.
				if(!String.IsNullOrEmpty(filepath)){
					StartPlayer(filepath);
				}
			}
		}
		
		private void Player_ReturnClick (object sender, RoutedEventArgs e)
		{
			// Ignored while media is opening, licensing or a clip plays; in any other state
			// playback pauses and the settings child window opens.
			switch (player_page.Player.PlayState) {
			case MediaPluginState.Opening:
			case MediaPluginState.Individualizing:
			case MediaPluginState.AcquiringLicense:
			case MediaPluginState.ClipPlaying:
				return;
			default:
				player_page.Player.Pause ();
				var settings_window = new CWPlayerSettings ();
				settings_window.Closed += this.Settings_Closed;
				settings_window.Show ();
				return;
			}
		}
		
		private void Settings_Closed (object sender, EventArgs e)
		{
		}

		private void player_page_Drop(object sender, DragEventArgs e)
		{
			if(e.Data!=null){
				// Only the first dropped file is played; an empty or non-file drop leaves Handled
				// false.
				FileInfo[] files = e.Data.GetData(DataFormats.FileDrop) as FileInfo[];
				if((files != null) && (files.Length >= 1)){
					StartPlayer(files[0].FullName);
					e.Handled = true;
				}else{
					e.Handled = false;
				}
			}
		}
		
		// ファイルリストから渡されたパスから再生をはじめる
		public static void StartPlayer(string path)
		{
			// 再生画面以外から呼ぶときはis_file_modeをtrueにしてから呼ぶ
			// 現設計では、2014-2-19 現在、is_from_launcherも同時にtrueが入る(player_page_Drop除く)
			if(is_file_mode){
				// Reached only in file mode, the one case where player_page is set; the path is
				// resolved to its final form and then turned into a playlist item.
				path = PlayerTool.GetFinalPath(features, path);
				
				var playlist_item = PlayerTool.CreatePlaylistItem(features, path);
				// A null item means the file cannot be played, and the message is queued on the UI
				// thread.
				if(playlist_item!=null){
					player_page.Player.AutoPlay = true;
					PlayerTool.StartPlayer(player_page, playlist_item);
				}else{
					string message;
					if(ui_culture_is_ja){
						message = "再生できないファイルです";
					}else{
						message = "Not supported file.";
					}
					SmartDispatcher.BeginInvoke(()=>{
						MessageBox.Show(message,Application.Current.MainWindow.Title,MessageBoxButton.OK);
					});
				}
			}
		}
		
		/// <summary>
		/// Set by CheckFromLauncher and used by the drop, return and StartPlayer paths.
		/// </summary>
		static Garteria.PlayerPage player_page = null;
	}
}
