/*
 * What the page extensions share: the owner, their order on the page, console and exception
 * handlers, and small helpers for their properties and change events.
 */
using System;
using System.Linq;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public class SOLNOTECExtensionUIBase
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        protected readonly ICPLLCOwner owner;
        protected readonly int order;
        private bool quiet = true;

        public SOLNOTECExtensionUIBase(ICPLLCOwner owner, int order)
        {
            this.owner = owner;
            this.order = order;
        }

        /// <summary>
        /// Outside testing the extension traces nothing; one never linked stays quiet.
        /// </summary>
        public void Link(bool testing)
        {
            quiet = !testing;
        }

        protected void trace(string message)
        {
            if (!quiet)
                onConsole?.Invoke($"{GetType().Name} {message}");
        }

        /// <summary>
        /// "Garage Door" and "Close" give "Garage Door Close"; blank parts are left out.
        /// </summary>
        public static string friendlyName(string coverType, string state)
        {
            return string.Join(" ", new[] { coverType, state }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        }

        protected void newProperty<T>(string name, T value, string docDesc)
        {
            owner.Properties[name] = new SOLNOTECProperty<T>(owner, name, null, null, null, null, true, false, false, null, null, null, null, docDesc)
            {
                Value = value
            };
        }

        protected void setProperty<T>(string name, T value)
        {
            ((SOLNOTECProperty<T>)owner.Properties[name]).Value = value;
        }

        /// <summary>
        /// Drops the pair's ids, then registers them again only while the page has events.
        /// </summary>
        protected SOLNOTECChangeEvent changeEvent(string beginId, string beginDesc, string endId, string endDesc)
        {
            SOLNOTECEvent.Remove(owner, beginId);
            SOLNOTECEvent.Remove(owner, endId);

            if (!owner.Settings.hasEvents)
                return null;

            return new SOLNOTECChangeEvent(owner, beginId, beginDesc, endId, endDesc) { onConsole = onConsole, onException = onException };
        }

        public virtual void Dispose()
        {
            onConsole = null;
            onException = null;
        }
    }
}
