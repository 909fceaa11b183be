/*
 * Declares every setting of the portal rework as a static BepInEx config entry, binds them all in
 * one pass, and offers lookups that pick the wood or Stone Portal variant of a setting. Init first
 * reads, by reflection, the config file's orphaned entries: text values loaded from disk that no
 * entry has claimed yet. It then has InitEntries call Bind for each setting in turn. Bind
 * registers the entry and, when a value exists only under an older section name, copies it across
 * and drops the old key. The orphan map and a migrated flag are static state shared by Init, Bind
 * and TryMigrateLegacyEntry for one Init call, and Init must run before any property or getter is
 * read.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValleRex.XpandedPortal.Configuration;

/// <summary>
/// Each ConfigEntry property below is assigned once, by InitEntries through Bind. The private
/// setters stop other code from swapping an entry object, while the setting itself stays changeable
/// through that entry's Value.
/// </summary>
public static class ModConfig
{
    /// <summary>
    /// Maps section/key pairs to the raw text values the file held but no entry had claimed when
    /// Init started. It is non-null only while Init runs, and a null map turns migration off inside
    /// Bind.
    /// </summary>
    private static Dictionary<ConfigDefinition, string>? s_orphanedEntries;
    /// <summary>
    /// Raised when at least one legacy key was consumed during the current Init, which tells Init
    /// to write the file so the moved values persist under the new sections.
    /// </summary>
    private static bool s_migratedAny;

    /// <summary>
    /// The null! initialisers only satisfy the non-nullable type: until Init runs, every entry
    /// property is null and any .Value access throws.
    /// </summary>
    public static ConfigEntry<bool> ModEnabled { get; private set; } = null!;

    // Global Portal Behavior
    public static ConfigEntry<float> PortalLoadTime { get; private set; } = null!;

    // Portal UI
    public static ConfigEntry<bool> EnableTargetSelectionUI { get; private set; } = null!;
    public static ConfigEntry<bool> EnablePasswordSystem { get; private set; } = null!;

    // Portal Proximity Limit
    public static ConfigEntry<bool> EnablePortalProximityLimit { get; private set; } = null!;
    public static ConfigEntry<float> MinDistanceBetweenPortals { get; private set; } = null!;

    // Weight Limit
    public static ConfigEntry<bool> EnableMaxWeightLimit { get; private set; } = null!;
    /// <summary>
    /// Wood and stone weight limits are separate entries, and GetMaxWeight chooses between them.
    /// </summary>
    public static ConfigEntry<float> MaxPortalWeight { get; private set; } = null!;
    public static ConfigEntry<float> StoneMaxPortalWeight { get; private set; } = null!;
    public static ConfigEntry<bool> ShowHoverWeightWarning { get; private set; } = null!;

    // Item Restriction
    public static ConfigEntry<ItemRestrictionTier> ItemRestrictionTierConfig { get; private set; } = null!;
    public static ConfigEntry<ItemRestrictionTier> StoneRestrictionTier { get; private set; } = null!;
    public static ConfigEntry<bool> ShowHoverItemWarning { get; private set; } = null!;

    // Distance Limits
    public static ConfigEntry<bool> EnableDistanceLimit { get; private set; } = null!;
    public static ConfigEntry<float> MaxPortalDistance { get; private set; } = null!;
    public static ConfigEntry<float> StoneMaxPortalDistance { get; private set; } = null!;
    public static ConfigEntry<bool> EnableMinDistanceLimit { get; private set; } = null!;
    public static ConfigEntry<float> MinPortalDistance { get; private set; } = null!;
    public static ConfigEntry<float> StoneMinPortalDistance { get; private set; } = null!;
    public static ConfigEntry<bool> ShowDistanceInHoverText { get; private set; } = null!;

    // Energy System
    public static ConfigEntry<bool> EnableEnergySystem { get; private set; } = null!;
    public static ConfigEntry<float> MaxPortalEnergy { get; private set; } = null!;
    public static ConfigEntry<float> StoneMaxPortalEnergy { get; private set; } = null!;
    public static ConfigEntry<float> EnergyRechargeRate { get; private set; } = null!;
    public static ConfigEntry<float> StoneEnergyRechargeRate { get; private set; } = null!;
    public static ConfigEntry<float> StartingEnergyPercentage { get; private set; } = null!;
    public static ConfigEntry<float> BaseTeleportCost { get; private set; } = null!;
    public static ConfigEntry<float> StoneBaseTeleportCost { get; private set; } = null!;
    public static ConfigEntry<bool> EnableWeightCostScaling { get; private set; } = null!;
    public static ConfigEntry<bool> EquipmentCostsEnergy { get; private set; } = null!;
    public static ConfigEntry<bool> FoodCostsEnergy { get; private set; } = null!;
    public static ConfigEntry<bool> AmmoCostsEnergy { get; private set; } = null!;
    public static ConfigEntry<bool> EnableGroupConduitDiscount { get; private set; } = null!;
    public static ConfigEntry<float> GroupConduitWindowSeconds { get; private set; } = null!;
    public static ConfigEntry<float> WeightCostFactor { get; private set; } = null!;
    public static ConfigEntry<float> StoneWeightCostFactor { get; private set; } = null!;
    public static ConfigEntry<bool> EnableOreCostScaling { get; private set; } = null!;
    public static ConfigEntry<float> OreCostFactor { get; private set; } = null!;
    public static ConfigEntry<float> StoneOreCostFactor { get; private set; } = null!;
    public static ConfigEntry<bool> EnableDistanceCostScaling { get; private set; } = null!;
    public static ConfigEntry<float> DistanceCostBase { get; private set; } = null!;
    public static ConfigEntry<float> StoneDistanceCostBase { get; private set; } = null!;
    public static ConfigEntry<float> DistanceCostExponent { get; private set; } = null!;
    public static ConfigEntry<float> StoneDistanceCostExponent { get; private set; } = null!;
    public static ConfigEntry<float> MinDistanceCostMultiplier { get; private set; } = null!;
    /// <summary>
    /// Two-way choice between refusing the jump and overdrafting; the derived property below
    /// reduces it to a plain flag.
    /// </summary>
    public static ConfigEntry<LowEnergyBehavior> LowEnergyAction { get; private set; } = null!;
    /// <summary>
    /// With the default of 10, a jump 5 energy short would add 50 seconds of sickness, according to
    /// this entry's description.
    /// </summary>
    public static ConfigEntry<float> OverdraftSicknessSecondsPerEnergy { get; private set; } = null!;
    /// <summary>
    /// Computed from LowEnergyAction on every read, so it follows live changes to that setting:
    /// RefuseTeleport gives true and any other value gives false. Like the entries, it throws if
    /// read before Init.
    /// </summary>
    public static bool DeactivateVortexWhenInsufficientEnergy => LowEnergyAction.Value == LowEnergyBehavior.RefuseTeleport;
    public static ConfigEntry<bool> ScalePortalVfxWithEnergy { get; private set; } = null!;
    public static ConfigEntry<bool> ShowHoverEnergyInfo { get; private set; } = null!;

    // Teleportation Sickness
    public static ConfigEntry<bool> EnableTeleportSickness { get; private set; } = null!;
    public static ConfigEntry<float> SicknessBaseDuration { get; private set; } = null!;
    public static ConfigEntry<float> StoneSicknessBaseDuration { get; private set; } = null!;
    public static ConfigEntry<float> SicknessBaseDistance { get; private set; } = null!;
    public static ConfigEntry<float> SicknessDurationExponent { get; private set; } = null!;
    public static ConfigEntry<bool> SicknessBlockTeleport { get; private set; } = null!;
    public static ConfigEntry<float> SicknessDurabilityLossPercent { get; private set; } = null!;
    public static ConfigEntry<float> StoneSicknessDurabilityLossPercent { get; private set; } = null!;
    public static ConfigEntry<float> SicknessCarryWeightReduction { get; private set; } = null!;
    public static ConfigEntry<float> SicknessMovementSpeed { get; private set; } = null!;
    public static ConfigEntry<float> SicknessHealthRegen { get; private set; } = null!;
    public static ConfigEntry<float> SicknessStaminaRegen { get; private set; } = null!;
    public static ConfigEntry<float> SicknessEitrRegen { get; private set; } = null!;

    // Debug
    public static ConfigEntry<bool> LogPortalTeleports { get; private set; } = null!;

    /// <summary>
    /// Entry point that binds all settings and runs before any of them is read. The orphan map is
    /// captured before the first Bind, while it still reflects what was loaded from disk. The
    /// try/finally clears the shared state even if binding throws, so a later stray Bind call
    /// cannot migrate against a stale map.
    /// </summary>
    public static void Init(ConfigFile config)
    {
        s_orphanedEntries = GetOrphanedEntries(config);
        // Reset here as well as in finally, so a flag left over from any earlier state cannot
        // trigger a needless save.
        s_migratedAny = false;

        try
        {
            InitEntries(config);

            // An explicit save is issued only when a legacy key was consumed during this pass.
            if (s_migratedAny)
            {
                config.Save();
            }
        }
        finally
        {
            s_orphanedEntries = null;
            s_migratedAny = false;
        }
    }

    /// <summary>
    /// Fetches the file's OrphanedEntries dictionary by reflection. It returns null when the config
    /// is null, when the getter is not found, when the result is another type, or when the call
    /// throws.
    /// </summary>
    private static Dictionary<ConfigDefinition, string>? GetOrphanedEntries(ConfigFile config)
    {
        if (config is null)
        {
            return null;
        }

        try
        {
            // AccessTools.PropertyGetter yields null when no such property exists, the ?. then
            // skips the call, and the as cast gives null for any other type. Each of these
            // failures therefore ends in null rather than an exception.
            return AccessTools.PropertyGetter(typeof(ConfigFile), "OrphanedEntries")?.Invoke(config, null) as Dictionary<ConfigDefinition, string>;
        }
        catch
        {
            // Any reflection failure is swallowed. A null map only disables migration, and every
            // setting then binds with its stored or default value.
            return null;
        }
    }

    /// <summary>
    /// Binds every setting in a fixed order. Each section name carries a two-digit prefix, and each
    /// call's second argument is the unprefixed section name that Bind also checks for old values.
    /// </summary>
    private static void InitEntries(ConfigFile config)
    {
        // Orders are descending (higher numbers appear higher in Configuration Manager GUI)

        // --- 01 - General ---
        ModEnabled = Bind(config, "01 - General", "General", "Enabled", true,
            "Master switch to enable or disable all features of PortalTweaks.",
            Order: 100);

        // Ranged 0 to 30 seconds. BepInEx keeps values of an entry with an AcceptableValueRange
        // within its bounds, as for every ranged entry below.
        PortalLoadTime = Bind(config, "01 - General", "General", "PortalLoadTime", 8.0f,
            "Portal teleport load / transition screen duration in seconds. Vanilla default is 8.0 seconds.",
            Order: 90, new AcceptableValueRange<float>(0f, 30f));

        // --- 02 - Portal UI ---
        EnableTargetSelectionUI = Bind(config, "02 - Portal UI", "Portal UI", "EnableTargetSelectionUI", true,
            "If true, interacting with a portal displays a destination selection dropdown to pick outbound portals.",
            Order: 100);

        EnablePasswordSystem = Bind(config, "02 - Portal UI", "Portal UI", "EnablePasswordSystem", false,
            "If true, enables portal passwords. Portals only connect if passwords match.",
            Order: 90);

        // --- 03 - Portal Proximity ---
        EnablePortalProximityLimit = Bind(config, "03 - Portal Proximity", "Portal Proximity", "EnablePortalProximityLimit", false,
            "If true, enforces a minimum distance between any two portals to prevent portal stacking.",
            Order: 100);

        // Ranged 0 to 2000 metres, and applied only when the proximity switch above is enabled,
        // per its description.
        MinDistanceBetweenPortals = Bind(config, "03 - Portal Proximity", "Portal Proximity", "MinDistanceBetweenPortals", 400.0f,
            "Minimum distance (in meters) required between any two portals in the world.",
            Order: 90, new AcceptableValueRange<float>(0f, 2000f));

        // --- 04 - Item Restrictions ---
        ItemRestrictionTierConfig = Bind(config, "04 - Item Restrictions", "Item Restrictions", "RestrictionTier", ItemRestrictionTier.Vanilla,
            "Progressive item filtering tier for standard wood portals:\n" +
            "- NoTeleport: Portals cannot be used at all.\n" +
            "- Naked: Inventory must be 100% empty.\n" +
            "- EquippedOnly: Only actively worn armor and wielded items allowed.\n" +
            "- EquipmentOnly: Weapons, armor, and tools allowed (in bag or equipped), but no materials or food.\n" +
            "- GearAndProvisions: Equipment + food, potions, and ammo allowed, but no raw materials or loot.\n" +
            "- Vanilla: Standard Valheim rules (materials allowed, but ores/metals blocked).\n" +
            "- Unrestricted: All items allowed, including ores and metals.",
            Order: 100);

        // Stone Portals default to Unrestricted while wood portals default to Vanilla.
        StoneRestrictionTier = Bind(config, "04 - Item Restrictions", "Item Restrictions", "StoneRestrictionTier", ItemRestrictionTier.Unrestricted,
            "Progressive item filtering tier for Ashlands Stone Portals. Defaults to Unrestricted.",
            Order: 90);

        ShowHoverItemWarning = Bind(config, "04 - Item Restrictions", "Item Restrictions", "ShowHoverItemWarning", true,
            "If true, displays a warning in the portal hover text when carrying items disallowed by the active tier.",
            Order: 80, isAdminOnly: false);

        // --- 05 - Weight Limit ---
        EnableMaxWeightLimit = Bind(config, "05 - Weight Limit", "Weight Limit", "EnableMaxWeightLimit", false,
            "If true, portals only allow players through if their total inventory weight is below MaxPortalWeight.",
            Order: 100);

        MaxPortalWeight = Bind(config, "05 - Weight Limit", "Weight Limit", "MaxPortalWeight", 300f,
            "Maximum player inventory weight allowed to use wood portals.",
            Order: 90, new AcceptableValueRange<float>(0f, 2000f));

        // The stone default of 600 is twice the wood default of 300, and both share the 0 to 2000
        // range.
        StoneMaxPortalWeight = Bind(config, "05 - Weight Limit", "Weight Limit", "StoneMaxPortalWeight", 600f,
            "Maximum player inventory weight allowed to use Stone Portals.",
            Order: 85, new AcceptableValueRange<float>(0f, 2000f));

        ShowHoverWeightWarning = Bind(config, "05 - Weight Limit", "Weight Limit", "ShowHoverWeightWarning", true,
            "If true, displays a warning in the portal hover text when carrying too much weight.",
            Order: 80, isAdminOnly: false);

        // --- 06 - Distance Limit ---
        EnableDistanceLimit = Bind(config, "06 - Distance Limit", "Distance Limit", "EnableDistanceLimit", false,
            "If true, portals only connect and allow travel if the distance between them is within configured limits.",
            Order: 100);

        // Maximum distances share a range of 50 to 20000 metres, whereas the minimums below use 0
        // to 2000.
        MaxPortalDistance = Bind(config, "06 - Distance Limit", "Distance Limit", "MaxPortalDistance", 2000f,
            "Maximum distance (in meters) allowed between connected wood portals.",
            Order: 90, new AcceptableValueRange<float>(50f, 20000f));

        StoneMaxPortalDistance = Bind(config, "06 - Distance Limit", "Distance Limit", "StoneMaxPortalDistance", 4000f,
            "Maximum distance (in meters) allowed between connected Stone Portals.",
            Order: 85, new AcceptableValueRange<float>(50f, 20000f));

        EnableMinDistanceLimit = Bind(config, "06 - Distance Limit", "Distance Limit", "EnableMinDistanceLimit", false,
            "If true, portals also require a minimum distance between them to activate.",
            Order: 80);

        MinPortalDistance = Bind(config, "06 - Distance Limit", "Distance Limit", "MinPortalDistance", 100f,
            "Minimum distance (in meters) required between connected wood portals.",
            Order: 75, new AcceptableValueRange<float>(0f, 2000f));

        StoneMinPortalDistance = Bind(config, "06 - Distance Limit", "Distance Limit", "StoneMinPortalDistance", 100f,
            "Minimum distance (in meters) required between connected Stone Portals.",
            Order: 70, new AcceptableValueRange<float>(0f, 2000f));

        ShowDistanceInHoverText = Bind(config, "06 - Distance Limit", "Distance Limit", "ShowDistanceInHoverText", true,
            "If true, displays the distance to the connected portal on the portal hover HUD text.",
            Order: 60, isAdminOnly: false);

        // --- 07 - Energy System ---
        EnableEnergySystem = Bind(config, "07 - Energy System", "Energy System", "EnableEnergySystem", true,
            "If true, portals require and consume energy to teleport players, recharging over time.",
            Order: 100);

        MaxPortalEnergy = Bind(config, "07 - Energy System", "Energy System", "MaxPortalEnergy", 360f,
            "Maximum energy reserve a wood portal can store.",
            Order: 95, new AcceptableValueRange<float>(0f, 3000f));

        // The stone reserve defaults to 1080, three times the wood default of 360, within the same
        // 0 to 3000 range.
        StoneMaxPortalEnergy = Bind(config, "07 - Energy System", "Energy System", "StoneMaxPortalEnergy", 1080f,
            "Maximum energy reserve a Stone Portal can store.",
            Order: 90, new AcceptableValueRange<float>(0f, 3000f));

        EnergyRechargeRate = Bind(config, "07 - Energy System", "Energy System", "EnergyRechargeRate", 0.1f,
            "Rate at which wood portal energy recharges per second.",
            Order: 85, new AcceptableValueRange<float>(0f, 50f));

        StoneEnergyRechargeRate = Bind(config, "07 - Energy System", "Energy System", "StoneEnergyRechargeRate", 0.2f,
            "Rate at which Stone Portal energy recharges per second.",
            Order: 80, new AcceptableValueRange<float>(0f, 50f));

        // A percentage from 0 to 100, not a fraction. At the default of 0 a new portal starts
        // empty, and with the wood maximum of 360 a value of 50 would correspond to 180 energy.
        StartingEnergyPercentage = Bind(config, "07 - Energy System", "Energy System", "StartingEnergyPercentage", 0f,
            "Starting energy percentage (0-100%) when a portal is newly placed or first discovered. Defaults to 0%.",
            Order: 75, new AcceptableValueRange<float>(0f, 100f));

        BaseTeleportCost = Bind(config, "07 - Energy System", "Energy System", "BaseTeleportCost", 50f,
            "Base fixed energy cost deducted per wood portal teleport.",
            Order: 70, new AcceptableValueRange<float>(0f, 500f));

        StoneBaseTeleportCost = Bind(config, "07 - Energy System", "Energy System", "StoneBaseTeleportCost", 50f,
            "Base fixed energy cost deducted per teleport on Stone Portals.",
            Order: 65, new AcceptableValueRange<float>(0f, 500f));

        EnableWeightCostScaling = Bind(config, "07 - Energy System", "Energy System", "EnableWeightCostScaling", true,
            "If true, player inventory carry weight adds additional energy cost to the teleport.",
            Order: 60);

        EquipmentCostsEnergy = Bind(config, "07 - Energy System", "Energy System", "EquipmentCostsEnergy", false,
            "If true, equipment (weapons, armor, tools, and shields) in inventory contributes to teleport weight energy cost. Defaults to false.",
            Order: 58);

        FoodCostsEnergy = Bind(config, "07 - Energy System", "Energy System", "FoodCostsEnergy", true,
            "If true, food and consumable items in inventory contribute to teleport weight energy cost. Defaults to true.",
            Order: 57);

        AmmoCostsEnergy = Bind(config, "07 - Energy System", "Energy System", "AmmoCostsEnergy", true,
            "If true, arrows, bolts, and ammunition in inventory contribute to teleport weight energy cost. Defaults to true.",
            Order: 56);

        // The discount applies to the base cost only, per this description. Weight, ore and
        // distance additions are described as separate terms.
        EnableGroupConduitDiscount = Bind(config, "07 - Energy System", "Energy System", "EnableGroupConduitDiscount", true,
            "If true, players jumping through a portal within the conduit window after another player receive a 100% discount on base teleport energy cost.",
            Order: 55);

        // Ranged 0 to 300 seconds; the 30 s default pairs with the discount switch above.
        GroupConduitWindowSeconds = Bind(config, "07 - Energy System", "Energy System", "GroupConduitWindowSeconds", 30f,
            "Duration in seconds after a player teleports that the destination conduit remains active for subsequent players. Defaults to 30 seconds.",
            Order: 54, new AcceptableValueRange<float>(0f, 300f));

        // Wood and stone weight factors both default to 0.1. Carrying 200 weight would then add 20
        // energy, per the description.
        WeightCostFactor = Bind(config, "07 - Energy System", "Energy System", "WeightCostFactor", 0.1f,
            "Additional energy cost per unit of inventory weight carried on wood portals.",
            Order: 53, new AcceptableValueRange<float>(0f, 2f));

        StoneWeightCostFactor = Bind(config, "07 - Energy System", "Energy System", "StoneWeightCostFactor", 0.1f,
            "Additional energy cost per unit of inventory weight carried on Stone Portals.",
            Order: 50, new AcceptableValueRange<float>(0f, 2f));

        EnableOreCostScaling = Bind(config, "07 - Energy System", "Energy System", "EnableOreCostScaling", true,
            "If true, carrying non-teleportable items (ores/metals) adds an additional energy surcharge per weight unit.",
            Order: 45);

        // The ore surcharge defaults to 0.9 on wood and 0 on stone, so by default only wood
        // portals charge extra for ore weight. With 100 ore weight, the wood surcharge is 90
        // energy.
        OreCostFactor = Bind(config, "07 - Energy System", "Energy System", "OreCostFactor", 0.9f,
            "Extra energy cost per unit of non-teleportable ore/metal weight in inventory for wood portals.",
            Order: 40, new AcceptableValueRange<float>(0f, 5f));

        StoneOreCostFactor = Bind(config, "07 - Energy System", "Energy System", "StoneOreCostFactor", 0f,
            "Extra energy cost per unit of non-teleportable ore/metal weight on Stone Portals.",
            Order: 35, new AcceptableValueRange<float>(0f, 5f));

        EnableDistanceCostScaling = Bind(config, "07 - Energy System", "Energy System", "EnableDistanceCostScaling", true,
            "If true, scales the teleport energy cost based on the distance between portals.",
            Order: 30);

        // Per the formula in this description, a 4000 m jump with base 1000 and exponent 1.5 gives
        // a multiplier of 4^1.5 = 8. The stone exponent of 1.0 gives 4 for the same distance.
        DistanceCostBase = Bind(config, "07 - Energy System", "Energy System", "DistanceCostBase", 1000f,
            "Base distance (in meters) for cost scaling on wood portals: mult(dist) = (dist / base)^exponent.",
            Order: 25, new AcceptableValueRange<float>(0f, 20000f));

        StoneDistanceCostBase = Bind(config, "07 - Energy System", "Energy System", "StoneDistanceCostBase", 1000f,
            "Base distance (in meters) for cost scaling on Stone Portals.",
            Order: 22, new AcceptableValueRange<float>(0f, 20000f));

        DistanceCostExponent = Bind(config, "07 - Energy System", "Energy System", "DistanceCostExponent", 1.5f,
            "Exponent for distance multiplier formula on wood portals: mult(dist) = (dist / base)^exponent.",
            Order: 20, new AcceptableValueRange<float>(0f, 4f));

        StoneDistanceCostExponent = Bind(config, "07 - Energy System", "Energy System", "StoneDistanceCostExponent", 1.0f,
            "Exponent for distance multiplier formula on Stone Portals.",
            Order: 18, new AcceptableValueRange<float>(0f, 4f));

        // A floor for short jumps. With the wood defaults, 200 m gives 0.2^1.5 ≈ 0.089, which this
        // 0.25 floor would lift to 0.25.
        MinDistanceCostMultiplier = Bind(config, "07 - Energy System", "Energy System", "MinDistanceCostMultiplier", 0.25f,
            "Minimum floor for the distance cost multiplier. Defaults to 0.25.",
            Order: 15, new AcceptableValueRange<float>(0f, 10f));

        // The default of RefuseTeleport makes DeactivateVortexWhenInsufficientEnergy true unless a
        // user changes this setting.
        LowEnergyAction = Bind(config, "07 - Energy System", "Energy System", "LowEnergyAction", LowEnergyBehavior.RefuseTeleport,
            "Behavior when attempting to teleport through a portal with insufficient energy:\n" +
            "- RefuseTeleport: Overdraft disabled; portal rejects the jump until recharged.\n" +
            "- ExtendSickness: Overdraft enabled; drains energy to 0 and extends Teleportation Sickness duration.",
            Order: 12);

        OverdraftSicknessSecondsPerEnergy = Bind(config, "07 - Energy System", "Energy System", "OverdraftSicknessSecondsPerEnergy", 10.0f,
            "Additional Teleportation Sickness seconds added per point of energy deficit when overdrafting.",
            Order: 10, new AcceptableValueRange<float>(0f, 120f));

        // This and the hover-text switches pass isAdminOnly: false. They only change local
        // display, unlike the gameplay rules, which keep the default of true.
        ScalePortalVfxWithEnergy = Bind(config, "07 - Energy System", "Energy System", "ScalePortalVfxWithEnergy", true,
            "If true, scales the emission brightness of the portal arch based on current energy reserve (dim when empty, glowing brighter as it recharges).",
            Order: 5, isAdminOnly: false);

        ShowHoverEnergyInfo = Bind(config, "07 - Energy System", "Energy System", "ShowHoverEnergyInfo", true,
            "If true, displays portal energy reserve and recharge status on the portal hover HUD text.",
            Order: 2, isAdminOnly: false);

        // --- 08 - Teleportation Sickness ---
        EnableTeleportSickness = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "EnableTeleportSickness", false,
            "If true, imposes a temporary debuff on players upon teleporting.",
            Order: 100);

        SicknessBlockTeleport = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessBlockTeleport", true,
            "If true, prevents players from using portals while affected by teleportation sickness.",
            Order: 95);

        // Per the formula in this description, the wood defaults of 180 s, 1000 m and exponent 0.5
        // give 180 × (4000/1000)^0.5 = 360 s for a 4000 m jump. The stone base of 120 gives 240 s.
        SicknessBaseDuration = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessBaseDuration", 180f,
            "Base debuff duration (in seconds) at base distance for wood portals: duration(dist) = base_duration * (dist / base_dist)^exponent.",
            Order: 90, new AcceptableValueRange<float>(0f, 600f));

        StoneSicknessBaseDuration = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "StoneSicknessBaseDuration", 120f,
            "Base debuff duration (in seconds) at base distance for Stone Portals.",
            Order: 85, new AcceptableValueRange<float>(0f, 600f));

        SicknessBaseDistance = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessBaseDistance", 1000f,
            "Base distance (in meters) for sickness duration scaling.",
            Order: 80, new AcceptableValueRange<float>(0f, 20000f));

        SicknessDurationExponent = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessDurationExponent", 0.5f,
            "Exponent for sickness duration scaling: duration(dist) = base_duration * (dist / base_dist)^exponent.",
            Order: 75, new AcceptableValueRange<float>(0f, 5f));

        // Entered as a percentage from 0 to 100 of maximum durability. The default of 10 would
        // take 100 points from an item with 1000 maximum durability.
        SicknessDurabilityLossPercent = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessDurabilityLossPercent", 10.0f,
            "Instant percentage of max durability damage dealt to all carried and equipped gear upon wood portal jump.",
            Order: 70, new AcceptableValueRange<float>(0f, 100f));

        StoneSicknessDurabilityLossPercent = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "StoneSicknessDurabilityLossPercent", 10.0f,
            "Instant percentage of max durability damage dealt to carried and equipped gear upon teleporting through a Stone Portal.",
            Order: 65, new AcceptableValueRange<float>(0f, 100f));

        SicknessCarryWeightReduction = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessCarryWeightReduction", 100f,
            "Absolute reduction to maximum carrying capacity while debuffed.",
            Order: 60, new AcceptableValueRange<float>(0f, 300f));

        // The regen and speed entries are percentages of normal, where 100 means no penalty. The
        // carry-weight entry above is an absolute amount instead.
        SicknessMovementSpeed = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessMovementSpeed", 85f,
            "Movement speed percentage while debuffed (0 = immobile, 100 = normal speed, 90 = 90% speed).",
            Order: 50, new AcceptableValueRange<float>(0f, 100f));

        SicknessHealthRegen = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessHealthRegen", 60f,
            "Health regeneration percentage while debuffed (0 = no regen, 100 = normal regen, 50 = 50% regen).",
            Order: 40, new AcceptableValueRange<float>(0f, 100f));

        SicknessStaminaRegen = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessStaminaRegen", 60f,
            "Stamina regeneration percentage while debuffed (0 = no regen, 100 = normal regen, 50 = 50% regen).",
            Order: 30, new AcceptableValueRange<float>(0f, 100f));

        SicknessEitrRegen = Bind(config, "08 - Teleportation Sickness", "Teleportation Sickness", "SicknessEitrRegen", 60f,
            "Eitr regeneration percentage while debuffed (0 = no regen, 100 = normal regen, 50 = 50% regen).",
            Order: 20, new AcceptableValueRange<float>(0f, 100f));

        // --- 09 - Debug ---
        LogPortalTeleports = Bind(config, "09 - Debug", "Debug", "LogPortalTeleports", false,
            "Log information to BepInEx console whenever a player activates a portal.",
            Order: 100, isAdminOnly: false);
    }

    /// <summary>
    /// Binds one setting under newSection with its description, range and Configuration Manager
    /// attributes. It then tries the same key under two older section spellings: the new name
    /// without its leading zero, and the optional oldSection. Order is passed by name at every call
    /// site, so renaming this parameter breaks all of those calls.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(
        ConfigFile config,
        string newSection,
        string? oldSection,
        string key,
        T defaultValue,
        string description,
        int Order,
        AcceptableValueBase? acceptableValues = null,
        bool isAdminOnly = true)
    {
        var orphaned = s_orphanedEntries;
        var fullKey = new ConfigDefinition(newSection, key);
        // True when the file already held a value under the new section. It is read before
        // config.Bind, and once true it stops either legacy section from overwriting that value.
        bool hasValue =
            orphaned is not null &&
            orphaned.ContainsKey(fullKey);

        // Order sorts entries inside their Configuration Manager category, Category groups them
        // under the new section name, and IsAdminOnly is true unless the caller passes false. Six
        // entries pass false: the hover-text, VFX and debug-log switches.
        var attributes = new ConfigurationManagerAttributes
        {
            Order = Order,
            Category = newSection,
            IsAdminOnly = isAdminOnly
        };

        var configDefinition = new ConfigDescription(description, acceptableValues, attributes);
        // config.Bind returns the entry holding the stored value or defaultValue. Migration below
        // overwrites Value on this same object, which is the one the property keeps.
        ConfigEntry<T> entry = config.Bind(newSection, key, defaultValue, configDefinition);

        if (orphaned is not null)
        {
            // Migrate from the section name without its leading '0'
            if (newSection.Length > 1 && newSection[0] == '0' && char.IsDigit(newSection[1]))
            {
                // Only names shaped like "0N..." reach this point. "01 - General" yields "1 -
                // General", while "10 - Extra" fails the leading-zero test and "0" alone fails the
                // length check.
                string oldZeroSection = newSection.Substring(1);
                TryMigrateLegacyEntry(entry, orphaned, oldZeroSection, newSection, key, ref hasValue);
            }

            // Migrate from the original legacy section
            if (!string.IsNullOrEmpty(oldSection))
            {
                // Runs after the zero-stripped lookup, so the order of precedence is: a value
                // already under newSection, then the zero-stripped section, then oldSection. For
                // example, with "1 - General".Enabled=false and "General".Enabled=true on disk,
                // Enabled ends up false and both old keys are removed.
                TryMigrateLegacyEntry(entry, orphaned, oldSection, newSection, key, ref hasValue);
            }
        }

        return entry;
    }

    /// <summary>
    /// Applies one legacy value if it exists and no higher-priority value has been taken yet.
    /// hasValue is passed by ref so the caller's second lookup sees whether this one succeeded.
    /// </summary>
    private static void TryMigrateLegacyEntry<T>(ConfigEntry<T> entry, Dictionary<ConfigDefinition, string> orphaned, string legacySection, string newSection, string key, ref bool hasValue)
    {
        var legacyKey = new ConfigDefinition(legacySection, key);

        // When the legacy key is absent there is nothing to consume, and the migrated flag stays
        // as it was.
        if (!orphaned.TryGetValue(legacyKey, out string? legacyValue))
        {
            return;
        }

        if (!hasValue)
        {
            try
            {
                // TomlTypeConverter parses the stored text into T with the converters BepInEx uses
                // for the config file, so enum names and numbers convert the same way a normal
                // load would.
                entry.Value = TomlTypeConverter.ConvertToValue<T>(legacyValue);
                hasValue = true;
            }
            catch (Exception ex)
            {
                // A value that will not parse is logged and dropped. hasValue stays false, so the
                // next legacy section may still supply a value, and the entry keeps what Bind gave
                // it. The null-conditional call writes nothing when the plugin logger is unset.
                global::XpandedPortal.XpandedPortalPlugin.Log?.LogWarning($"[ModConfig] Failed to migrate config '{legacySection}.{key}' -> '{newSection}.{key}': {ex.Message}");
            }
        }

        // The legacy key is removed whether it was applied, skipped because a higher-priority
        // value existed, or failed to parse. The flag is raised in all three cases so Init saves.
        orphaned.Remove(legacyKey);
        s_migratedAny = true;
    }

    /// <summary>
    /// Determines if a portal instance is a Stone Portal (Ashlands).
    /// </summary>
    public static bool IsStonePortal(TeleportWorld portal)
    {
        // A null portal counts as wood, so every TeleportWorld-based getter below returns the wood
        // setting for null.
        if (portal == null)
            return false;

        // A portal whose m_allowAllItems is set is treated as stone before any name check,
        // whatever its name.
        if (portal.m_allowAllItems)
            return true;

        // As a fallback, the portal counts as stone if its GameObject name contains "stone" in any
        // letter case. This search runs on every call to a portal-based getter.
        return portal.gameObject.name.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Resolves the maximum allowed energy cost weight for a given portal type.
    /// </summary>
    public static float GetMaxWeight(TeleportWorld portal)
    {
        // Returns MaxPortalWeight or StoneMaxPortalWeight, which default to 300 and 600.
        return IsStonePortal(portal) ? StoneMaxPortalWeight.Value : MaxPortalWeight.Value;
    }

    /// <summary>
    /// Overload for callers that have already resolved the portal type, which avoids another name
    /// search; true selects the stone value.
    /// </summary>
    public static float GetMaxWeight(bool isStone)
    {
        return isStone ? StoneMaxPortalWeight.Value : MaxPortalWeight.Value;
    }

    /// <summary>
    /// Resolves the active item restriction tier for a given portal type.
    /// </summary>
    public static ItemRestrictionTier GetRestrictionTier(TeleportWorld portal)
    {
        // With defaults, wood portals get Vanilla and stone portals Unrestricted.
        return IsStonePortal(portal) ? StoneRestrictionTier.Value : ItemRestrictionTierConfig.Value;
    }

    public static ItemRestrictionTier GetRestrictionTier(bool isStone)
    {
        // Same selection as the portal overload, driven by a flag the caller supplies.
        return isStone ? StoneRestrictionTier.Value : ItemRestrictionTierConfig.Value;
    }

    /// <summary>
    /// Resolves the maximum allowed distance limit for a given portal type.
    /// </summary>
    public static float GetMaxDistance(TeleportWorld portal)
    {
        // Defaults are 2000 m for wood and 4000 m for stone.
        return IsStonePortal(portal) ? StoneMaxPortalDistance.Value : MaxPortalDistance.Value;
    }

    /// <summary>
    /// Resolves the minimum allowed distance limit for a given portal type.
    /// </summary>
    public static float GetMinDistance(TeleportWorld portal)
    {
        // Both types default to 100 m, though they are separate entries and can be set apart.
        return IsStonePortal(portal) ? StoneMinPortalDistance.Value : MinPortalDistance.Value;
    }

    /// <summary>
    /// Resolves the maximum energy reserve for a given portal type.
    /// </summary>
    public static float GetMaxEnergy(TeleportWorld portal)
    {
        // Defaults are 360 for wood and 1080 for stone. If recharge runs at the described
        // per-second rates of 0.1 and 0.2, an empty portal refills in 3600 s and 5400 s
        // respectively.
        return IsStonePortal(portal) ? StoneMaxPortalEnergy.Value : MaxPortalEnergy.Value;
    }

    /// <summary>
    /// Resolves the energy recharge rate for a given portal type.
    /// </summary>
    public static float GetRechargeRate(TeleportWorld portal)
    {
        // The stone default of 0.2 per second is twice the wood rate of 0.1.
        return IsStonePortal(portal) ? StoneEnergyRechargeRate.Value : EnergyRechargeRate.Value;
    }

    /// <summary>
    /// Resolves the base teleport cost for a given portal type.
    /// </summary>
    public static float GetBaseCost(TeleportWorld portal)
    {
        // Both types default to 50. A full wood portal at 360 therefore holds enough for seven
        // base-cost jumps before any scaling is added.
        return IsStonePortal(portal) ? StoneBaseTeleportCost.Value : BaseTeleportCost.Value;
    }

    /// <summary>
    /// Resolves the weight cost scaling factor for a given portal type.
    /// </summary>
    public static float GetWeightCostFactor(TeleportWorld portal)
    {
        // Returns the weight factor matched to the portal type; both default to 0.1.
        return IsStonePortal(portal) ? StoneWeightCostFactor.Value : WeightCostFactor.Value;
    }

    /// <summary>
    /// Resolves the ore cost scaling factor for a given portal type.
    /// </summary>
    public static float GetOreCostFactor(TeleportWorld portal)
    {
        // Stone defaults to 0 here, so ore weight adds nothing to the cost there unless
        // configured.
        return IsStonePortal(portal)
            ? StoneOreCostFactor.Value
            : OreCostFactor.Value;
    }

    /// <summary>
    /// Resolves the distance cost scaling base distance for a given portal type.
    /// </summary>
    public static float GetDistanceCostBase(TeleportWorld portal)
    {
        // Both types default to 1000 m: the distance at which the multiplier in the description
        // equals 1, whatever the exponent.
        return IsStonePortal(portal) ? StoneDistanceCostBase.Value : DistanceCostBase.Value;
    }

    /// <summary>
    /// Resolves the distance cost scaling exponent for a given portal type.
    /// </summary>
    public static float GetDistanceCostExponent(TeleportWorld portal)
    {
        // The defaults of 1.5 for wood and 1.0 for stone mean wood costs grow faster than linearly
        // with distance, while stone costs grow in proportion.
        return IsStonePortal(portal) ? StoneDistanceCostExponent.Value : DistanceCostExponent.Value;
    }

    /// <summary>
    /// Resolves the base sickness duration for a given portal type.
    /// </summary>
    public static float GetSicknessBaseDuration(TeleportWorld portal)
    {
        // The defaults are 180 s for wood and 120 s for stone, at the shared SicknessBaseDistance.
        return IsStonePortal(portal) ? StoneSicknessBaseDuration.Value : SicknessBaseDuration.Value;
    }

    public static float GetSicknessBaseDuration(bool isStone)
    {
        // Flag-based variant of the lookup above; true selects the stone duration.
        return isStone ? StoneSicknessBaseDuration.Value : SicknessBaseDuration.Value;
    }

    /// <summary>
    /// Resolves the durability loss percentage for a given portal type.
    /// </summary>
    public static float GetSicknessDurabilityLossPercent(TeleportWorld portal)
    {
        // Both types default to 10 percent, as separate entries.
        return IsStonePortal(portal) ? StoneSicknessDurabilityLossPercent.Value : SicknessDurabilityLossPercent.Value;
    }

    public static float GetSicknessDurabilityLossPercent(bool isStone)
    {
        // Flag-based variant of the lookup above; true selects the stone percentage.
        return isStone ? StoneSicknessDurabilityLossPercent.Value : SicknessDurabilityLossPercent.Value;
    }
}
