/*
 * A list of buttons on the page (at most number of them), and the interlocking list, which keeps
 * one of them selected.
 */
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList : SOLNOTECExtensionUIBase
    {
        protected readonly string item;
        protected readonly int number;
        protected readonly List<string> items = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, int order, string item, int number) : base(owner, order)
        {
            this.item = item;
            this.number = number;
        }

        public void add(string name)
        {
            if (items.Count < number)
                items.Add(name);
            else
                trace($"{item} {name} left out, past {number}");
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private readonly string coverType;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int order, string item, int number) : base(owner, order, item, number)
        {
            this.coverType = coverType;
        }

        /// <summary>
        /// The selected entry, "" until one is selected.
        /// </summary>
        public string Current { get; private set; } = string.Empty;

        /// <summary>
        /// A name not in the list leaves the selection where it was.
        /// </summary>
        public void setMode(string name)
        {
            if (!items.Contains(name))
            {
                trace($"{item} {name} not in the list");
                return;
            }

            Current = name;
            trace(friendlyName(coverType, name));
        }
    }
}
