namespace ZenveVia.Common.Tools.Logging
{
    /// <summary>
    /// The Splat logger of the system and ping checks.
    /// </summary>
    public class SystemCheckLogger : SplatLogger
    {
        protected override string Prefix => "[SystemCheck]";
    }
}
