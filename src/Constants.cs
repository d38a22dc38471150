/*
 * Holds the shared message strings, log markers, registry locations and state codes that both
 * watchers and the service read. Each message embeds the placeholder STR_Process, which each
 * watcher swaps for its own display name before writing to the event log. The finish markers are
 * searched for in the log text to decide that a recording has ended.
 */
using System.IO;
using Microsoft.Win32;

namespace FEATHERwatcher
{
	public class Constants
	{
		public static string STR_ProcFEATHER = "FEATHER";
		public static string STR_ProcTvrMan = "Recording Manager";

		// 処理を行う対象のプロセス名
		public static string STR_Process		= "PROCESS";

		// 状態を示す文字列
		public static string STR_TargetStart	= STR_Process + "の予約動作開始を検出しました。";
		public static string STR_TargetFinish	= STR_Process + "の予約動作終了を検出しました。";
		public static string STR_LogOpenError	= STR_Process + "ログファイルの変更を検出しましたが、オープンに失敗しました。";
		public static string STR_NO_PROCESS		= "実行中の" + STR_Process + "は見つかりませんでした。";
		public static string STR_TERMINATE_SUCCESS	= STR_Process + "を強制終了しました。";
		public static string STR_RESTART_SUCCESS	= STR_Process + "を再起動しました。";
		public static string STR_TERMINATE_FAILURE	= STR_Process + "の強制終了に失敗しました。";
		public static string STR_START_FAILURE	= STR_Process + "の起動に失敗しました。";

		/// <summary>
		/// Each marker ends in CRLF, so only a completed line matches, and GetTargetProcState
		/// counts it only when it appears after the last ":" in the log.
		/// </summary>
		public static string[] STR_LogString_Finished = { "終了しました\r\n", "取り消されました。\r\n", "開始できませんでした\r\n" };

		// ログファイル中のトークン
		public static string	STR_LogString_LineHeader = ":";

		// FEATHERログファイル
		public static string	STR_LogFileName = "FEATHER.log";
		// 録画管理ログファイル
		public static string	STR_Rec_LogFileName = "TVRMANRC.LOG";

		/// <summary>
		/// Appended to the full log path to name the copy that is parsed, so the reader works on a
		/// snapshot rather than on the file being written.
		/// </summary>
		public static string STR_LogFileNameTempAppend = ".tmp";	// 読み込み用ログファイル名(一時ファイル用)

		public static string STR_FEATHER_ProcessName = "CDVR";		// 起動しているプロセス名
		public static string STR_RecMgr_ProcessName = "TvrMan";		// 起動しているプロセス名
		public static string STR_RecMgr_ProcessFileName = "TvrMan.exe";		// 起動しているプロセスのファイル名

		// ログファイル位置
		public static string	STR_Rec_FilePathKey = @"SOFTWARE\Canopus\MTV1000";
		/// <summary>
		/// Value name under STR_Rec_FilePathKey; RecordingWatcher reads it as the directory of the
		/// recording log.
		/// </summary>
		public static string	STR_Rec_FilePathName = "Path";

		// レジストリ情報
		public static string	STR_FeatherWatcher_FeatherKey	= @"SOFTWARE\MELROVAN\FEATHER Watcher\Feather";
		public static string	STR_FeatherWatcher_RecMgrKey	= @"SOFTWARE\MELROVAN\FEATHER Watcher\RecMgr";
		public static string	STR_FeatherWatcher_Disabled		= "Disabled";
		/// <summary>
		/// Wait in milliseconds, passed to Thread.Sleep between the first finish detection and the
		/// confirming re-check.
		/// </summary>
		public static string	STR_FeatherWatcher_SleepTime_Before_Kill = "TimeToKill";

		/// <summary>
		/// Passed around as plain ints and compared through casts, so each value must stay
		/// distinct.
		/// </summary>
		public enum	TargetProcState {
			STATE_START			= 0,
			STATE_FINISH		= 1,
			STATE_ERROR			= 2,
			STATE_TERMINATE		= 3,
			STATE_RESTART		= 4,
			STATE_NOT_EXIST		= 5,
			STATE_TERMINATE_ERROR = 6,
			STATE_START_ERROR	= 7
		}

		public Constants()
		{
		}
	}
}
