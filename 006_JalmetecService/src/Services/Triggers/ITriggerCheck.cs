/*
 * A single check identified by Key; Check evaluates it and returns a Trigger.
 */
namespace Jalmetec.Service.Services.Triggers
{
    public interface ITriggerCheck
    {
        string Key { get; }
        Trigger Check();
    }
}
