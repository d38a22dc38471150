using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FEATHERwatcher.Tests
{
	public class ServiceTests
	{
		/// <summary>
		/// The two registry keys for which SetValues writes a values.xml under the scratch registry
		/// folder.
		/// </summary>
		const string Feather = @"SOFTWARE\MELROVAN\FEATHER Watcher\Feather";
		const string RecMgr = @"SOFTWARE\MELROVAN\FEATHER Watcher\RecMgr";
		const string Finished = "12:00:00:録画が終了しました";

		/// <summary>
		/// Builds one int value entry. For example, Int("TimeToKill", 500) gives an int-typed value
		/// named TimeToKill holding 500.
		/// </summary>
		static string Int(string name, int value) { return "<value name=\"" + name + "\" type=\"int\">" + value + "</value>"; }

		[Fact]
		public void FeatherFinishKillsEveryCdvr() {
			using (var run = new ServiceRun()) {
				run.SetValues(Feather, Int("TimeToKill", 500));
				Process[] recorders = { run.StandIn("CDVR"), run.StandIn("CDVR") };
				run.Append(run.FeatherLog, "11:00:00:録画を開始しました");
				run.Start();
				run.AppendUntil(run.FeatherLog, "FEATHERの予約動作終了を検出しました。", Finished);
				Assert.True(ServiceRun.Until(() => run.Has("FEATHERを強制終了しました。"), 10000));
				Assert.All(recorders, p => Assert.True(p.WaitForExit(5000)));
			}
		}

		[Fact]
		public void RecordingManagerFinishKillsEveryTvrMan() {
			using (var run = new ServiceRun()) {
				string recorderLog = run.RecorderLog();
				// Disabled is set to 0 explicitly. The default test below shows that without it
				// the recorder log is not watched.
				run.SetValues(RecMgr, Int("Disabled", 0) + Int("TimeToKill", 500));
				Process[] recorders = { run.StandIn("TvrMan"), run.StandIn("TvrMan") };
				run.Start();
				run.AppendUntil(recorderLog, "Recording Managerの予約動作終了を検出しました。", Finished);
				Assert.True(ServiceRun.Until(() => run.Has("Recording Managerを強制終了しました。"), 10000));
				Assert.All(recorders, p => Assert.True(p.WaitForExit(5000)));
			}
		}

		[Fact]
		public void DisabledSwitchesAndTimeToKillAreRead() {
			using (var run = new ServiceRun()) {
				string recorderLog = run.RecorderLog();
				run.SetValues(Feather, Int("Disabled", 1));
				run.SetValues(RecMgr, Int("Disabled", 0) + Int("TimeToKill", 3000));
				Process feather = run.StandIn("CDVR");
				run.StandIn("TvrMan");
				run.Start();
				run.AppendUntil(recorderLog, "Recording Managerの予約動作終了を検出しました。", Finished);
				var sw = Stopwatch.StartNew();
				run.Append(run.FeatherLog, Finished);
				Assert.True(ServiceRun.Until(() => run.Has("Recording Managerを強制終了しました。"), 15000));
				// The kill comes 3000 ms after detection, and the stopwatch starts just after
				// detection was seen. The lower bound of 2500 leaves 500 ms for polling delay.
				Assert.InRange(sw.ElapsedMilliseconds, 2500, 15000);
				Assert.DoesNotContain(run.Events(), e => e.Contains("FEATHER"));
				Assert.False(feather.HasExited);
			}
		}

		[Fact]
		public void DefaultsWatchFeatherAfterTenSecondsAndNotTheRecorder() {
			using (var run = new ServiceRun()) {
				string recorderLog = run.RecorderLog();
				Process tvrman = run.StandIn("TvrMan");
				run.Start();
				run.AppendUntil(run.FeatherLog, "FEATHERの予約動作終了を検出しました。", Finished);
				var sw = Stopwatch.StartNew();
				run.Append(recorderLog, Finished);
				Assert.True(ServiceRun.Until(() => run.Has("実行中のFEATHERは見つかりませんでした。"), 20000));
				Assert.InRange(sw.ElapsedMilliseconds, 9000, 20000);
				Assert.DoesNotContain(run.Events(), e => e.Contains("Recording Manager"));
				Assert.False(tvrman.HasExited);
			}
		}

		[Fact]
		public void LogThatCannotBeCopiedLogsTheErrorAndTheOpenFailure() {
			using (var run = new ServiceRun()) {
				// A directory at the log path plus .tmp blocks the copy. The event just before the
				// open failure must mention .tmp, and failure > 0 guarantees that such an event
				// exists.
				Directory.CreateDirectory(run.FeatherLog + ".tmp");
				run.Start();
				run.AppendUntil(run.FeatherLog, "FEATHERログファイルの変更を検出しましたが、オープンに失敗しました。", Finished);
				string[] events = run.Events();
				int failure = System.Array.FindIndex(events, e => e.Contains("オープンに失敗しました。"));
				Assert.True(failure > 0);
				Assert.Contains(".tmp", events[failure - 1]);
			}
		}

		[Fact]
		public void NoRecorderRunningAtKillTime() {
			using (var run = new ServiceRun()) {
				run.SetValues(Feather, Int("TimeToKill", 200));
				run.Start();
				run.AppendUntil(run.FeatherLog, "実行中のFEATHERは見つかりませんでした。", Finished);
			}
		}

		[Fact]
		public void NewLineDuringTheWaitMeansNoKill() {
			using (var run = new ServiceRun()) {
				run.SetValues(Feather, Int("TimeToKill", 2000));
				Process feather = run.StandIn("CDVR");
				run.Start();
				run.AppendUntil(run.FeatherLog, "FEATHERの予約動作終了を検出しました。", Finished);
				run.Append(run.FeatherLog, "12:00:01:録画を開始しました");
				Assert.False(feather.WaitForExit(5000));
				Assert.DoesNotContain(run.Events(), e => e.Contains("強制終了") || e.Contains("見つかりませんでした"));
			}
		}

		[Fact]
		public void StartsWithTheLockFileAndStopsOnItsKill() {
			using (var run = new ServiceRun()) {
				run.SetValues(Feather, Int("TimeToKill", 200));
				run.Start();
				run.AppendUntil(run.FeatherLog, "FEATHERの予約動作終了を検出しました。", Finished);
				// The lock file must hold the host's process id, and a plain kill of that id must
				// stop the host within 15 s.
				string pid = File.ReadAllText(run.Lock).Trim();
				Assert.Equal(run.Host.Id.ToString(), pid);
				Process.Start("kill", pid).WaitForExit();
				Assert.True(run.Host.WaitForExit(15000));
			}
		}
	}
}
