using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FEATHERwatcher.Tests
{
	/// <summary>
	/// The built service under mono-service --debug, with its registry, temp folder and event log in a
	/// scratch folder, and copies of /bin/sleep standing in for the recorder programs.
	/// </summary>
	public sealed class ServiceRun : IDisposable
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N"));
		public Process Host;
		readonly List<Process> standIns = new List<Process>();

		public ServiceRun() { Directory.CreateDirectory(Dir); }

		public string Lock { get { return Path.Combine(Dir, "lock"); } }
		public string FeatherLog { get { return Path.Combine(Dir, "FEATHER.log"); } }

		/// <summary>Points the recorder's Path value at a new folder and returns its log.</summary>
		public string RecorderLog() {
			string folder = Directory.CreateDirectory(Path.Combine(Dir, "rec")).FullName;
			SetValues(@"SOFTWARE\Canopus\MTV1000", "<value name=\"Path\" type=\"string\">" + folder + "</value>");
			return Path.Combine(folder, "TVRMANRC.LOG");
		}

		public void SetValues(string key, string valuesXml) {
			string dir = Path.Combine(Dir, "LocalMachine", key.Replace('\\', '/').ToLowerInvariant());
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + valuesXml + "</values>");
		}

		public Process StandIn(string name) {
			string exe = Path.Combine(Dir, name);
			if (!File.Exists(exe)) {
				File.Copy("/bin/sleep", exe);
				Process.Start("chmod", "+x " + exe).WaitForExit();
			}
			Process p = Process.Start(new ProcessStartInfo(exe, "300") { UseShellExecute = false });
			standIns.Add(p);
			return p;
		}

		public void Start() {
			var psi = new ProcessStartInfo("mono-service", "--debug -l:" + Lock + " " + typeof(Service1).Assembly.Location) {
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Dir, "ev");
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Dir;
			psi.EnvironmentVariables["TMPDIR"] = Dir;
			Host = Process.Start(psi);
			Host.BeginOutputReadLine();
			Host.BeginErrorReadLine();
			Assert.True(Until(() => File.Exists(Lock) && new FileInfo(Lock).Length > 0, 20000), "no lock file");
		}

		/// <summary>Appends Shift_JIS text with CRLF line ends to a log.</summary>
		public void Append(string log, params string[] lines) {
			File.AppendAllText(log, string.Concat(lines.Select(l => l + "\r\n")), Encoding.GetEncoding(932));
		}

		/// <summary>Appends the lines again until the message is logged: the watcher may not be set up yet.</summary>
		public void AppendUntil(string log, string message, params string[] lines) {
			Assert.True(Until(() => { Append(log, lines); return Until(() => Has(message), 2000); }, 30000), "no event: " + message);
		}

		/// <summary>The messages of the event log entries, oldest first.</summary>
		public string[] Events() {
			string dir = Path.Combine(Dir, "ev", "Application");
			if (!Directory.Exists(dir)) {
				return new string[0];
			}
			return Directory.GetFiles(dir, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
				.Select(f => File.ReadAllText(f)).Where(e => e.EndsWith("\0"))	// a whole entry ends with a NUL
				.Select(e => e.TrimEnd('\0')).Select(e => e.Substring(e.IndexOf('\n', e.IndexOf("ReplacementStrings:")) + 1)).ToArray();
		}

		public bool Has(string message) { return Events().Contains(message); }

		public static bool Until(Func<bool> done, int ms) {
			var sw = Stopwatch.StartNew();
			while (!done()) {
				if (sw.ElapsedMilliseconds > ms) {
					return false;
				}
				Thread.Sleep(100);
			}
			return true;
		}

		public void Dispose() {
			if (Host != null && !Host.HasExited) {
				Host.Kill();
				Host.WaitForExit(10000);
			}
			foreach (Process p in standIns) {
				try { p.Kill(); } catch { }
				p.WaitForExit(5000);
			}
			try { Directory.Delete(Dir, true); } catch { }
		}
	}
}
