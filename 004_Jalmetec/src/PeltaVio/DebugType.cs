namespace PeltaVio
{
    public enum DebugType
    {
        Info = 2,
        Debug = 1,
        Warning = 3,
        ERROR = 4
    }
}
