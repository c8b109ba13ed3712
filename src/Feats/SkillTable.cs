/*
 * Holds the fixed catalogue of skills: one SkillDef per skill, with its key, English and German
 * name and description, and icon prefab names, kept in the static array All. Other code looks up a
 * definition by its SkillId through Get, which indexes All by the enum's numeric value, and sizes
 * its per-skill arrays from All.Length. The Identifier and Token strings, and the player-object
 * key that Shared hashes, are all built from Key. This table is therefore the single place where a
 * skill's identity is set.
 */
namespace Torrodex.Feats
{
    /// <summary>One skill: its key, its names and descriptions in English and
    /// German, and its icons.</summary>
    public sealed class SkillDef
    {
        /// <summary>
        /// Must equal the entry's position in All. Get returns All[(int)id], and Shared sizes and
        /// indexes its per-skill arrays by the same number, so an entry out of place is found under
        /// the wrong id.
        /// </summary>
        public SkillId Id;
        /// <summary>
        /// Short lowercase name from which Identifier, Token and Shared's ZDO key ("torrodex_" plus
        /// Key, stable-hashed) are built. Changing it changes all three, so values already stored
        /// under the old hash are no longer read.
        /// </summary>
        public string Key;
        /// <summary>
        /// Display names in English and German, held as plain strings on the entry itself, so each
        /// skill carries its own translations.
        /// </summary>
        public string NameEn, NameDe;
        /// <summary>
        /// Player-facing descriptions, one per language, naming the stations or foods the skill
        /// touches and the kinds of bonus it gives.
        /// </summary>
        public string DescEn, DescDe;
        /// <summary>One to three prefab names.</summary>
        public string[] Icon;

        /// <summary>
        /// Dotted identifier built from Key; for the brewing entry it is "zap.torrodex.brewing".
        /// Two entries with the same Key would share it.
        /// </summary>
        public string Identifier => "zap.torrodex." + Key;
        /// <summary>
        /// Token string built from Key, for example "torrodex_skill_brewing" for brewing. Like
        /// Identifier, it changes whenever Key does.
        /// </summary>
        public string Token => "torrodex_skill_" + Key;
    }

    /// <summary>
    /// Registry of every skill definition, with no state besides All. The array reference is
    /// readonly, but the SkillDef fields stay public and writable.
    /// </summary>
    public static class SkillTable
    {
        /// <summary>
        /// Order matters: entry n must carry the SkillId whose value is n, because Get and Shared
        /// both index by that value. All.Length also bounds the ids that Shared's RPC_Raise
        /// accepts, so a new skill needs both an enum value and an entry here at the matching
        /// position.
        /// </summary>
        public static readonly SkillDef[] All = new SkillDef[]
        {
            new SkillDef { Id = SkillId.Brewing, Key = "brewing",
                NameEn = "Brewing", NameDe = "Brauen",
                DescEn = "Mead bases at the cauldron, barrels in the fermenter. Faster fermenting, now and then a bottle more.",
                DescDe = "Metgrundlagen am Kessel, Fässer im Gärbottich. Schneller gären, ab und zu eine Flasche mehr.",
                Icon = new[] { "fermenter", "MeadTasty" } },

            new SkillDef { Id = SkillId.Smelting, Key = "smelting",
                NameEn = "Smelting", NameDe = "Hüttenkunde",
                DescEn = "Smelter, charcoal kiln, blast furnace and eitr refinery. Faster work, less fuel, now and then a bar more.",
                DescDe = "Schmelzofen, Meiler, Hochofen und Eitr-Raffinerie. Schneller, weniger Brennstoff, ab und zu ein Barren mehr.",
                Icon = new[] { "Iron", "Copper" } },

            new SkillDef { Id = SkillId.Spinning, Key = "spinning",
                NameEn = "Spinning & Weaving", NameDe = "Spinnen & Weben",
                DescEn = "The spinning wheel and everything sewn from linen and jute. Faster spinning, a thread more now and then, thrifty weaving.",
                DescDe = "Das Spinnrad und alles aus Leinen und Jute. Schneller spinnen, ab und zu ein Faden mehr, sparsam weben.",
                Icon = new[] { "LinenThread", "piece_spinningwheel" } },

            new SkillDef { Id = SkillId.AnimalHandling, Key = "animalhandling",
                NameEn = "Animal Handling", NameDe = "Tierkunde",
                DescEn = "Taming wild beasts and keeping tame ones. Faster taming, and a pat soothes their wounds.",
                DescDe = "Wilde Tiere zähmen und zahme halten. Schneller zähmen, und Streicheln lindert ihre Wunden.",
                Icon = new[] { "TrophyBoar" } },

            new SkillDef { Id = SkillId.Breeding, Key = "breeding",
                NameEn = "Breeding", NameDe = "Züchter",
                DescEn = "Raising young from your tame animals. More matings, shorter pregnancies, quicker growth, now and then twins.",
                DescDe = "Nachwuchs von deinen zahmen Tieren. Mehr Paarungen, kürzere Trächtigkeit, schnelleres Wachsen, ab und zu Zwillinge.",
                Icon = new[] { "ChickenEgg", "TrophyHare" } },

            new SkillDef { Id = SkillId.Beekeeping, Key = "beekeeping",
                NameEn = "Beekeeping", NameDe = "Imkerei",
                DescEn = "Keeping bees. Busier hives and now and then a honey more at the harvest.",
                DescDe = "Bienen halten. Fleißigere Stöcke und bei der Ernte ab und zu ein Honig mehr.",
                Icon = new[] { "QueenBee", "Honey" } },

            new SkillDef { Id = SkillId.Butchery, Key = "butchery",
                NameEn = "Butchery & Tanning", NameDe = "Schlachten & Gerben",
                DescEn = "Cutting up game and taking its hide. More meat, hides and pelts from what you kill.",
                DescDe = "Wild zerlegen und das Fell nehmen. Mehr Fleisch, Häute und Felle von deiner Beute.",
                Icon = new[] { "DeerHide", "LeatherScraps" } },

            new SkillDef { Id = SkillId.Seamanship, Key = "seamanship",
                NameEn = "Seamanship", NameDe = "Seemannschaft",
                DescEn = "Handling a ship at the helm. More speed under sail and oar, a quicker rudder, a hull that takes less damage.",
                DescDe = "Ein Schiff am Ruder führen. Mehr Fahrt unter Segel und Ruder, ein schnelleres Ruder, ein Rumpf, der weniger Schaden nimmt.",
                Icon = new[] { "Karve", "VikingShip" } },

            new SkillDef { Id = SkillId.Navigation, Key = "navigation",
                NameEn = "Navigation", NameDe = "Navigation",
                DescEn = "Reading wind and sea. Sail closer to the wind, see further at sea, and feel the way home.",
                DescDe = "Wind und See lesen. Höher am Wind segeln, auf See weiter sehen und den Weg nach Hause spüren.",
                Icon = new[] { "Wishbone", "YagluthDrop" } },

            new SkillDef { Id = SkillId.Cartography, Key = "cartography",
                NameEn = "Cartography", NameDe = "Kartografie",
                DescEn = "Mapping the land as you walk it. The map uncovers more around you.",
                DescDe = "Das Land kartieren, während du es durchwanderst. Die Karte deckt mehr um dich herum auf.",
                Icon = new[] { "piece_cartographytable" } },

            new SkillDef { Id = SkillId.WeatherLore, Key = "weatherlore",
                NameEn = "Weather Lore", NameDe = "Wetterkunde",
                DescEn = "Reading the sky. You sense what weather comes next, earlier and more surely.",
                DescDe = "Den Himmel lesen. Du ahnst, welches Wetter kommt, früher und sicherer.",
                Icon = new[] { "Feathers", "FeatherCape" } },

            new SkillDef { Id = SkillId.Trading, Key = "trading",
                NameEn = "Trading", NameDe = "Handel",
                DescEn = "Bargaining with traders. Lower prices when you buy, more coins when you sell.",
                DescDe = "Mit Händlern feilschen. Niedrigere Preise beim Kaufen, mehr Münzen beim Verkaufen.",
                Icon = new[] { "Coins" } },

            new SkillDef { Id = SkillId.RuneLore, Key = "runelore",
                NameEn = "Rune Lore", NameDe = "Runenkunde",
                DescEn = "Reading runestones, ravens and dreams. Whoever knows the old lore learns everything a little faster.",
                DescDe = "Runensteine, Raben und Träume lesen. Wer die alte Kunde kennt, lernt alles etwas schneller.",
                Icon = new[] { "Vegvisir", "TrophyDraugr", "BoneFragments" } },

            new SkillDef { Id = SkillId.CampLife, Key = "camplife",
                NameEn = "Camp Life", NameDe = "Lagerleben",
                DescEn = "Resting by the fire and sleeping well. Longer rested, fires that burn longer on your wood.",
                DescDe = "Am Feuer rasten und gut schlafen. Länger ausgeruht, Feuer brennen mit deinem Holz länger.",
                Icon = new[] { "fire_pit", "piece_campfire" } },

            new SkillDef { Id = SkillId.Drinking, Key = "drinking",
                NameEn = "Hard Drinking", NameDe = "Trinkfestigkeit",
                DescEn = "Drinking mead. Lasting meads work longer, healing draughts come back sooner.",
                DescDe = "Met trinken. Anhaltende Mete wirken länger, heilende Tränke sind früher wieder bereit.",
                Icon = new[] { "MeadTasty", "MeadHealthMinor" } },

            new SkillDef { Id = SkillId.MeatLover, Key = "meatlover",
                NameEn = "Meat Gourmet", NameDe = "Fleischgourmet",
                DescEn = "Eating meat dishes. They keep you going longer and give a little more.",
                DescDe = "Fleischgerichte essen. Sie halten länger vor und geben etwas mehr.",
                Icon = new[] { "CookedMeat" } },

            new SkillDef { Id = SkillId.FishLover, Key = "fishlover",
                NameEn = "Fish Lover", NameDe = "Fischliebhaber",
                DescEn = "Eating fish and seafood. They keep you going longer and give a little more.",
                DescDe = "Fisch und Meeresfrüchte essen. Sie halten länger vor und geben etwas mehr.",
                Icon = new[] { "FishCooked" } },

            new SkillDef { Id = SkillId.GreensLover, Key = "greenslover",
                NameEn = "Fruit & Greens Lover", NameDe = "Früchte- & Kräuterfreund",
                DescEn = "Eating berries, mushrooms, roots and salads. They keep you going longer and give a little more.",
                DescDe = "Beeren, Pilze, Wurzeln und Salate essen. Sie halten länger vor und geben etwas mehr.",
                Icon = new[] { "Raspberry", "Blueberries" } },

            new SkillDef { Id = SkillId.BreadLover, Key = "breadlover",
                NameEn = "Bread & Pastry Lover", NameDe = "Brot- & Backwarenliebhaber",
                DescEn = "Eating bread, flatbread, pies and cakes. They keep you going longer and give a little more.",
                DescDe = "Brot, Fladenbrot, Pasteten und Kuchen essen. Sie halten länger vor und geben etwas mehr.",
                Icon = new[] { "Bread" } },

            new SkillDef { Id = SkillId.StewLover, Key = "stewlover",
                NameEn = "Soup & Stew Lover", NameDe = "Suppen- & Eintopfliebhaber",
                DescEn = "Eating soups, stews and porridges. They keep you going longer and give a little more.",
                DescDe = "Suppen, Eintöpfe und Breie essen. Sie halten länger vor und geben etwas mehr.",
                Icon = new[] { "TurnipStew", "CarrotSoup" } },
        };

        /// <summary>
        /// No bounds or null check: an id past the end of All throws IndexOutOfRangeException, and
        /// the result is right only when entry order matches enum values. For example,
        /// Get(SkillId.Brewing) returns the brewing entry at index 0 only if Brewing's numeric
        /// value is 0.
        /// </summary>
        public static SkillDef Get(SkillId id) => All[(int)id];
    }
}
