/*
 * Checks how the watcher decides that a recording has finished. Each case writes a Shift_JIS log
 * with CRLF line ends into a fresh temp folder, starts a watcher subclass whose log path points
 * there, and reads back the state it reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace FEATHERwatcher.Tests
{
	/// <summary>The finish rule of GetTargetProcState, on a log in a scratch folder.</summary>
	public class RuleTests
	{
		class LogWatcher : ObjectWatcher
		{
			readonly string folder;
			public LogWatcher(string folder) : base(new EventLog("Application", ".", "FEATHER Watcher"), 0) { this.folder = folder; }
			protected override string GetLogFileName() { return Constants.STR_LogFileName; }
			protected override string GetLogFilePath() { return folder; }
			/// <summary>
			/// Exposes the protected state check so the test can read it after OnStart.
			/// </summary>
			public int State() { return GetTargetProcState(); }
		}

		static Constants.TargetProcState StateOf(string log) {
			string folder = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try {
				File.WriteAllText(Path.Combine(folder, Constants.STR_LogFileName), log, Encoding.GetEncoding(932));
				var watcher = new LogWatcher(folder);
				watcher.OnStart(new string[0]);
				return (Constants.TargetProcState)watcher.State();
			}
			finally {
				// Runs in finally, so the scratch folder is removed even when starting the watcher
				// or reading the state throws.
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void EachFinishPhraseEndsTheLog() {
			foreach (string phrase in new[] { "終了しました", "取り消されました。", "開始できませんでした" }) {
				Assert.Equal(Constants.TargetProcState.STATE_FINISH, StateOf("11:00:00:録画を開始しました\r\n12:00:00:予約録画が" + phrase + "\r\n"));
			}
		}

		[Fact]
		public void LineAfterThePhraseOrNoPhraseIsNotFinished() {
			// A finished line followed by a start line reads as started. So does a log with no
			// finish phrase at all, and a finish phrase with no CRLF after it.
			Assert.Equal(Constants.TargetProcState.STATE_START, StateOf("12:00:00:録画が終了しました\r\n12:00:01:録画を開始しました\r\n"));
			Assert.Equal(Constants.TargetProcState.STATE_START, StateOf("11:00:00:録画を開始しました\r\n"));
			Assert.Equal(Constants.TargetProcState.STATE_START, StateOf("12:00:00:録画が終了しました"));
		}
	}
}
