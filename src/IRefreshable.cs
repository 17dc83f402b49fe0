internal interface IRefreshable
{
    /// <summary>
    /// Single-method contract for objects that can be asked to refresh.
    /// </summary>
    void Refresh();
}
