/*
 * Represents one air conditioner as an HVAC device. It keeps the last reported status columns and
 * turns them into the device's power, mode, fan, swing, special mode and temperatures, and it
 * sends changes through the parent driver's SendCommand. ApplyStatus merges each reply into a
 * shared status map under a lock and reports whether the visible state changed. The send methods
 * update local state at once and then send only the matching columns. A single setpoint serves
 * heat, cool and auto, and Fahrenheit setpoints travel as a Celsius value plus a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// State and control for a Gree A/C unit.
	/// </summary>
	public class GreeUnit : CPLLCHVACDevice
	{
		public const string cTurbo = "Turbo";
		public const string cQuiet = "Quiet";
		public const string cSleep = "Sleep";
		public const string cFrost = "Frost Protect";
		public const string cNormal = "Normal";

		/// <summary>
		/// mSSPlus is the driver that every command and refresh for this unit goes through.
		/// </summary>
		private SOLNOTECGree mSSPlus;
		private string mParentMac;
		private int mMisses;
		private readonly object mLock = new object();
		/// <summary>
		/// Builds up every status column ever received: later replies overwrite, nothing is
		/// removed, so a partial reply keeps the older values of columns it omits.
		/// </summary>
		private readonly Dictionary<string, int> mStatus = new Dictionary<string, int>(StringComparer.Ordinal);
		/// <summary>
		/// Offset applied to turboTemperature readings: -1 until decided, then 0 or 40.
		/// </summary>
		private int mTemperatureOffset = -1;

		/// <summary>
		/// Constructor.
		/// </summary>
		internal GreeUnit(SOLNOTECGree parent, string id, string parentMac, string name, string model, string firmware, bool centigrade)
		{
			mSSPlus = parent;
			ID = id;
			setParentMac(parentMac);
			SerialNumber = id;
			Manufacturer = "Gree";
			Model = string.IsNullOrEmpty(model) ? "Gree A/C" : model;
			FirmwareVersion = firmware ?? string.Empty;
			Name = name;

			isCentigrade = centigrade;
			hasThermostat = true;
			hasSync = true;
			useSingleSetPoint = true;
			hasCurrentTemp = false;
			isAvailable = true;

			// Mode values are the lower-cased names, so "Heat" maps to "heat"; fan, swing and
			// special modes map to themselves.
			modes.Add("Off", "off");
			foreach (string candidate in cACModes) modes.Add(candidate, candidate.ToLowerInvariant());

			foreach (string candidate in cFanModes) fanModes.Add(candidate, candidate);

			foreach (string candidate in cSwingModes) swingModes.Add(candidate, candidate);
			foreach (string candidate in new string[] { cNormal, cTurbo, cQuiet, cSleep, cFrost }) smartModes.Add(candidate, candidate);

			applyRanges();

			currentMode = "Off";
			// acMode holds the last running mode so that power-on can restore it while currentMode
			// reads Off.
			acMode = "Cool";
			currentFanMode = cFanModes[0];
			currentSwing = cSwingModes[0];
			currentSmart = cNormal;
		}

		// ---- encoding ---------------------------------------------------------------------------

		// The status columns read from the unit.
		internal static readonly string[] StatusKeys = new string[] {
			"Pow", "Mod", "SetTem", "TemUn", "TemRec", "turboTemperature", "WdSpd", "Blo", "Quiet", "WiseEye",
			"SvSt", "StHt", "Lig"
		};
		/// <summary>
		/// The array positions are the wire values carried by Mod, WdSpd and WiseEye, so Heat is 4
		/// and Medium High is 3; reordering these lists changes what is sent and how replies are
		/// read.
		/// </summary>
		private static readonly string[] cACModes = new string[] { "Auto", "Cool", "Dry", "Fan", "Heat" };
		private static readonly string[] cFanModes = new string[] { "Auto", "Low", "Medium", "Medium High", "High", "Super High" };
		private static readonly string[] cSwingModes = new string[] { "Off", "Swing", "Upper", "Upper Middle", "Middle", "Lower Middle", "Lower" };

		// ---- identity, parentage and state ------------------------------------------------------

		/// <summary>
		/// The datagram destination for commands and status reads.
		/// </summary>
		public string parentMac
		{
			get { return mParentMac; }
		}

		private void setParentMac(string value)
		{
			mParentMac = value;
		}

		/// <summary>
		/// Whether this unit is addressed through another unit's mac.
		/// </summary>
		public bool isSubUnit
		{
			get { return parentMac != ID; }
		}

		/// <summary>
		/// The display light column of the last push or poll.
		/// </summary>
		public bool displayLight
		{
			get { return intField("Lig", 0) == 1; }
		}

		internal int GetMisses()
		{
			return mMisses;
		}

		internal void SetMisses(int value)
		{
			mMisses = value;
		}

		public override string ToString()
		{
			return string.Format(@"{0}...Mode: {1} ...InIsCentigrade: {2} ...SetPointF: {3} ...CurrentTemp: {4} ...FanMode: {5} ...Swing: {6} ...Special: {7} ...Display: {8} ...Available: {9}",
				base.ToString(),
				currentMode,
				isCentigrade ? "True" : "False",
				cool.value,
				currentTemp,
				currentFanMode,
				currentSwing,
				currentSmart,
				displayLight ? "On" : "Off",
				isAvailable);
		}

		/// <summary>
		/// Limits are 16 to 30 in Celsius and 61 to 86 in Fahrenheit, in steps of 1; a setpoint
		/// outside them is reset to 22 or 72.
		/// </summary>
		private void applyRanges()
		{
			onConsole?.Invoke("GreeUnit.applyRanges: " + ID);
			foreach (SOLNOTECRange r in new SOLNOTECRange[] { heat, cool, auto }) {
				r.min = isCentigrade ? 16 : 61;
				r.max = isCentigrade ? 30 : 86;
				r.step = 1;

				if (r.value < r.min || r.value > r.max) r.value = isCentigrade ? 22 : 72;
			}
		}

		/// <summary>
		/// Switches the temperature unit: converts every setpoint, resets the ranges and reapplies the
		/// last status.
		/// </summary>
		internal void SetCentigrade(bool centigrade)
		{
			onConsole?.Invoke(string.Format("GreeUnit.applyUnit: {0} {1}", ID, centigrade));
			lock (mLock) {
				if (isCentigrade == centigrade) return;

				isCentigrade = centigrade;

				// Setpoints are converted before the ranges change, so applyRanges checks them in
				// the new unit: 72 °F becomes round(22.2) = 22 °C, and 22 °C becomes round(71.6) =
				// 72 °F.
				foreach (SOLNOTECRange r in new SOLNOTECRange[] { heat, cool, auto })
					r.value = centigrade ? Math.Round((r.value - 32) * 5 / 9) : Math.Round(r.value * 9 / 5d + 32);

				applyRanges();
				// Replaying the stored status recomputes the setpoint and room temperature in the
				// new unit; it passes a copy because ApplyStatus writes into mStatus while
				// enumerating its argument.
				if (mStatus.Count > 0) ApplyStatus(new Dictionary<string, int>(mStatus));
			}
		}

		/// <summary>
		/// Whether a status column was returned with a status push or poll.
		/// </summary>
		internal bool HasKey(string column)
		{
			onConsole?.Invoke("GreeUnit.hasValue: " + ID + " " + column);
			lock (mLock) return mStatus.ContainsKey(column);
		}

		/// <summary>
		/// A status column's value from the last status push or poll, default if it has not been
		/// returned yet.
		/// </summary>
		private int intField(string column, int defaultValue)
		{
			onConsole?.Invoke("GreeUnit.intField: " + ID + " " + column);
			lock (mLock) {
				int value;
				return mStatus.TryGetValue(column, out value) ? value : defaultValue;
			}
		}

		// ---- unit state machine -----------------------------------------------------------------

		/// <summary>
		/// Applies the column values of a status push or poll reply to the unit; true if the unit's
		/// state changed.
		/// </summary>
		internal bool ApplyStatus(Dictionary<string, int> values)
		{
			onConsole?.Invoke("GreeUnit.applyStatus: " + ID + " [" + string.Join(", ", values.Select(kv => kv.Key + "=" + kv.Value)));
			bool changed;
			lock (mLock) {
				// The state is captured as text before merging, so the return value reflects a
				// change in any field that ToString shows.
				string before = ToString();

				try {
					foreach (KeyValuePair<string, int> kv in values) mStatus[kv.Key] = kv.Value;

					// A missing Mod defaults to 1, which is Cool; an out-of-range Mod leaves
					// acMode as it was.
					int modeIndex = intField("Mod", 1);
					isOn = intField("Pow", 0) == 1;
					if (modeIndex >= 0 && modeIndex < cACModes.Length) acMode = cACModes[modeIndex];

					currentMode = isOn ? acMode : "Off";

					// A single-setpoint unit: every setpoint is the same target temp
					if (mStatus.ContainsKey("SetTem")) {
						// On a Fahrenheit unit with SetTem 22, TemRec 1 and TemUn 1,
						// fahrenheit(22, 1) gives 72; with TemUn 0 the Celsius 22 is converted and
						// also rounds to 72.
						double target = setpointFromStatus(intField("SetTem", 0), intField("TemRec", 0), intField("TemUn", 0));
						heat.value = target;
						cool.value = target;
						auto.value = target;
					}

					int reading;
					if (mStatus.TryGetValue("turboTemperature", out reading)) {
						double? room = turboTemperature(reading);
						if (room.HasValue) {
							// The sensor value is Celsius, so 25 shows as 77 on a Fahrenheit unit.
							currentTemp = isCentigrade ? room.Value : Math.Round(room.Value * 9 / 5d + 32);
							hasCurrentTemp = true;
						}
					}

					int fanIndex = intField("WdSpd", 0);
					if (fanIndex >= 0 && fanIndex < cFanModes.Length) currentFanMode = cFanModes[fanIndex];

					int swingIndex = intField("WiseEye", 0);
					// An index outside the list shows Swing rather than keeping the old value.
					currentSwing = swingIndex >= 0 && swingIndex < cSwingModes.Length ? cSwingModes[swingIndex] : cSwingModes[1];

					// The mutually exclusive special modes -> currentSmart
					currentSmart = intField("Blo", 0) == 1 ? cTurbo :
						intField("Quiet", 0) == 1 ? cQuiet :
						intField("SvSt", 0) == 1 ? cSleep :
						intField("StHt", 0) == 1 ? cFrost : cNormal;

					SetMisses(0);
					isAvailable = true;
				} catch (Exception ex) {
					onException?.Invoke("GreeUnit.applyStatus " + ID + " error", ex);
				}
				// Both snapshots are taken inside the lock, so another merge cannot slip in
				// between them.
				changed = !string.Equals(before, ToString(), StringComparison.Ordinal);
			}
			return changed;
		}

		private double setpointFromStatus(int setTem, int temRec, int temUn)
		{
			onConsole?.Invoke(string.Format("GreeUnit.setpointFromStatus: {0} setTem={1} temRec={2} temUn={3}", ID, setTem, temRec, temUn));
			// In Celsius the column is used as is; in Fahrenheit, TemUn 1 means SetTem and TemRec
			// together encode an exact Fahrenheit value, and otherwise SetTem is plain Celsius and
			// gets converted.
			if (isCentigrade) return setTem;

			if (temUn == 1) return fahrenheit(setTem, temRec);

			return Math.Round(setTem * 9 / 5d + 32);
		}

		/// <summary>
		/// The room temperature from a sensor reading that may carry a 40 degree offset, rejecting the
		/// 0 "not reported" value and readings out of range.
		/// </summary>
		private double? turboTemperature(int reading)
		{
			onConsole?.Invoke(string.Format("GreeUnit.turboTemperature: {0} {1}", ID, reading));
			// 0 and values outside -20 to 90 count as no reading.
			if (reading == 0 || reading < -20 || reading > 90)
				return null;

			// A reading above 50 fixes the offset at 40 for good, and a first reading below 20
			// fixes it at 0 until a reading above 50 arrives; while the offset is undecided,
			// readings under 40 use 0 and the rest use 40, so 65 gives 25, 30 gives 30 and 45
			// gives 5.
			if (reading > 50) mTemperatureOffset = 40;
			else if (mTemperatureOffset < 0 && reading < 20) mTemperatureOffset = 0;

			int offset = mTemperatureOffset >= 0 ? mTemperatureOffset : reading < 40 ? 0 : 40;
			return reading - offset;
		}

		// ---- control ----------------------------------------------------------------------------

		/// <summary>
		/// A Fahrenheit setpoint as the unit's Celsius setTem and its temRec flag.
		/// </summary>
		public static void toGree(int fahrenheit, out int setTem, out int temRec)
		{
			// 72 °F is 22.22 °C, which gives SetTem 22 with TemRec 1 because the exact value lies
			// above the step; 71 °F is 21.67 °C, which rounds to 22 with TemRec 0, so the flag
			// separates the two Fahrenheit values that share a Celsius step.
			double celsius = (fahrenheit - 32) * 5 / 9d;
			setTem = (int)Math.Round(celsius, MidpointRounding.ToEven);
			temRec = celsius - setTem > 0 ? 1 : 0;
		}

		/// <summary>
		/// Gree A/C unit set point in Fahrenheit.
		/// </summary>
		public static int fahrenheit(int setTem, int temRec)
		{
			int candidate = int.MinValue;
			// Scans -76 to 140 °F for a value that toGree maps to the same pair and returns it; if
			// only SetTem matches, it returns the lowest such Fahrenheit, and if nothing matches,
			// it uses plain conversion. fahrenheit(22, 1) passes 71 and returns 72.
			for (int f = -76; f <= 140; f++) {
				int s, r;
				toGree(f, out s, out r);
				if (s != setTem) continue;

				if (r == temRec) return f;

				if (candidate == int.MinValue) candidate = f;
			}
			if (candidate == int.MinValue) return (int)Math.Round(setTem * 9 / 5d + 32);

			return candidate;
		}


		/// <summary>
		/// Sets the mode of the HVAC unit.
		/// </summary>
		/// <param name="mode">HVACMode mode.</param>
		/// No-op if mode is not supported.
		public override void sendModeCommand(string mode)
		{
			onConsole?.Invoke("GreeUnit.sendModeCommand: " + ID + " " + mode);
			if (mode == null || !modes.ContainsKey(mode)) return;

			// Local state is updated before sending and is overwritten by the next status reply.
			currentMode = mode;
			if (mode == "Off") {
				isOn = false;
				mSSPlus.SendCommand(this, new string[] { "Pow" }, new int[] { 0 });
				return;
			}

			isOn = true;
			acMode = mode;
			// Mod is the position in cACModes, so Heat sends Pow 1 and Mod 4; Off sends only Pow 0
			// and leaves acMode for the next power-on.
			mSSPlus.SendCommand(this, new string[] { "Pow", "Mod" }, new int[] { 1, Array.IndexOf(cACModes, mode) });
		}

		/// <summary>
		/// Turn on or off the A/C unit.
		/// </summary>
		/// <param name="on">True = on and false = off.</param>
		public void setPower(bool on)
		{
			onConsole?.Invoke(string.Format("GreeUnit.setPower: {0} {1}", ID, on));
			isOn = on;
			// Turning on restores the remembered acMode locally but sends only Pow.
			currentMode = on ? acMode : "Off";
			mSSPlus.SendCommand(this, new string[] { "Pow" }, new int[] { on ? 1 : 0 });
		}

		/// <summary>
		/// Sets the fan mode of the HVAC unit.
		/// </summary>
		/// <param name="command">HVACMode mode.</param>
		/// No-op if mode is not supported.
		public override void sendFanCommand(string command)
		{
			onConsole?.Invoke("GreeUnit.sendFanCommand: " + ID + " " + command);
			int idx = Array.IndexOf(cFanModes, command);

			if (idx < 0) return;

			currentFanMode = command;
			// WdSpd is the list position, so Medium High sends 3.
			mSSPlus.SendCommand(this, new string[] { "WdSpd" }, new int[] { idx });
		}

		/// <summary>
		/// Sets the swing mode of the HVAC unit.
		/// </summary>
		/// <param name="command">HVACMode mode.</param>
		/// No-op if mode is not supported.
		public override void sendSwingCommand(string command)
		{
			onConsole?.Invoke("GreeUnit.sendSwingCommand: " + ID + " " + command);
			int idx = Array.IndexOf(cSwingModes, command);

			if (idx < 0) return;

			currentSwing = command;
			mSSPlus.SendCommand(this, new string[] { "WiseEye" }, new int[] { idx });
		}

		/// <summary>
		/// Sets the smart mode of the HVAC unit.
		/// </summary>
		/// <param name="command">HVACMode mode.</param>
		/// No-op if mode is not supported.
		public override void sendSmartCommand(string command)
		{
			onConsole?.Invoke("GreeUnit.sendSmartCommand: " + ID + " " + command);
			if (command == null || !smartModes.ContainsKey(command)) return;

			currentSmart = command;
			int sleep = command == cSleep ? 1 : 0;
			// All five special columns are sent together, so choosing one clears the others: Sleep
			// sets both SvSt and AntiDirect, Normal sends all zeros, and Turbo sends Blo 1 with
			// the rest 0.
			mSSPlus.SendCommand(this, new string[] { "Blo", "Quiet", "SvSt", "AntiDirect", "StHt" }, new int[] { command == cTurbo ? 1 : 0, command == cQuiet ? 1 : 0, sleep, sleep, command == cFrost ? 1 : 0 });
		}

		/// <summary>
		/// Sets the set point or auto temperature of the thermostat.
		/// </summary>
		/// <param name="temp">Desired temperature.</param>
		public override void setAutoTemp(double temp)
		{
			setTemperature(temp);
		}

		/// <summary>
		/// Sets the heat temperature of the thermostat.
		/// </summary>
		/// <param name="temp">Desired temperature.</param>
		public override void setHeatTemp(double temp)
		{
			setTemperature(temp);
		}

		/// <summary>
		/// Sets the cool temperature of the thermostat.
		/// </summary>
		/// <param name="temp">Desired temperature.</param>
		public override void setCoolTemp(double temp)
		{
			setTemperature(temp);
		}

		private void setTemperature(double temp)
		{
			onConsole?.Invoke(string.Format("GreeUnit.setTemperature: {0} {1}", ID, temp));
			// The value is clamped to the current limits and rounded, so 90 on a Fahrenheit unit
			// becomes 86; all three setpoints take the same value.
			int setpoint = (int)Math.Round(Math.Max(cool.min, Math.Min(cool.max, temp)));
			heat.value = setpoint;
			cool.value = setpoint;
			auto.value = setpoint;

			if (isCentigrade) {
				// Celsius goes out as TemUn 0 with TemRec 0; Fahrenheit goes out as TemUn 1 plus
				// toGree's pair, so 86 °F sends SetTem 30 and TemRec 0.
				mSSPlus.SendCommand(this, new string[] { "TemUn", "SetTem", "TemRec" }, new int[] { 0, setpoint, 0 });
			} else {
				int s, r;
				toGree(setpoint, out s, out r);
				mSSPlus.SendCommand(this, new string[] { "TemUn", "SetTem", "TemRec" }, new int[] { 1, s, r });
			}
		}

		/// <summary>
		/// Turns the display panel light on or off.
		/// </summary>
		public void setDisplayLight(bool on)
		{
			onConsole?.Invoke(string.Format("GreeUnit.setDisplayLight: {0} {1}", ID, on));
			// The value is stored locally first, so displayLight shows the request before the unit
			// replies.
			lock (mLock) mStatus["Lig"] = on ? 1 : 0;
			mSSPlus.SendCommand(this, new string[] { "Lig" }, new int[] { on ? 1 : 0 });
		}

		public override void sync()
		{
			onConsole?.Invoke("GreeUnit.sync: " + ID);
			mSSPlus.Refresh(this);
		}
	}
}
