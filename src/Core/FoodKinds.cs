using System;
using System.Collections.Generic;

namespace Torrodex.Core
{
    /// <summary>
    /// Which Food Lover kinds a food counts as. A food may count as more than one kind.
    /// </summary>
    [Flags]
    public enum FoodKind
    {
        /// <summary>
        /// Each kind is its own bit, so a food can hold several kinds at once, and None stays zero
        /// so it never counts as a kind.
        /// </summary>
        None = 0,
        Meat = 1 << 0,
        Fish = 1 << 1,
        Greens = 1 << 2,
        Bread = 1 << 3,
        Stew = 1 << 4,
    }

    /// <summary>
    /// The classification the Food Lover skills grow from. A curated table for the vanilla foods
    /// comes first; foods outside the table fall back on words in their name and on their ingredients.
    /// </summary>
    public static class FoodKinds
    {
        const FoodKind M = FoodKind.Meat, F = FoodKind.Fish, G = FoodKind.Greens,
                       B = FoodKind.Bread, S = FoodKind.Stew;

        /// <summary>
        /// The table is looked up ignoring case, so "fishcooked" finds the FishCooked entry; the
        /// word fallback below only runs for names missing here.
        /// </summary>
        static readonly Dictionary<string, FoodKind> Known = new Dictionary<string, FoodKind>(StringComparer.OrdinalIgnoreCase)
        {
            {"BoarJerky",M},{"BloodPudding",M},{"CookedAsksvinMeat",M},{"CookedBjornMeat",M},{"CookedBugMeat",M},
            {"CookedChickenMeat",M},{"CookedDeerMeat",M},{"CookedEgg",M},{"CookedHareMeat",M},{"CookedLoxMeat",M},
            {"CookedMeat",M},{"CookedMooseMeat",M},{"CookedVoltureMeat",M},{"CookedWolfMeat",M},{"GlowWorm",M},
            {"HoneyGlazedChicken",M},{"MashedMeat",M},{"MeatballsMashedPoteitr",M},{"MeatPlatter",M},{"MinceMeatSauce",M},
            {"MisthareSupreme",M},{"NeckTailGrilled",M},{"PulledBear",M},{"Sausages",M},{"SeekerAspic",M},
            {"SmokedMooseMeat",M},{"WolfJerky",M},{"WolfMeatSkewer",M},{"FeastAshlands",M},{"FeastDeepNorth",M},
            {"FeastMeadows",M},{"FeastMistlands",M},{"FeastSwamps",M},{"MooseKebab",M|B},
            {"CookedBoneMawSerpentMeat",F},{"CookedSealBlubber",F},{"FishCooked",F},{"SerpentMeatCooked",F},
            {"SmokedFish",F},{"FeastOceans",F},{"FishAndBread",F|B},{"FishWraps",F|B},{"FishSoup",F|S},
            {"SealSoup",F|S},{"SerpentStew",F|S},
            {"BakedPoteitr",G},{"Blueberries",G},{"Carrot",G},{"Cloudberry",G},{"Eyescream",G},{"Fiddleheadfern",G},
            {"Honey",G},{"Kale",G},{"KaleChips",G},{"Lingonberry",G},{"Lingondricka",G},{"MagicallyStuffedShroom",G},
            {"MarinatedGreens",G},{"Mushroom",G},{"MushroomBlue",G},{"MushroomJotunPuffs",G},{"MushroomMagecap",G},
            {"MushroomOmelette",G},{"MushroomSmokePuff",G},{"MushroomYellow",G},{"Oat",G},{"OatMilk",G},{"Onion",G},
            {"Poteitr",G},{"QueensJam",G},{"Raspberry",G},{"RoyalJelly",G},{"Salad",G},{"ScorchingMedley",G},
            {"ShocklateSmoothie",G},{"SparklingShroomshake",G},{"SpicyMarmalade",G},{"Vineberry",G},
            {"Bread",B},{"OvenPancake",B},{"Pancakes",B},{"RoastedCrustPie",B},{"VikingCupcake",B},{"FeastPlains",B},
            {"LoxPie",M|B},{"PiquantPie",M|B},{"BlackSoup",S},{"TurnipStew",S},{"YggdrasilPorridge",S},
            {"FeastBlackforest",S},{"FeastMountains",S},{"CarrotSoup",G|S},{"OnionSoup",G|S},
            {"SizzlingBerryBroth",G|S},{"OatmealLingonberryJam",G|S},{"DeerStew",M|S},{"FierySvinstew",M|S},
        };

        static readonly string[] StewWords = { "soup", "stew", "broth", "porridge", "chowder", "gruel" };
        static readonly string[] FishWords = { "fish", "serpent", "seal", "eel", "crab", "shrimp", "salmon", "herring" };
        static readonly string[] BreadWords = { "bread", "pie", "cake", "pancake", "cupcake", "bun", "loaf", "pastry", "biscuit" };
        static readonly string[] MeatWords = { "meat", "jerky", "sausage", "chicken", "wolf", "venison", "kebab", "bacon", "ham", "steak", "boar", "lox", "deer" };
        static readonly string[] FlourWords = { "flour" }; // an ingredient that makes a food count as Bread

        /// <summary>
        /// This matches substrings, not whole words, so "cupcake" also matches "cake" and
        /// "pancake"; callers pass lowercased text because the word lists are lowercase.
        /// </summary>
        static bool Has(string s, string[] words)
        {
            foreach (var w in words)
            {
                if (s.Contains(w)) return true;
            }
            return false;
        }

        /// <summary>The kinds of a food: the curated table's, else the words in its name, else what its ingredients say.</summary>
        public static FoodKind Of(string prefab, IEnumerable<string> ingredients = null)
        {
            // A null or empty name counts as no kind at all, not the Greens fallback below.
            if (string.IsNullOrEmpty(prefab)) return FoodKind.None;
            if (Known.TryGetValue(prefab, out var k)) return k;

            // Every word list is checked, so a name may collect several kinds, such as Fish and
            // Stew from "fishstew".
            var p = prefab.ToLowerInvariant();
            var kind = FoodKind.None;
            if (Has(p, StewWords)) kind |= FoodKind.Stew;
            if (Has(p, FishWords)) kind |= FoodKind.Fish;
            if (Has(p, BreadWords)) kind |= FoodKind.Bread;
            if (Has(p, MeatWords)) kind |= FoodKind.Meat;
            // A name that gives any kind wins, and its ingredients are then never read.
            if (kind != FoodKind.None) return kind;

            if (ingredients != null)
            {
                foreach (var raw in ingredients)
                {
                    // A null ingredient is read as empty and adds no kind.
                    var ing = (raw ?? "").ToLowerInvariant();
                    // Within one ingredient, Fish is checked before Meat and Meat before flour, so
                    // each ingredient adds at most one kind, while different ingredients add up.
                    if (Has(ing, FishWords)) kind |= FoodKind.Fish;
                    else if (Has(ing, MeatWords) || ing == "necktail" || ing == "entrails" || ing == "bloodbag") kind |= FoodKind.Meat;
                    else if (Has(ing, FlourWords)) kind |= FoodKind.Bread;
                }
            }
            // nothing found anywhere: a vegetable soup or a salad is not readable as Stew or Greens
            // from its parts, and the greens lover would never feed.
            return kind == FoodKind.None ? FoodKind.Greens : kind;
        }

        /// <summary>
        /// This counts the set bits, since each pass clears the lowest one: Fish|Stew (0b10010)
        /// gives 2, and None gives 0.
        /// </summary>
        public static int Count(FoodKind k)
        {
            var n = 0;
            for (var b = (int)k; b != 0; b &= b - 1) n++;
            return n;
        }
    }
}
