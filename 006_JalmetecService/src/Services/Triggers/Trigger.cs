/*
 * Defines the result of one trigger check: a named trigger that records whether it can be cleared
 * and whether it opens a window. Alerted triggers add a description. Protected constructors leave
 * the static factories as the way to create each variant, and silent triggers always have the
 * window flag off.
 */
using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Triggers
{
    public abstract class Trigger
    {
        protected Trigger(string name, bool windowEnabled, bool clearable)
        {
            Name = name;
            WindowEnabled = windowEnabled;
            Clearable = clearable;
        }

        public string Name { get; }

        public bool Clearable { get; }

        public bool WindowEnabled { get; }

        /// <summary>
        /// Key repeats Name for callers and is ignored by JSON, so the name is serialized only
        /// once.
        /// </summary>
        [JsonIgnore]
        public string Key => Name;
    }

    public class AlertedTrigger : Trigger
    {
        protected AlertedTrigger(string name, string description, bool windowEnabled, bool clearable)
            : base(name, windowEnabled, clearable)
        {
            Description = description;
        }

        public string Description { get; }
        
        /// <summary>
        /// The clearable and non-clearable factories differ only in the clearable flag they pass.
        /// </summary>
        public static AlertedTrigger CreateClearableAlert(string name, string description, bool windowEnabled)
            => new AlertedTrigger(name, description, windowEnabled, true);

        public static AlertedTrigger CreateNonClearableAlert(string name, string description, bool windowEnabled)
            => new AlertedTrigger(name, description, windowEnabled, false);
    }

    public class SilentTrigger : Trigger
    {
        protected SilentTrigger(string name, bool windowEnabled, bool clearable)
            : base(name, windowEnabled, clearable)
        { }

        public static SilentTrigger CreateClearableSilent(string name)
            => new SilentTrigger(name, false, true);

        public static SilentTrigger CreateNonClearableSilent(string name)
            => new SilentTrigger(name, false, false);
    }
}
