/*
 * The page markup the host shows, as text: one XML element a line, indented by the number given.
 */
using System.Security;
using System.Text.RegularExpressions;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Builds the host's page markup line by line: each helper returns finished lines, so a page is
    /// the concatenation of header, page, group and control lines and the footer, nested by their
    /// indents.
    /// </summary>
    public static class CPLLCSDKUIX
    {
        public static string line(int indent, string element)
        {
            // An indent of 3 and "<page/>" give "   <page/>" followed by a newline.
            return new string(' ', indent) + element + "\n";
        }

        public static string attr(string text)
        {
            // Escapes the XML special characters, so "A & B" becomes "A &amp; B"; null becomes ""
            // rather than failing.
            return SecurityElement.Escape(text ?? string.Empty);
        }

        private static string flag(bool b)
        {
            // Written lower-case, where bool.ToString() would give "True".
            return b ? "true" : "false";
        }

        /// <summary>
        /// "&lt;b&gt;Open&lt;/b&gt;" gives "Open".
        /// </summary>
        public static string cleanIt(string text)
        {
            // A "<" with no closing ">" after it stays in the text.
            return Regex.Replace(text, "<[^>]*>", string.Empty);
        }

        public static string uiHeader(bool hasHome, bool hasRoom, bool b3 = false, bool hasTileOnly = false, bool hasPin = false)
        {
            return line(0, $"<ui home=\"{flag(hasHome)}\" room=\"{flag(hasRoom)}\" tileOnly=\"{flag(hasTileOnly)}\" pin=\"{flag(hasPin)}\">");
        }

        public static string uiFooter(string text)
        {
            // The footer line is written only for non-empty text; the closing ui line always is.
            return (string.IsNullOrEmpty(text) ? string.Empty : line(3, $"<footer text=\"{attr(text)}\"/>")) + line(0, "</ui>");
        }

        public static string uiPageBegin(string title, bool main)
        {
            return line(3, $"<page title=\"{attr(title)}\" main=\"{flag(main)}\">");
        }

        public static string uiPageEnd()
        {
            return line(3, "</page>");
        }

        public static string uiControlGroupBegin(string name, int indent)
        {
            return line(indent, $"<controlGroup name=\"{attr(name)}\">");
        }

        public static string uiControlGroupEnd(int indent)
        {
            return line(indent, "</controlGroup>");
        }

        public static string uiButtonGroupBegin(int indent)
        {
            return line(indent, "<buttonGroup>");
        }

        public static string uiButtonGroupEnd(int indent)
        {
            return line(indent, "</buttonGroup>");
        }
    }

    /// <summary>
    /// A button's current text, icon and active state; the button extension overwrites these fields
    /// on each UI update, so they are shared mutable state rather than constants.
    /// </summary>
    public class CPLLCSDKUIXButton
    {
        public string text;
        public string uiText;
        public string icon;
        public bool active;
        public bool hasAction;
        public bool noAttributes;
    }
}
