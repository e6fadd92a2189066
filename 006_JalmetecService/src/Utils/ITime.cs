namespace Jalmetec.Service.Utils
{
    /// <summary>
    /// The clock and the timers together, so schedulers can run on SystemTime or FakeTime.
    /// </summary>
    public interface ITime : ITimeSource, ITimerFactory
    {
    }
}
