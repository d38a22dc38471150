/*
 * Configures the shared watcher for FEATHER: it watches FEATHER.log in the temp directory of the
 * account the service runs as, labels its event log messages with FEATHER, and kills processes
 * named CDVR once the base class confirms a finish.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace FEATHERwatcher
{
	public class FeatherWatcher : ObjectWatcher
	{
		public FeatherWatcher(EventLog eventLog_t, int nSleepTime) : base(eventLog_t, nSleepTime)  {}

		// ログファイル名を取得する
		protected override string GetLogFileName() {
			return Constants.STR_LogFileName;
		}
		// ログファイルのパスを取得する
		protected override string GetLogFilePath() {
			return Path.GetTempPath();
		}

		protected override string GetEventLogString(string strSrc) {
			strSrc = strSrc.Replace(Constants.STR_Process, Constants.STR_ProcFEATHER);

			return strSrc;
		}

		/// <summary>
		/// Kills matching processes one at a time; the first Kill that throws ends the loop with an
		/// error code, and any later processes in the array are left running.
		/// </summary>
		protected override int TerminateTargetProcess() {
			Process[] p = Process.GetProcessesByName(Constants.STR_FEATHER_ProcessName);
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
