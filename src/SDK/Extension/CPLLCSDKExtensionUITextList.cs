/*
 * Lines of text on the page, held as one property (the lines joined by newlines, blank ones left
 * out, at most maxLines).
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUITextList : SOLNOTECExtensionUIBase
    {
        private readonly string key;
        private readonly int maxLines;

        /// <summary>
        /// The two flags are always false from the page and mean nothing here.
        /// </summary>
        public CPLLCSDKExtensionUITextList(ICPLLCOwner owner, string key, int order, int maxLines, bool b5, bool b6) : base(owner, order)
        {
            this.key = key;
            this.maxLines = maxLines;
        }

        public void establishProperties()
        {
            newProperty(key, string.Empty, key);
        }

        public void setLines(List<string> lines)
        {
            string text = string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(maxLines));
            trace($"{key} {lines.Count} lines");
            setProperty(key, text);
        }

        public string createUI(int indent)
        {
            return CPLLCSDKUIX.line(indent, $"<textList order=\"{order}\" property=\"{CPLLCSDKUIX.attr(key)}\" lines=\"{maxLines}\"/>");
        }

        public void initializeUI()
        {
            setProperty(key, string.Empty);
        }
    }
}
