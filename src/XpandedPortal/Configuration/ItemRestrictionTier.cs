namespace ValleRex.XpandedPortal.Configuration;

/// <summary>
/// Progressive item filtering tiers for portal travel, from most to least restrictive, in the
/// order the RestrictionTier setting's description lists them.
/// </summary>
public enum ItemRestrictionTier
{
    Disabled,
    /// <summary>The name the RestrictionTier setting's description gives the Disabled tier.</summary>
    NoTeleport = Disabled,
    Naked,
    EquippedOnly,
    EquipmentOnly,
    GearAndProvisions,
    Vanilla,
    Unrestricted
}
