/*
 * Decides whether a driver's debug logging is on and keeps its logger running while it is. The
 * state is the OR of the start-up choice, two file flags and an optional alsoOn callback that is
 * polled. Every change from these sources funnels into publishFlags, which recomputes the state
 * under a lock, starts the logger when it turns on and raises onChanged. Start must follow
 * construction to create the flags and the poller, and Dispose stops them and the logger.
 */
using System;
using System.Linq;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	/// <summary>
	/// A driver's debug switch: file logging is on while the driver was started with it on, while
	/// either of its two file flags is set, or while the optional extra condition holds.
	/// </summary>

	public class SOLNOTECDebugSwitch : IDisposable
	{
		/// <summary>
		/// Invoked when the debug switch changes state, with the new state.
		/// </summary>
		public System.Action<bool> onChanged;

		/// <summary>
		/// Exceptions from the switch's file flags and poller.
		/// </summary>
		public System.Action<string, Exception> onException;

		/// <summary>
		/// The switch's own console trace.
		/// </summary>
		public System.Action<string> onConsole;

		/// <summary>
		/// Additional debug-on condition polled alongside the flags.
		/// </summary>
		public System.Func<bool> alsoOn;

		private SOLNOTECLogger mLogger = new SOLNOTECLogger();
		private string mDriverVersion = "0.0.0";
		private readonly object mLock = new object();
		private bool mIsOn;
		private System.Reflection.Assembly mAssembly;
		private string mModule;
		private bool mAtStart;
		private SOLNOTECFileFlag mFlag, mRuntimeFlag;
		private SOLNOTECPolling mAlsoOnPoller;
		/// <summary>
		/// The last value read from alsoOn; only pollAlsoOn updates it.
		/// </summary>
		private bool mAlsoOnValue;
		private bool mIsDisposed;

		/// <summary>
		/// Constructor: atStart turns the logger on at plugin start instead of waiting for a flag or
		/// the poll.
		/// </summary>
		public SOLNOTECDebugSwitch(System.Reflection.Assembly assembly, string module, bool atStart)
		{
			mAssembly = assembly;
			mModule = module;
			mAtStart = atStart;
			setIsOn(atStart);
			// With atStart the logger runs from construction, before Start has read the version.
			if (isOn) startLogger();
		}

		/// <summary>
		/// The driver's logger.
		/// </summary>
		public SOLNOTECLogger Logger
		{
			get { return mLogger; }
		}

		/// <summary>
		/// The debug-on state.
		/// </summary>
		public bool isOn
		{
			get { return mIsOn; }
		}
		private void setIsOn(bool value)
		{
			mIsOn = value;
		}

		/// <summary>
		/// The driver's version, "0.0.0" until Start reads it or when it cannot be read.
		/// </summary>
		public string driverVersion
		{
			get { return mDriverVersion; }
		}
		private void setDriverVersion(string value)
		{
			mDriverVersion = value;
		}

		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");
			mIsDisposed = true;
			mAlsoOnPoller?.Dispose();
			mFlag?.Dispose();
			mRuntimeFlag?.Dispose();
			Logger?.Stop();
		}

		/// <summary>
		/// Starts the debug switch: reads the driver's version and starts the file flags; the poller
		/// starts only when the caller supplied alsoOn.
		/// </summary>
		public void Start()
		{
			string assemblyName = mAssembly.GetName().Name;
			setDriverVersion(SOLNOTECLicenseFiles.driverVersion(mAssembly));
			// An unreadable version becomes "0.0.0", so console messages always show a number.
			if (driverVersion == string.Empty) setDriverVersion("0.0.0");
			onConsole?.Invoke("SOLNOTECDebugSwitch.Start: " + assemblyName);

			if (mAtStart) CrestronConsole.PrintLine(mModule + " v" + driverVersion + ": debug on, logging this startup and every login");

			mFlag = new SOLNOTECFileFlag("SOLNOTEC", assemblyName);
			mRuntimeFlag = new SOLNOTECFileFlag("SOLNOTEC", StringTable.oe(-1623149991));

			foreach (SOLNOTECFileFlag f in new SOLNOTECFileFlag[] { mFlag, mRuntimeFlag }) {
				f.onException = fault;
				f.onChanged = publishFlags;
				f.Start();
			}

			// Without alsoOn no poller is created, and mAlsoOnValue stays false.
			if (alsoOn == null) return;
			mAlsoOnPoller = new SOLNOTECPolling();
			mAlsoOnPoller.lowPriority = false;
			mAlsoOnPoller.onException = fault;
			mAlsoOnPoller.onTimedout = pollAlsoOn;
			mAlsoOnPoller.Start(30);
			// Polling once here applies the condition at once instead of after the first interval.
			pollAlsoOn();
		}

		private void pollAlsoOn()
		{
			// Callbacks that arrive after Dispose are ignored.
			if (mIsDisposed) return;

			bool value = false;
			// A throwing alsoOn counts as off, and only a change from the last value leads to a
			// recompute.
			try { value = alsoOn?.Invoke() ?? false; } catch (Exception ex) { onException?.Invoke("SOLNOTECDebugSwitch.Start alsoOn", ex); }
			if (value == mAlsoOnValue) return;

			mAlsoOnValue = value;
			publishFlags();
		}

		/// <summary>
		/// Passes an entry to the logger.
		/// </summary>
		public void Log(string message)
		{
			Logger.Log(message);
		}

		private void publishFlags()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.publishFlags");
			if (mIsDisposed) return;

			bool value;
			lock (mLock) {
				// Because mAtStart is part of the OR, a switch started on never turns off; turning
				// off leaves the logger running, and only Dispose stops it.
				value = mAtStart || mAlsoOnValue || (mFlag?.isSet ?? false) || (mRuntimeFlag?.isSet ?? false);
				if (value == isOn) return;
				CrestronConsole.PrintLine(mModule + " v" + driverVersion + ": debug turned " + (value ? "on" : "off"));
				setIsOn(value);
				if (value) startLogger();
			}
			// Raised after the lock is released, and only when the state actually changed.
			onChanged?.Invoke(value);
		}

		private void startLogger()
		{
			Logger.Start();
			// An existing displayMessage handler is kept; console lines get the module name and
			// version in front.
			if (Logger.displayMessage == null) Logger.displayMessage = display;
		}

		/// <summary>
		/// Matches the file flags' onChanged signature; the flag's own state is ignored and every
		/// source is read again.
		/// </summary>
		private void publishFlags(bool state)
		{
			publishFlags();
		}

		private void fault(string message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		private void display(string message)
		{
			CrestronConsole.PrintLine(mModule + " v" + driverVersion + ": " + message);
		}
	}

}
