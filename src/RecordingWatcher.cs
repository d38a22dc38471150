/*
 * Configures the shared watcher for the recording manager: the log directory comes from the Path
 * value under STR_Rec_FilePathKey in HKLM, messages are labelled "Recording Manager", and
 * processes named TvrMan are killed once the base class confirms a finish.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace FEATHERwatcher
{
	public class RecordingWatcher : ObjectWatcher
	{
		public RecordingWatcher(EventLog eventLog_t, int nSleepTime) : base(eventLog_t, nSleepTime)  {}

		// ログファイル名を取得する
		protected override string GetLogFileName() {
			return Constants.STR_Rec_LogFileName;
		}
		// ログファイルのパスを取得する
		protected override string GetLogFilePath() {
			// Opened read-only; a missing key, or a missing or non-string value, yields "", which
			// makes OnStart skip creating a watcher, so the recording watch stays inactive.
			RegistryKey	rk	= Registry.LocalMachine.OpenSubKey(Constants.STR_Rec_FilePathKey);
			if (rk == null) {
				return "";
			}
			String		str	= rk.GetValue(Constants.STR_Rec_FilePathName) as string;
			rk.Close();
			return str == null ? "" : str;
		}

		protected override string GetEventLogString(string strSrc) {
			strSrc = strSrc.Replace(Constants.STR_Process, Constants.STR_ProcTvrMan);

			return strSrc;
		}

		/// <summary>
		/// Same loop as the FEATHER watcher: the first Kill that throws ends it with an error code.
		/// </summary>
		protected override int TerminateTargetProcess() {
			Process[] p = Process.GetProcessesByName(Constants.STR_RecMgr_ProcessName);
			if (p.Length == 0) {
				return (int)Constants.TargetProcState.STATE_NOT_EXIST;
			}

			foreach (Process proc in p) {
				try {
					proc.Kill();
				}
				catch {
					return (int)Constants.TargetProcState.STATE_TERMINATE_ERROR;
				}
			}
			return (int)Constants.TargetProcState.STATE_TERMINATE;
		}
	}
}
