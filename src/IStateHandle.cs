/// <summary>
/// Lets callers check readiness, read the current state as an object, and reset it.
/// </summary>
internal interface IStateHandle
{
    bool IsReady();
    object GetState();
    void ResetState();
}
