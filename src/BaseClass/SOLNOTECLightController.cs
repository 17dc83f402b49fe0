/*
 * Light capability categories and the colour mode, either hsv or cct.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECLightCat
    {
        unknown, switched, dimmable, dimmableTunable, colorHSV, colorHSVTunable
    }

    public enum SOLNOTECLightMode
    {
        hsv, cct
    }
}
