/*
 * Switch categories: unknown, a plain switch, or an outlet.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECSwitchCat
    {
        unknown, switched, outlet
    }
}
