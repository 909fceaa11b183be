namespace ValleRex.XpandedPortal.Configuration;

/// <summary>
/// Progressive item filtering tiers for portal travel, from most to least restrictive, in the
/// order the RestrictionTier setting's description lists them.
/// </summary>
public enum ItemRestrictionTier
{
    Disabled,
    Naked,
    EquippedOnly,
    EquipmentOnly,
    GearAndProvisions,
    Vanilla,
    Unrestricted
}
