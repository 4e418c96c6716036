/*
 * Looks up types and methods that may not be loaded, returning null instead of throwing when the
 * name, the assembly scan or the method lookup fails.
 */
using System;
using System.Reflection;

namespace BelriNia.EasyBake
{
    internal static class OptionalType
    {
        internal static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                // Passing false makes GetType return null for a missing name; the catch covers
                // assemblies that still throw, and the first assembly with a match wins.
                try { t = asm.GetType(fullName, false); }
                catch { t = null; }
                if (t != null) return t;
            }
            return null;
        }

        internal static MethodInfo Method(Type type, string name, Type[] args)
        {
            if (type == null) return null;
            try
            {
                return type.GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, args, null);
            }
            catch { return null; }
        }
    }
}
