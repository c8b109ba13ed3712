namespace Torrodex.Core
{
    /// <summary>
    /// Every curve the mod's skills run on, in one place. A skill's behaviour at level zero is
    /// the unmodded game, the factor being zero there.
    /// </summary>
    public static class Tuning
    {
        /// <summary>Fermenting duration falls by this much at Brewing 100.</summary>
        public const float BrewFasterAt100 = 0.30f;
        /// <summary>Chance of an extra bottle at Brewing 100.</summary>
        public const float BrewExtraBottleChance = 0.50f;
        /// <summary>Brewing points for crafting a mead base / filling a barrel / tapping it.</summary>
        public const float BrewPointsCraftBase = 3f;
        public const float BrewPointsFill = 2f;
        public const float BrewPointsTap = 5f;

        /// <summary>Smelting time falls by this much at Smelting 100.</summary>
        public const float SmeltFasterAt100 = 0.30f;
        /// <summary>Fuel consumption falls by this much at Smelting 100.</summary>
        public const float SmeltFuelSavedAt100 = 0.25f;
        /// <summary>Chance of extra output at Smelting 100.</summary>
        public const float SmeltExtraChance = 0.15f;
        public const float SmeltPointsBar = 0.8f;
        public const float SmeltPointsCoal = 0.3f;
        public const float SmeltPointsFrost = 0.5f;

        /// <summary>The spinning wheel works this much faster at Spinning 100.</summary>
        public const float SpinFasterAt100 = 0.30f;
        /// <summary>Chance of extra thread at Spinning 100.</summary>
        public const float SpinExtraChance = 0.20f;
        /// <summary>Materials saved when weaving, at 100.</summary>
        public const float WeaveSavedAt100 = 0.25f;
        public const float SpinPointsThread = 0.4f;
        public const float WeavePointsCraft = 3f;

        /// <summary>Taming speeds up by this much at Animal Handling 100.</summary>
        public const float TameSpeedAt100 = 1.0f;
        /// <summary>At 100, a pet heals this share of its max health, on a cooldown.</summary>
        public const float PetHealAt100 = 0.10f;
        public const float PetHealCooldown = 60f;
        public const float TamePointsTick = 0.15f;
        public const float TamePointsDone = 10f;
        public const float TamePointsPet = 0.5f;
        /// <summary>Petting points come at most once in this many seconds, across all animals.</summary>
        public const float PetPointsCooldown = 30f;

        /// <summary>The chance that a breeding update is skipped is cut by this much at Breeding 100.</summary>
        public const float BreedFailCutAt100 = 0.50f;
        /// <summary>Gestation is cut by this much at Breeding 100.</summary>
        public const float PregnancyShorterAt100 = 0.40f;
        /// <summary>Hatching and growing up are cut by this much at Breeding 100.</summary>
        public const float GrowFasterAt100 = 0.30f;
        /// <summary>Chance of two young at Breeding 100.</summary>
        public const float TwinChance = 0.15f;
        /// <summary>A mate counts as in the area within this range.</summary>
        public const float BreedRange = 30f;
        /// <summary>Breeding points for a birth, a hatching, a grown-up.</summary>
        public const float BreedPointsBirth = 5f;
        public const float BreedPointsHatch = 3f;
        public const float BreedPointsGrown = 2f;

        /// <summary>An apiary's grow time is cut by this much at Beekeeping 100.</summary>
        public const float BeesFasterAt100 = 0.30f;
        /// <summary>Chance of extra honey per harvest at Beekeeping 100.</summary>
        public const float HoneyExtraChance = 0.40f;
        /// <summary>Beekeeping points per harvest.</summary>
        public const float BeePointsHoney = 2f;

        /// <summary>The butcher yields this much more per kill at Butchery 100.</summary>
        public const float ButcherMoreAt100 = 0.30f;
        /// <summary>Butchery points per animal cut up.</summary>
        public const float ButcherPointsKill = 2f;

        /// <summary>At Seamanship 100, the sails push this much harder.</summary>
        public const float SailForceAt100 = 0.15f;
        /// <summary>Paddling pushes this much harder at Seamanship 100.</summary>
        public const float PaddleForceAt100 = 0.25f;
        /// <summary>Steering swings this much more per second at Seamanship 100.</summary>
        public const float RudderAt100 = 0.30f;
        /// <summary>At 100, the ship takes this much less wear and collision damage.</summary>
        public const float ShipDamageCutAt100 = 0.35f;
        /// <summary>Seamanship points per second at the helm.</summary>
        public const float SeaPointsPerSecond = 0.08f;
        public const float PaddlePointsPerSecond = 0.04f;

        /// <summary>Close-hauled: between these readings of the wind off the bow the sails' pull fades to nothing.</summary>
        public const float CloseHauledFrom = 0.75f;
        public const float CloseHauledTo = 0.80f;
        /// <summary>Both close-hauled bounds move up by this much at Navigation 100.</summary>
        public const float CloseHauledGainAt100 = 0.1f;
        /// <summary>The near-beam floor, rising to RunningFloorAt100 at Navigation 100.</summary>
        public const float RunningFloor = 0.70f;
        public const float RunningFloorAt100 = 0.80f;
        public const float SeaSightAt100 = 0.5f;
        /// <summary>Navigation points per sea pixel uncovered, and per second close-hauled.</summary>
        public const float NavPointsPixel = 0.01f;
        public const float NavPointsCloseHauled = 0.05f;
        public const float LandSightAt100 = 0.5f;
        /// <summary>Cartography points per map pixel uncovered.</summary>
        public const float MapPointsPixel = 0.03f;

        /// <summary>A forecast's lead in seconds, at the lowest and at the highest skill.</summary>
        public const float ForecastMinLead = 60f;
        public const float ForecastMaxLead = 600f;
        public const float ForecastNameFrom = 0.20f;
        public const float ForecastSecondFrom = 0.75f;
        /// <summary>Weather lore points per weather change, and per minute outside.</summary>
        public const float WeatherPointsChange = 3f;
        public const float WeatherPointsPerMinuteOutside = 1.5f;

        /// <summary>Trading: at 100 a piece buys this much cheaper and sells this much dearer.</summary>
        public const float BuyCheaperAt100 = 0.15f;
        public const float SellMoreAt100 = 0.15f;
        public const float TradePointsPerCoin = 0.1f;

        /// <summary>Rune lore: every skill learns this much faster at 100.</summary>
        public const float LearnFasterAt100 = 0.10f;
        public const float RunePointsNewText = 15f;
        public const float RunePointsReread = 2f;
        public const float RunePointsVegvisir = 10f;
        public const float RunePointsDream = 5f;

        /// <summary>Camp life: Rested lasts this much longer at 100, and a camp fire this much longer.</summary>
        public const float RestedLongerAt100 = 0.40f;
        public const float FireLongerAt100 = 0.50f;
        public const float CampPointsPerMinuteResting = 1.0f;
        public const float CampPointsSleep = 5f;
        public const float CampPointsFuel = 0.1f;

        /// <summary>Drinking: mead effects last this much longer at 100.</summary>
        public const float MeadLongerAt100 = 0.30f;
        /// <summary>A potion's cooldown is cut by this much at Drinking 100.</summary>
        public const float PotionCooldownCutAt100 = 0.30f;
        public const float DrinkPointsMead = 3f;

        /// <summary>Food Lover: a food lasts this much longer at 100.</summary>
        public const float FoodLongerAt100 = 0.25f;
        /// <summary>Food Lover: a food gives this much more at 100.</summary>
        public const float FoodMoreAt100 = 0.10f;
        /// <summary>Food Lover points: a base per food, plus this per point of its values.</summary>
        public const float FoodPointsBase = 10f;
        public const float FoodPointsPerValue = 0.1f;

        /// <summary>
        /// Every curve clamps its factor to 0..1, so levels above 100 or below zero cannot push a
        /// bonus past its At100 value or turn it negative.
        /// </summary>
        public static float Clamp01(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);

        /// <summary>base × (1 - cutAt100 × f): a duration the skill shortens.</summary>
        public static float Shorter(float seconds, float cutAt100, float f) => seconds * (1f - cutAt100 * Clamp01(f));

        /// <summary>base × (1 + atHundred × f): a rate the skill raises.</summary>
        public static float More(float value, float moreAt100, float f) => value * (1f + moreAt100 * Clamp01(f));

        /// <summary>A chance that rises to atHundred at level 100.</summary>
        public static float Chance(float atHundred, float f) => atHundred * Clamp01(f);

        /// <summary>amount × (1 + moreAt100 × f), rounded down, plus one more when the roll falls under the fraction left.</summary>
        public static int MoreAmount(int amount, float moreAt100, float f, float roll)
        {
            // Zero or a negative amount passes through unchanged and never earns a bonus piece.
            if (amount <= 0) return amount;
            var exact = amount * (1f + moreAt100 * Clamp01(f));
            var floor = (int)System.Math.Floor(exact);
            return floor + (roll < (exact - floor) ? 1 : 0);
        }

        /// <summary>
        /// The sails' share of the wind by its reading off the bow: the near-beam floor (rising with
        /// the skill) up to full on the beam, fading to nothing close-hauled.
        /// </summary>
        public static float WindAngleFactor(float dotWindBow, float f)
        {
            f = Clamp01(f);
            // The floor runs from 0.70 at level zero to 0.80 at 100.
            float floor = RunningFloor + (RunningFloorAt100 - RunningFloor) * f;
            // The pull is full with the wind on the beam (reading 0) and falls to the floor at a
            // reading of ±1. With f = 0 and a reading of 0.5, that gives 0.7 + 0.3 × 0.5 = 0.85.
            float onBeam = floor + (1f - floor) * (1f - System.Math.Abs(dotWindBow));
            // At f = 0 the fade runs from 0.75 to 0.80; at f = 1 it runs from 0.85 to 0.90.
            float from = CloseHauledFrom + CloseHauledGainAt100 * f, to = CloseHauledTo + CloseHauledGainAt100 * f;
            // Only positive readings can fade the pull, and a reading of 0.775 at f = 0 halves it.
            // Negative readings keep the onBeam value.
            float close = dotWindBow <= from ? 0f
                : (dotWindBow >= to ? 1f : (dotWindBow - from) / (to - from));
            return onBeam * (1f - close);
        }

        /// <summary>A meal's points: the base cut among its kinds (0 when the food counts for none).</summary>
        public static float MealPoints(float health, float stamina, float eitr, int kinds)
            => kinds <= 0 ? 0f : (FoodPointsBase + FoodPointsPerValue * (health + stamina + eitr)) / kinds;

        /// <summary>A forecast's lead in seconds: none at zero, from one minute up to ten at 100.</summary>
        public static float ForecastLead(float f)
            => f <= 0f ? 0f : (ForecastMinLead + (ForecastMaxLead - ForecastMinLead) * Clamp01(f));
    }
}
