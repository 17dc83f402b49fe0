/*
 * Events a page raises to the host. An event id reaches the host only while it is registered with
 * the owner. SOLNOTECChangeEvent registers a begin and an end id and raises begin when its state
 * turns true, end when it turns false.
 */
using System;

namespace SOLNOTEC.SDK.Device
{
    public static class SOLNOTECEvent
    {
        public static void Remove(ICPLLCOwner owner, string eventId)
        {
            owner.Events.Remove(eventId);
        }
    }

    public class SOLNOTECChangeEvent
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly ICPLLCOwner owner;
        private readonly string beginId, endId;
        private bool last;

        public SOLNOTECChangeEvent(ICPLLCOwner owner, string beginId, string beginDesc, string endId, string endDesc)
        {
            this.owner = owner;
            this.beginId = beginId;
            this.endId = endId;
            owner.Events[beginId] = beginDesc;
            owner.Events[endId] = endDesc;
        }

        /// <summary>
        /// A forgotten state counts as false: the next true raises begin again.
        /// </summary>
        public void Reset()
        {
            last = false;
        }

        public void Update(bool state)
        {
            if (state == last)
                return;

            last = state;
            string id = state ? beginId : endId;
            onConsole?.Invoke($"SOLNOTECChangeEvent {id}");

            try
            {
                owner.raiseEvent(id);
            }
            catch (Exception e)
            {
                onException?.Invoke($"SOLNOTECChangeEvent {id}", e);
            }
        }
    }
}
