/*
 * Reads the control system's version by running the console "version" command and parsing a label
 * followed by three dot-separated numbers. Callers share one cached result under a lock. A failed
 * read is retried on later calls: the first three attempts run on demand, then at most one a
 * minute.
 */
using System;
using Crestron.SimplSharp;
using System.Linq;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Crestron Home version from the system version command ("version: A.B.C"), read lazily with bounded retries.
	/// </summary>
	public static class SOLNOTECHomeVersion
	{
		/// <summary>
		/// Console tracing.
		/// </summary>
		public static System.Action<string> onConsole;

		/// <summary>
		/// Exceptions from the version command.
		/// </summary>
		public static System.Action<string, Exception> onException;

		private static readonly object mLock = new object();
		private static int mMajor, mMinor;
		/// <summary>
		/// Empty until a read succeeds; version() and atLeast treat empty as unknown.
		/// </summary>
		private static string mVersion = string.Empty;
		private static int mAttempts;
		private static int mLastAttempt;

		/// <summary>
		/// The Crestron Home version, e.g. "4.9.0"; empty if it cannot be read.
		/// </summary>
		public static string version()
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.version");
			lock (mLock) {
				read();
				return mVersion;
			}
		}

		/// <summary>
		/// Whether the Crestron Home version is at least the given major.minor (unknown version: the unknown parameter's value).
		/// </summary>
		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.atLeast: >= {0}.{1}", major, minor));
			lock (mLock) {
				read();

				// Until a version is read, the caller's default decides the answer.
				if (mVersion == string.Empty) return unknown;

				return (mMajor > major) || (mMajor == major && mMinor >= minor);
			}
		}

		private static void read()
		{
			// A successful read is final, so later calls do no work.
			if (mVersion != string.Empty) return;
			// After three attempts, at most one further attempt a minute.
			if (mAttempts >= 3 && Environment.TickCount - mLastAttempt < 60000) return;
			// The attempt is counted and time-stamped before the command runs, so a read that
			// throws still uses one up; subtracting TickCount values keeps short intervals right
			// across its wraparound.
			mAttempts++;
			mLastAttempt = Environment.TickCount;
			onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.read: attempt {0}", mAttempts));
			try {
				string responseString = string.Empty;
				bool result = CrestronConsole.SendControlSystemCommand("version", ref responseString);
				Match found = match(responseString);
				onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.read: command {0}, parsed {1}", result, found.Success));
				// A reply with no recognisable version leaves the cache empty for a later retry.
				if (!found.Success) return;

				mMajor = int.Parse(found.Groups[2].Value);
				mMinor = int.Parse(found.Groups[3].Value);
				mVersion = found.Groups[1].Value;
			} catch (Exception ex) {
				onException?.Invoke("SOLNOTECLicense.homeVersion", ex);
			}
		}

		private static Match match(string reply)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.match");
			Match result = Match.Empty;
			// Both capitalisations are tried in order; the label must be followed by whitespace
			// and three dot-separated numbers, as in "Version: 4.9.0".
			foreach (string label in new string[] { "version:", "Version:" }) {
				result = Regex.Match(reply ?? string.Empty, Regex.Escape(label) + @"\s+((\d+)\.(\d+)\.\d+)");
				if (result.Success) break;
			}
			return result;
		}
	}
}
