/*
 * A setpoint and the limits it may take: its value, the lowest and highest allowed and the step
 * between settings.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRange
    {
        public double value { get; set; }
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
    }
}
