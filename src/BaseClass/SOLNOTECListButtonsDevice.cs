/*
 * A device offered as a list of buttons: its name (from the base), its cover type and its modes.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType;
        public List<string> modes = new List<string>();
    }
}
