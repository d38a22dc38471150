/*
 * Watches one log file for writes and, when its text ends with a finish marker, waits, checks
 * again and then has the subclass kill the target process, writing each outcome to the event log.
 * Subclasses supply the file name, directory, message label and kill step. OnStart must run first,
 * because it reads those values and creates the FileSystemWatcher, and OnStop disables and
 * disposes it. nBusy is shared between overlapping Changed callbacks so that only one check runs
 * at a time.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;

namespace FEATHERwatcher
{
	public class ObjectWatcher
	{
		FileSystemWatcher	watcher;
		EventLog	eventLog;
		string		StrLogFilePath;
		string		StrLogFileName;
		/// <summary>
		/// Milliseconds that SleepSelf blocks before the confirming re-check.
		/// </summary>
		int			Sleeptime_Before_Kill;
		/// <summary>
		/// Set atomically by Interlocked.Exchange and cleared by a plain write at the end of
		/// OnLogChanged.
		/// </summary>
		int			nBusy;		// 処理中なら 1

		public ObjectWatcher(EventLog eventLog_t, int nSleepTime) {
			this.eventLog = eventLog_t;
			Sleeptime_Before_Kill = nSleepTime;
		}

		public virtual void OnStart(string[] args)
		{
			StrLogFileName		= GetLogFileName();		// ログファイル名を取得する
			StrLogFilePath		= GetLogFilePath();		// ログファイルのパスを取得する
			// An empty path means the subclass found no log directory; no watcher is created, and
			// OnStop's null check covers that case.
			if (StrLogFilePath != "") {
				watcher = new FileSystemWatcher();
				watcher.Path				= StrLogFilePath;
				// Only last-write changes raise Changed, and Filter limits the events to the exact
				// log file name.
				watcher.NotifyFilter		= NotifyFilters.LastWrite;
				watcher.Filter				= StrLogFileName;
				watcher.Changed				+= new FileSystemEventHandler(OnLogChanged);
				watcher.EnableRaisingEvents	= true;
			}
		}
 
		public virtual void OnStop()
		{
			// 監視をやめる
			if (watcher != null) {
				watcher.EnableRaisingEvents	= false;
				watcher.Dispose();
			}
		}

		protected virtual void GetLogFileInfo() {}
		protected virtual string GetLogFileName() { return ""; }	// ログファイル名を取得する
		protected virtual string GetLogFilePath() { return ""; }	// ログファイルのパスを取得する
		protected virtual string GetEventLogString(string strSrc) { return strSrc; }	// イベントログ用の文字列を取得する

		// ログファイル更新を検知してイベントが発生した時
		private void OnLogChanged(object source, FileSystemEventArgs e)
		{
			// 1回の書き込みで重なったイベントは、処理中のものにまとめる
			if (Interlocked.Exchange(ref nBusy, 1) == 1) {
				// Events that arrive while a check is running, including during the sleep, are
				// dropped rather than queued, so a write made during the wait is seen only through
				// the re-check.
				return;
			}
			// ファイルが更新されたら、ログの最終行を取得して、その行からプロセス終了を探す
			switch (GetTargetProcState()) {
				// The re-check after SleepSelf stops the kill if a new line was added during the
				// wait; the process is killed only when the finish marker is still the latest
				// entry.
				case (int)Constants.TargetProcState.STATE_FINISH:
					// この行で終了している場合
					// イベントログを出力する
					eventLog.WriteEntry(GetEventLogString(Constants.STR_TargetFinish));
					// 一定時間待機する
					SleepSelf();
					// 確認して
					if (GetTargetProcState() == (int)Constants.TargetProcState.STATE_FINISH) {
						// プロセスが終了していたら、	FEATHERプロセスを強制終了する
						switch (TerminateTargetProcess()) {
							case (int)Constants.TargetProcState.STATE_NOT_EXIST:
								eventLog.WriteEntry(GetEventLogString(Constants.STR_NO_PROCESS));
								break;
							case (int)Constants.TargetProcState.STATE_TERMINATE:
								eventLog.WriteEntry(GetEventLogString(Constants.STR_TERMINATE_SUCCESS));
								break;
							case (int)Constants.TargetProcState.STATE_RESTART:
								eventLog.WriteEntry(GetEventLogString(Constants.STR_RESTART_SUCCESS));
								break;
							case (int)Constants.TargetProcState.STATE_TERMINATE_ERROR:
								eventLog.WriteEntry(GetEventLogString(Constants.STR_TERMINATE_FAILURE));
								break;
							case (int)Constants.TargetProcState.STATE_START_ERROR:
								eventLog.WriteEntry(GetEventLogString(Constants.STR_START_FAILURE));
								break;
						}
					}
					break;
				// GetTargetProcState has already logged the exception text, and this adds the
				// general message; STATE_START matches no case and does nothing.
				case (int)Constants.TargetProcState.STATE_ERROR:
					// ログファイルをオープンできなかった場合は、
					// ファイルオープン失敗のエラーを出力して処理を終了する
					eventLog.WriteEntry(GetEventLogString(Constants.STR_LogOpenError));
					break;
			}
			// Clearing the flag here reopens handling for the next Changed event.
			nBusy = 0;
			return;
		}

		/// <summary>
		/// Copies the log to a .tmp sibling, reads the copy as code page 932, and returns
		/// STATE_FINISH when any finish marker lies later in the text than the last ":", otherwise
		/// STATE_START.
		/// </summary>
		protected int GetTargetProcState() {
			// ログファイルのパスを取得する
			String strLogFilePath	= StrLogFilePath + @"\" + StrLogFileName;
			// 一時コピーファイル名を生成する
			String strTempLogFile	= strLogFilePath + Constants.STR_LogFileNameTempAppend;

			// ログファイルを一時ファイルとしてコピーする
			try {
				// Overwrite is true so the copy left by the previous check is replaced.
				File.Copy(strLogFilePath, strTempLogFile, true);
			}
			catch (Exception ex) {
				eventLog.WriteEntry(ex.Message);
				return (int)Constants.TargetProcState.STATE_ERROR;	// 一時ファイルのコピーに失敗したら、もうどうしようもない
			}

			// 一時ファイルをシフトJISで開いて、テキストを取り出す
			String	strLogText;
			try {
				using(StreamReader objReader = new StreamReader(strTempLogFile, Encoding.GetEncoding(932))) {
					strLogText = objReader.ReadToEnd();
				}
			}
			catch (Exception objExp) {
				eventLog.WriteEntry(objExp.Message);
				return (int)Constants.TargetProcState.STATE_ERROR;
			}

			// 最終行パターンとマッチする文字列があるか否か
			foreach (string	str in Constants.STR_LogString_Finished) {
				// Example: the last ":" at index 50 and "終了しました\r\n" at index 52 give 50 < 52, so
				// the result is finished. A later line holding a ":" moves that index past the
				// marker, and a missing marker gives -1, which never exceeds the other index.
				if (strLogText.LastIndexOf(Constants.STR_LogString_LineHeader) < strLogText.LastIndexOf(str)) {
					return (int)Constants.TargetProcState.STATE_FINISH;
				}
			}

			return (int)Constants.TargetProcState.STATE_START;
		}

		protected virtual int TerminateTargetProcess() { return (int)Constants.TargetProcState.STATE_TERMINATE; }		// プロセスを強制終了する

		// 一定時間 sleep する
		protected virtual void SleepSelf() {
			// Blocks the FileSystemWatcher callback thread for the whole wait.
			Thread.Sleep(Sleeptime_Before_Kill);
		}
	}
}
