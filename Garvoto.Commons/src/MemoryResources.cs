/*
 * Keeps arbitrary objects in a dictionary keyed by name: SetResource stores or replaces,
 * GetResource reads and casts, GetAndDeleteResource reads, casts and removes. Each method catches
 * its own exceptions, writes them to the console and returns false or default instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace Garvoto.Commons
{
    public class MemoryResources : IDisposable
    {
        private readonly Dictionary<string, object> _dic;

        public MemoryResources()
        {
            _dic = new Dictionary<string, object>();
        }

        #region Metodos de seteo y get de los datos a la memoria

        /// <summary>
        /// An existing key is removed first so Add does not throw on duplicates; a null name makes
        /// the dictionary throw, which ends in false.
        /// </summary>
        public bool SetResource<T>(string name, T res)
        {
            try
            {
                if (_dic.ContainsKey(name))
                {
                    _dic.Remove(name);
                }
                _dic.Add(name, res);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        public T GetAndDeleteResource<T>(string name, T res)
        {
            try
            {
                if (!_dic.ContainsKey(name))
                {
                    return default;
                }

                // The cast runs before Remove, so a type mismatch returns default and leaves the
                // entry in place.
                var temp = (T)_dic[name];
                _dic.Remove(name);

                return temp;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return default;
            }
        }

        public T GetResource<T>(string name)
        {
            try
            {
                // Missing keys and failed casts both give default, e.g. an int stored and read as
                // long gives 0.
                return _dic.ContainsKey(name) ? (T)_dic[name] : default;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return default;
            }
        }

        #endregion

        public void Dispose()
        {
            try
            {
                _dic?.Clear();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
