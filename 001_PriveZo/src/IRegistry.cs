/*
 * Abstracts registry access by key path and value name, so callers such as SetupCore.FindExcel can
 * be given WindowsRegistry or any other implementation.
 */
using System.Collections.Generic;

namespace PriveZo
{
    public interface IRegistry
    {
        object Get(string key, string name);                       // null if absent

        IDictionary<string, object> Values(string key);            // {} if absent

        void Set(string key, string name, object value);

        void Delete(string key, string name);

        void DeleteKey(string key);
    }
}
