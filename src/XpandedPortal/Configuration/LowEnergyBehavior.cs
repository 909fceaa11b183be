namespace ValleRex.XpandedPortal.Configuration;

/// <summary>
/// What a portal does when it holds less energy than a jump costs.
/// </summary>
public enum LowEnergyBehavior
{
    RefuseTeleport,
    ExtendSickness
}
