/*
 * Keeps a fixed-size ring of values with a current slot and a previous slot, guarded by a lock,
 * and uses the supplied comparer to detect repeats and default values.
 */
using System;

namespace Jalmetec.Service.Utils
{
    public class ObjectHistory<T> : IObjectHistory<T>
    {
        public ObjectHistory(int depth, Func<T,T, bool> comparer)
        {
            _depth = depth;
            _comparer = comparer;
            _history = new T[depth];
            _lock = new object();
            _index = 0;
            // _last starts at the final slot, one behind _index; depth must be at least 1 for the
            // indexing and the modulo to work.
            _last = _depth - 1;
        }

        /// <summary>
        /// Current and Last are read without taking the lock.
        /// </summary>
        public T Current => _history[_index];

        public T Last => _history[_last];

        public void Update(T obj)
        {
            lock (_lock)
            {
                if (_comparer(Current, obj))
                {
                    return;
                }

                // A default current value acts as a placeholder: if the new value equals Last, the
                // history steps back instead of recording. For example, with depth 3, A sits in
                // slot 0; Update(default) fills slot 1, and then Update(A) sets _index to 0 and
                // _last to 2.
                if (_comparer(Current, default(T)))
                {
                    if (_comparer(Last, obj))
                    {
                        _index = _last;
                        _last = (_last + _depth - 1) % _depth;
                    }
                    else
                    {
                        _history[_index] = obj;
                    }
                }
                else
                {
                    _last = _index;
                    _index = (_index + 1)%_depth;
                    _history[_index] = obj;
                }
            }
        }

        private readonly T[] _history;
        private readonly object _lock;
        private readonly int _depth;
        private readonly Func<T,T,bool> _comparer;
        private int _index;
        private int _last;
    }
}
