namespace ZenveVia.Common.Tools
{
    public interface IAppPathService
    {
        CSharpFunctionalExtensions.Result<string> GetBinPath();
    }
}
