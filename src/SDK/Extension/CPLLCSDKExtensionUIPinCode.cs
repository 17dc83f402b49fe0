/*
 * A PIN on the page: a PIN attribute; the page starts locked when one is set; the PIN entry action
 * unlocks it, and a timer (settings.pinSeconds) locks it again; timerExtend restarts the timer.
 * The lock shows as a property and an unlocked/locked change event; onPinLocked and onPinUnLocked
 * hear each change.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Guards the page with a PIN: the PIN comes from its attribute, a matching entry unlocks the
    /// page and starts a timer whose expiry locks it again. One lock object guards the PIN, the
    /// locked flag and the timer, since the timer's callback can run apart from the host's calls.
    /// The listeners are called after the lock is released.
    /// </summary>
    public class CPLLCSDKExtensionUIPinCode : SOLNOTECExtensionUIBase
    {
        public Action onPinLocked;
        public Action onPinUnLocked;

        private readonly SOLNOTECBaseDevice device;
        private readonly CPLLCSDKDeviceSettings settings;
        private readonly object sync = new object();
        private string pin = string.Empty;
        private bool locked;
        private SOLNOTECTimer timer;
        private SOLNOTECChangeEvent unlockedEvent;

        public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order) : base(owner, order)
        {
            this.device = device;
            this.settings = settings;
        }

        /// <summary>
        /// No PIN, meaning an empty or blank attribute after trimming, leaves the page unlocked and
        /// adds no PIN element to the markup.
        /// </summary>
        public bool hasPinCode => pin.Length > 0;

        public void establishAttributes()
        {
            owner._Base.addString(DeviceAttr.pinCode, "PIN Code", string.Empty, string.Empty, true, true);
        }

        public void retrieveAttributes()
        {
            lock (sync)
            {
                pin = owner._Base.getString(DeviceAttr.pinCode).Trim();
                // Reading the attribute back drops any running timer and locks the page again
                // whenever a PIN is set, even if it was unlocked before.
                stopTimer();
                locked = hasPinCode;
                setProperty(DevicePropName.solnotecPinLocked, locked);
            }
        }

        public void establishProperties()
        {
            newProperty(DevicePropName.solnotecPinLocked, locked, "PIN Locked");
        }

        public void establishActions()
        {
            owner.Actions[DeviceAction.pinEntry] = enter;
        }

        public void establishEvents()
        {
            unlockedEvent = changeEvent(DeviceEvent.PinUnlocked, "PIN Unlocked", DeviceEvent.PinLocked, "PIN Locked");
        }

        public string createUI(int indent)
        {
            if (!hasPinCode)
                return string.Empty;

            return CPLLCSDKUIX.line(indent, $"<pin order=\"{order}\" property=\"{DevicePropName.solnotecPinLocked}\" action=\"{DeviceAction.pinEntry}\"/>");
        }

        public void initializeUI()
        {
            updateUI(true, true);
        }

        /// <summary>
        /// Writes the lock state. The page always passes (true, true); this control has no other
        /// use for them.
        /// </summary>
        public void updateUI(bool b1, bool b2)
        {
            setProperty(DevicePropName.solnotecPinLocked, locked);
        }

        public void timerExtend()
        {
            lock (sync)
            {
                // Only an unlocked page with a running timer is extended; the timer restarts with
                // the full pinSeconds rather than adding to the time left.
                if (locked || timer == null)
                    return;
                startTimer();
            }
            trace("timerExtend");
        }

        private void enter(string code)
        {
            lock (sync)
            {
                // A null entry counts as empty; with PIN "1234", an entry of " 1234 " unlocks
                // after trimming, while "123" leaves the lock as it was.
                if (!hasPinCode || (code ?? string.Empty).Trim() != pin)
                {
                    trace($"{device.Name} wrong PIN");
                    return;
                }
                locked = false;
                startTimer();
                changed();
            }
            // Called outside the lock, so the listener runs without the lock held.
            onPinUnLocked?.Invoke();
        }

        private void lockNow()
        {
            lock (sync)
            {
                // The timer that called this is disposed and cleared, so only a new correct entry
                // starts another one.
                stopTimer();
                locked = true;
                changed();
            }
            onPinLocked?.Invoke();
        }

        private void changed()
        {
            trace($"{device.Name} locked {locked}");
            setProperty(DevicePropName.solnotecPinLocked, locked);
            unlockedEvent?.Update(!locked);
        }

        private void startTimer()
        {
            stopTimer();
            // stopTimer first keeps at most one timer alive; the exception handler is copied at
            // this moment.
            timer = new SOLNOTECTimer(lockNow, settings.pinSeconds, false, false) { onException = onException };
        }

        private void stopTimer()
        {
            timer?.Dispose();
            timer = null;
        }

        public override void Dispose()
        {
            // The timer is stopped before the base clears the handlers.
            lock (sync)
                stopTimer();
            base.Dispose();
        }
    }
}
