/*
 * Keeps a separate header map for each thread, which SetHeader, RemoveHeader and Clear edit and
 * GetAllHeaders returns as a copy.
 */
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Provides thread-local request header storage.
    /// </summary>
    public static class RequestHeaderContext
    {
        /// <summary>
        /// Each thread sees only its own dictionary, which is created on that thread's first access
        /// to Value.
        /// </summary>
        private static readonly ThreadLocal<Dictionary<string, string>> _headers =
            new ThreadLocal<Dictionary<string, string>>(CreateDictionary);

        private static Dictionary<string, string> CreateDictionary()
        {
            return new Dictionary<string, string>();
        }

        public static void SetHeader(string key, string value)
        {
            if (!_headers.IsValueCreated)
            {
                _headers.Value = CreateDictionary();
            }

            // Setting an existing key overwrites its value, and key matching is case-sensitive.
            _headers.Value[key] = value;
        }

        public static void RemoveHeader(string key)
        {
            // Checking IsValueCreated first means a thread that never set a header does not get an
            // empty dictionary created just to remove from it.
            if (_headers.IsValueCreated && _headers.Value.ContainsKey(key))
            {
                _headers.Value.Remove(key);
            }
        }

        public static void Clear()
        {
            if (_headers.IsValueCreated)
            {
                _headers.Value.Clear();
            }
        }

        public static Dictionary<string, string> GetAllHeaders()
        {
            if (!_headers.IsValueCreated)
            {
                return new Dictionary<string, string>();
            }

            // Returns a copy, so changes the caller makes do not reach the stored headers.
            return new Dictionary<string, string>(_headers.Value);
        }
    }
}
