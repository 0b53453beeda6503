/*
 * Keeps one out-of-browser instance per XAP path by using a LocalMessageReceiver named after that
 * path as a lock. Start runs DoSingleton on a worker thread, which tries to Listen. When the name
 * is taken, it sends this process's GUID, and the running instance saves and closes, freeing the
 * name for a retry. The winner runs the done callback on the UI thread; after 25 failed tries the
 * instance shows an error and closes.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Messaging;
using System.Threading;

namespace DLPlayer {
	// 既存のプロセスが動いていればフォーカスを移す、なければmain_windowを表示後に指定アクションを行う
	public class AppSingleton
	{
		string message_name;
		LocalMessageReceiver Receiver;
		Action done;
		
		public AppSingleton(Action done)
		{
			message_name = Application.Current.Host.Source.AbsolutePath;
			
			Receiver = new LocalMessageReceiver(message_name);
			Receiver.MessageReceived += Receiver_MessageReceived;
			
			this.done = done;
		}
		
		/// <summary>
		/// One GUID per process, so an instance ignores any message that carries its own id.
		/// </summary>
		static Guid app_guid = Guid.NewGuid();
		
		bool TryStart()
		{
			// UIThreadで実行しないとListenはだめな感じだったので実装
			bool result = false;
			// Blocks the calling worker until the UI-thread Listen finishes, so it must not be
			// called from the UI thread.
			AutoResetEvent ev = new AutoResetEvent(false);
			SmartDispatcher.BeginInvoke (new Action (() => {
				try {
					Receiver.Listen();
					result = true;
				} catch (ListenFailedException) {
				} catch(Exception) {
				}
				ev.Set();
			}));
			ev.WaitOne();
			return result;
		}
		
		void Send()
		{
			// UIThreadで実行しないとSendAsyncは駄目だった、Messageが失われる　うまく行かない
			AutoResetEvent ev = new AutoResetEvent(false);
			SmartDispatcher.BeginInvoke (new Action (() => {
				try {
					var Sender = new LocalMessageSender(message_name);
					Sender.SendCompleted += Sender_SendCompleted;
					Sender.SendAsync(app_guid.ToString());
				}catch{
				}
				ev.Set();
			}));
			ev.WaitOne();
		}
		
		void Sender_SendCompleted (object sender, SendCompletedEventArgs e)
		{
		}

		public void Start()
		{
			// 既に誰か動いてるかどうかを再度チェックを行うので既存プロセスがあれば終了
			if(Application.Current.IsRunningOutOfBrowser){
				// The loop runs on a worker thread because TryStart and Send wait for the UI
				// thread; in the browser nothing starts.
				Thread doSingleton = new Thread(DoSingleton);
				doSingleton.Start();
			}
		}

		void DoSingleton()
		{
			// 200msec感覚で5000msecの合計５秒が、最大時間
			const int wait_msec = 200;
			const int try_msec = 5 * 1000;
			// 5000 / 200 gives 25 tries, about five seconds in all.
			const int try_count = try_msec / wait_msec;
			for(int i=0;i<try_count;i++){
				if(TryStart()){
					// Listenが成功したので自分のプロセスが最初のプロセス
					SmartDispatcher.BeginInvoke(()=>{
						done();
					});
					return;
				}else{
					// 既にプロセスは１つは存在しているようであまので、
					// 既存プロセスを探して、そのプロセスを見つけたら終了してもらう
					// 終了してもらう前に、保存作業を指示する
					Send();
				}
				// 既存のメッセージポート(LocalMessageReceiver)に気付くまで、
				// 遅らかす(最大５秒)、ListenFailedExceptionに何回もなる
				Thread.Sleep(wait_msec);
			}
			
			// すでに既存のプロセスに文句を指示し、なおかつ、他のプロセスを作る事もできない＝＝＝おかしい、
			// メインウィンドウを閉じて、何が問題あったのだと説明
			SmartDispatcher.BeginInvoke(()=>{
				string message;
				if(AppDL.ui_culture_is_ja){
					message = "予期しない重大なエラーが発生したため終了します";
				}else{
					message = "Exit now because unexpected important error has occurred.";
				}
				MessageBox.Show(message);
				Application.Current.MainWindow.Close();
			});
		}

		void Receiver_MessageReceived(object sender, MessageReceivedEventArgs e)
		{
			// Responseに文字列
			e.Response = "response";
			
			// 前回起動分がここの処理に来るのを避ける
			if(Application.Current.IsRunningOutOfBrowser
				&& e.Message != app_guid.ToString()){
				// Only a message from another instance leads here; the save is awaited so that it
				// finishes before the window closes.
				AutoResetEvent ev = new AutoResetEvent(false);
				SmartDispatcher.BeginInvoke(()=>{
					AppDL.DoSave(this);
					ev.Set();
				});
				ev.WaitOne();
				SmartDispatcher.BeginInvoke(()=>{
					Application.Current.MainWindow.Close();
				});
			}
		}
	}
}
