/*
 * Finds a type by full name across the loaded assemblies, caching hits for good and misses only
 * until another assembly loads. The static constructor subscribes to AssemblyLoad and bumps a
 * generation counter for each load. Find stores a miss with the generation it read before
 * scanning, so a miss recorded while a load happened counts as stale and is scanned again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MoonsListTidy
{
    // Guarded lookup across the loaded assemblies: misses are remembered per assembly-load generation.
    internal static class QuietTypes
    {
        static QuietTypes()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyLoad += (s, e) =>
                {
                    lock (_lock) { _generation++; }
                };
            }
            catch { }
        }
        private static readonly Dictionary<string, Type> _hits = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> _misses = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly object _lock = new object();
        private static int _generation;

        internal static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) { return null; }
            int gen;
            lock (_lock)
            {
                if (_hits.TryGetValue(fullName, out var t)) { return t; }
                // A stored miss is trusted only if no assembly has loaded since it was recorded.
                if (_misses.TryGetValue(fullName, out var m) && m == _generation) { return null; }
                // The scan runs outside the lock, so two callers may scan the same name at once;
                // the generation read here, not a later one, is stored with a miss.
                gen = _generation;
            }
            var found = Scan(fullName);
            lock (_lock)
            {
                if (found != null) { _hits[fullName] = found; _misses.Remove(fullName); }
                else { _misses[fullName] = gen; }
            }
            return found;
        }

        private static Type Scan(string fullName)
        {
            Assembly[] asms;
            try { asms = AppDomain.CurrentDomain.GetAssemblies(); }
            catch { return null; }
            foreach (var asm in asms)
            {
                Type t = null;
                // Exceptions from one assembly are ignored so the search goes on, and the first
                // assembly that has the name wins.
                try { t = asm.GetType(fullName, throwOnError: false); } catch { }
                if (t != null) { return t; }
            }
            return null;
        }
    }
}
