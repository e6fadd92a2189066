namespace ZenveVia.Common.Tools.PersistentWebCall
{
    /// <summary>
    /// The queue of web calls that outlive a restart; its class lives with its storage in the
    /// service.
    /// </summary>
    public interface IPersistentWebCallQueueSingleton
    {
        void StartPersistentWebCallQueue(int intervalInSeconds);
    }
}
