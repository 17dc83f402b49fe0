/*
 * What a sensor reports besides its readings: none, or an open/close state of the given kind.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECSensorKind
    {
        none, contact, door, window, garageDoor
    }
}
