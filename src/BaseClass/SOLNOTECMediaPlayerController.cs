/*
 * Kinds of media content and the playback states a player reports.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMediaKind
    {
        none, movie, episode, music, other
    }

    public enum SOLNOTECMediaPlayerState
    {
        stopped, playing, paused, buffering
    }
}
