/*
 * The owner's own state: the property table, the change tracker that hands changed properties to
 * the host (a batch together, otherwise each at once), the error flag, and the page and tile
 * properties every page writes.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Data
{
    public class CPLLCSDKPropertyTable : Dictionary<string, SOLNOTECPropertyBase>
    {
    }

    public class CPLLCSDKPropertyChangeTracker
    {
        public Action<List<SOLNOTECPropertyBase>> onChanged;

        private readonly List<SOLNOTECPropertyBase> pending = new List<SOLNOTECPropertyBase>();
        private int depth;

        /// <summary>
        /// Changes made until the result is disposed go to the host together. Batches nest; the
        /// outermost hands them on. The argument is always false and means nothing here.
        /// </summary>
        public IDisposable StartBatchedUpdate(bool b1)
        {
            lock (pending)
                depth++;
            return new Batch(this);
        }

        public void changed(SOLNOTECPropertyBase property)
        {
            lock (pending)
            {
                if (!pending.Contains(property))
                    pending.Add(property);
                if (depth > 0)
                    return;
            }
            handOn();
        }

        private void end()
        {
            lock (pending)
                if (--depth > 0)
                    return;
            handOn();
        }

        private void handOn()
        {
            List<SOLNOTECPropertyBase> list;
            lock (pending)
            {
                if (pending.Count == 0)
                    return;
                list = new List<SOLNOTECPropertyBase>(pending);
                pending.Clear();
            }
            onChanged?.Invoke(list);
        }

        private sealed class Batch : IDisposable
        {
            private readonly CPLLCSDKPropertyChangeTracker tracker;

            public Batch(CPLLCSDKPropertyChangeTracker tracker)
            {
                this.tracker = tracker;
            }

            public void Dispose()
            {
                tracker.end();
            }
        }
    }

    public class CPLLCSDKOwnerBase
    {
        public bool _hasError;
        public CPLLCSDKPropertyChangeTracker PropertyChangeTracker { get; } = new CPLLCSDKPropertyChangeTracker();

        private readonly ICPLLCOwner owner;

        public CPLLCSDKOwnerBase(ICPLLCOwner owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// The page: its markup and its prompt.
        /// </summary>
        public void establishPropertiesUI()
        {
            add(DevicePropName.solnotecHomeFeedback);
            add(DevicePropName.solnotecPromptFeedback);
        }

        /// <summary>
        /// The tile: icon, name and prompt.
        /// </summary>
        public void establishPropertiesMain()
        {
            add(DevicePropName.solnotecHomeIcon);
            add(DevicePropName.solnotecHomeName);
            add(DevicePropName.solnotecPromptIcon);
            add(DevicePropName.solnotecPromptName);
        }

        private void add(string name)
        {
            owner.Properties[name] = new SOLNOTECProperty<string>(owner, name, null, null, null, null, false, true, false, null, null, null, null, name);
        }
    }
}
