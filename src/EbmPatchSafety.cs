using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace BelriNia.EasyBake
{
    // Helpers for listing this plugin's patch classes and undoing the patches one of them owns, leaving the
    // patches of other plugins in place.
internal static class EbmPatchSafety
    {
        // An assembly whose types cannot be listed yields no patch classes rather than an exception.
        internal static Type[] PatchTypes(Assembly assembly)
        {
            // A failure is logged with the innermost cause and gives an empty array, so callers
            // iterate nothing.
            try { return AccessTools.GetTypesFromAssembly(assembly); }
            catch (Exception e) { EasyBakeLog.Error("[EBM] could not list the patch classes: " + Innermost(e).Message); return new Type[0]; }
        }

        internal static Exception Innermost(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }

        // Removes the patches of this Harmony instance whose methods are declared by the given type, and returns
        // how many were removed. An error stops the roll-back and is logged.
        internal static int RollBack(Harmony harmony, Type type)
        {
            int n = 0;
            try
            {
                // A copy of the patched methods, since unpatching changes the set being walked.
                foreach (MethodBase method in new List<MethodBase>(harmony.GetPatchedMethods()))
                {
                    HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
                    // A method with no patch info is skipped.
                    if (info == null) continue;
                    n += Undo(harmony, method, info.Prefixes, type);
                    n += Undo(harmony, method, info.Postfixes, type);
                    n += Undo(harmony, method, info.Transpilers, type);
                    n += Undo(harmony, method, info.Finalizers, type);
                }
            }
            catch (Exception e) { EasyBakeLog.Debug("[EBM] roll-back of " + type.Name + " incomplete: " + e.Message); }
            return n;
        }

        private static int Undo(Harmony harmony, MethodBase original, IEnumerable<Patch> patches, Type type)
        {
            if (patches == null) return 0;
            List<MethodInfo> owned = new List<MethodInfo>();
            foreach (Patch p in patches)
            {
                // The owner check keeps other Harmony instances' patches; the exact DeclaringType
                // check keeps this instance's patches from other classes, nested classes among
                // them.
                if (p != null && p.owner == harmony.Id && p.PatchMethod != null && p.PatchMethod.DeclaringType == type) owned.Add(p.PatchMethod);
            }
            // Unpatching happens after the walk, since the patch list may change under it.
            foreach (MethodInfo m in owned) harmony.Unpatch(original, m);
            return owned.Count;
        }
    }
}
