// Stands in for the optional companion mod MineKnuckle, whose open-menu flag the plug-in reads by reflection.
namespace MineKnuckle
{
    public class MineKnucklePlugin
    {
        /// <summary>True while one of the companion's menus is open. Set by the host or tests.</summary>
        public static bool AnyMenuOpen { get; set; }
    }
}
