/*
 * Error outcomes an entry device reports, where none means no error.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECEntryError
    {
        none, jammed, objectInPath, manuallyStopped, unknown
    }
}
