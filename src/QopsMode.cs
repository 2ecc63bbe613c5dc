namespace QopsModule
{
    /// <summary>
    /// Target platform: on-premise server or cloud tenant.
    /// </summary>
    public enum QopsMode : int
    {
        QlikSense,
        QlikSaaS
    }
}
