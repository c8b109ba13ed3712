/*
 * Names the mod's skills. No member has an explicit value, so each member's number is its
 * position, from Brewing 0 to StewLover 19, and reordering renumbers them.
 */
namespace Torrodex.Feats
{
    /// <summary>
    /// The mod's skills.
    /// </summary>
    public enum SkillId
    {
        Brewing,
        Smelting,
        Spinning,
        AnimalHandling,
        Breeding,
        Beekeeping,
        Butchery,
        Seamanship,
        Navigation,
        Cartography,
        WeatherLore,
        Trading,
        RuneLore,
        CampLife,
        Drinking,
        /// <summary>
        /// The five lover skills run in the same order as the FoodKind flags: Meat, Fish, Greens,
        /// Bread, Stew.
        /// </summary>
        MeatLover,
        FishLover,
        GreensLover,
        BreadLover,
        StewLover,
    }
}
