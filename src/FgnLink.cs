/*
 * Both flags always return false; the two counters are static fields starting at zero.
 */
using BepInEx.Bootstrap;

namespace BelriNia.EasyBake
{
    internal static class FgnLink
    {
        internal static bool Active { get { return false; } }
        internal static bool Subscribed { get { return false; } }
        internal static int SettledEvents;
        internal static int FillingEvents;
    }
}
