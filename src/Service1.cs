/*
 * Hosts both watchers in one Windows service, and they share a single EventLog. The constructor
 * reads settings for each watcher from HKLM and creates a watcher only when it is enabled. OnStart
 * and OnStop forward to whichever watchers exist and skip null ones. The FEATHER watcher is on
 * unless disabled, while the recording watcher is off unless its key exists with Disabled set to
 * 0.
 */
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;

namespace FEATHERwatcher
{
	/// <summary> 
	/// FEATHERを監視し、終わっていたら(待機画面ということにする)強制終了します。
	/// </summary>
	public class Service1 : System.ServiceProcess.ServiceBase
	{
		private System.Diagnostics.EventLog eventLog1;
		/// <summary> 
		/// 必要なデザイナ変数。
		/// </summary>
		private System.ComponentModel.Container components = null;

		FeatherWatcher	fwatcher;
		RecordingWatcher	rwatcher;

		public Service1()
		{
			// この呼び出しはデザイナで必要です。
			InitializeComponent();

			// The source must be set before any WriteEntry, and both watchers write through this
			// same instance.
			this.eventLog1.Source = "FEATHER Watcher";

			int		nSleepTime, nSleepTime_Rec;
			bool	bEnabled, bRecorderEnabled;
			RegistryKey	rk_F	= Registry.LocalMachine.OpenSubKey(Constants.STR_FeatherWatcher_FeatherKey);
			// A missing key means enabled, and with the key present Disabled defaults to 0; the
			// (int) cast throws InvalidCastException if the value is not a DWORD.
			bEnabled		= rk_F == null || ((int)rk_F.GetValue(Constants.STR_FeatherWatcher_Disabled, 0)) == 0;
			// Defaults to 10000 ms (10 s) when either the key or the value is absent.
			nSleepTime		= rk_F == null ? 10000 : (int)rk_F.GetValue(Constants.STR_FeatherWatcher_SleepTime_Before_Kill, 10000);
			if (rk_F != null) {
				rk_F.Close();
			}
			RegistryKey	rk_R	= Registry.LocalMachine.OpenSubKey(Constants.STR_FeatherWatcher_RecMgrKey);
			// The defaults are reversed here: a missing key, or a missing Disabled value (default
			// 1), leaves the recording watcher disabled, and only an explicit 0 enables it.
			bRecorderEnabled	= rk_R != null && ((int)rk_R.GetValue(Constants.STR_FeatherWatcher_Disabled, 1)) == 0;
			// Defaults to 40000 ms (40 s), giving the recording manager a longer wait than
			// FEATHER.
			nSleepTime_Rec	= rk_R == null ? 40000 : (int)rk_R.GetValue(Constants.STR_FeatherWatcher_SleepTime_Before_Kill, 40000);
			if (rk_R != null) {
				rk_R.Close();
			}
			if (bEnabled) {
				fwatcher	= new FeatherWatcher(eventLog1, nSleepTime);
			}
			else {
				fwatcher	= null;
			}
			if (bRecorderEnabled) {
				rwatcher	= new RecordingWatcher(eventLog1, nSleepTime_Rec);
			}
			else {
				rwatcher	= null;
			}
		}

		// このメイン エントリ ポイントは Windows サービス アプリケーションで必要です。
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			// 同じプロセス内で複数のサービスを実行できます。別のプロセスで
			// 実行するサービスには、次のように使用可能な他の
			// クラスを追加します。
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new Service1() };

			// Run blocks until the service control manager stops the service.
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary> 
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.eventLog1 = new System.Diagnostics.EventLog();
			((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
			// 
			// Service1
			// 
			this.ServiceName = "FEATHER Watcher";
			((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();

		}

		/// <summary> 
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// サービスを開始するための処理。サービス マネージャからサービスに
		/// 制御を与えたとき
		/// </summary>
		protected override void OnStart(string[] args)
		{
			if (fwatcher != null) {
				fwatcher.OnStart( args );
			}
			if (rwatcher != null) {
				rwatcher.OnStart( args );
			}
		}
 
		/// <summary>
		/// サービスを終了させる処理。
		/// </summary>
		protected override void OnStop()
		{
			if (fwatcher != null) {
				fwatcher.OnStop();
			}
			if (rwatcher != null) {
				rwatcher.OnStop();
			}
		}
	}
}
