using System;
using HarmonyLib;

namespace WhiteKnuckle.Cinema
{
    // Cinema reads MineKnuckle's menu occupancy property. Cinema does not reference or
    // require MineKnuckle's assembly, so Cinema can load and function without it.
    internal static class CompanionMenus
    {
        static bool resolved;
        static Func<bool> mineknuckle;
        internal static bool AnyOpen
        {
            get
            {
                // The lookup runs once; if the other mod is missing or its property has another
                // shape, the answer is always false.
                if (!resolved)
                {
                    resolved = true;
                    var owner = AccessTools.TypeByName("MineKnuckle.MineKnucklePlugin");
                    var property = owner == null ? null : AccessTools.PropertyGetter(owner, "AnyMenuOpen");
                    if (property != null && property.IsStatic && property.ReturnType == typeof(bool))
                        mineknuckle = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), property);
                }
                return mineknuckle != null && mineknuckle();
            }
        }
    }
}
