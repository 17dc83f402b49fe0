/*
 * Lock operation error results and the schedule types a user's access can have.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECLockError
    {
        none, timedOut, invalidPin, duplicatePin, maxUserLimitReached, userNotFound, other
    }

    public enum SOLNOTECLockAccess
    {
        always, weekly, weeklyWithDuration, temporary
    }
}
