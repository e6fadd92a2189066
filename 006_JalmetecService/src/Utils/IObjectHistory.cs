/*
 * Holds a current and a last value of T; Update takes a new object.
 */
namespace Jalmetec.Service.Utils
{
    public interface IObjectHistory<T>
    {
        T Current { get; }
        T Last { get; }
        void Update(T obj);
    }
}
