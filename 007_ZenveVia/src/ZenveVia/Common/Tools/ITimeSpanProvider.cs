using System;

namespace ZenveVia.Common.Tools
{
    public interface ITimeSpanProvider
    {
        TimeSpan FromMilliseconds(double value);

        TimeSpan FromSeconds(double value);

        TimeSpan FromMinutes(double value);

        TimeSpan FromHours(double value);

        TimeSpan FromDays(double value);
    }
}
