/*
 * Categories a cover can belong to, with unknown as the default.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECCoverCat
    {
        unknown, shade, curtain, garagedoor, door, gate
    }
}
