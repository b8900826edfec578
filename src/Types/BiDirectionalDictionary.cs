using System.Collections.Generic;

namespace Shared.Client.Types
{
    /// <summary>
    /// Keeps a one-to-one map between string ids and objects, with both directions under one lock.
    /// </summary>
    public class BiDirectionalDictionary<T>
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, T> _idToObject = new Dictionary<string, T>();
        private readonly Dictionary<T, string> _objectToId = new Dictionary<T, string>();

        public bool GetObjectFromId(string id, out T obj)
        {
            lock (_lock)
            {
                // Null lookups return false instead of throwing.
                if (id == null)
                {
                    obj = default(T);
                    return false;
                }

                return _idToObject.TryGetValue(id, out obj);
            }
        }

        public bool GetIdFromObject(T obj, out string id)
        {
            lock (_lock)
            {
                if (obj == null)
                {
                    id = null;
                    return false;
                }

                return _objectToId.TryGetValue(obj, out id);
            }
        }

        public void AddObject(T obj, string id)
        {
            lock (_lock)
            {
                // Stale pairings on either side are dropped first. For example, with A↔"1" and
                // B↔"2", AddObject(A, "2") leaves only A↔"2".
                if (_idToObject.TryGetValue(id, out var oldObject))
                {
                    _objectToId.Remove(oldObject);
                }

                if (_objectToId.TryGetValue(obj, out var oldId))
                {
                    _idToObject.Remove(oldId);
                }

                _idToObject[id] = obj;
                _objectToId[obj] = id;
            }
        }
    }
}
