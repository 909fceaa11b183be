/*
 * Harmony patches that bend the game's portal behaviour to the mod's configuration. The static
 * helpers check a player and a portal against limits for weight, item tier, paired-portal
 * distance, password and nearness to other portals. The patches apply these checks in four places:
 * while placing a portal, in a portal's found-target state, in the player's teleportable check and
 * in the portal's Teleport call. The Teleport prefix charges portal energy and schedules teleport
 * sickness; the postfix refunds that energy and clears the pending sickness if the teleport never
 * started. The UpdateTeleport patches scale the load timer and apply the pending sickness when
 * teleporting ends, while other patches tint portal emission and add warnings to hover text.
 */
using HarmonyLib;
using UnityEngine;
using ValleRex.XpandedPortal.Configuration;
using ValleRex.XpandedPortal.Data;
using ValleRex.XpandedPortal.Energy;
using ValleRex.XpandedPortal.StatusEffects;

namespace ValleRex.XpandedPortal.Patches
{
    /// <summary>
    /// The bare class attribute lets Harmony's PatchAll find this class; each patch method below
    /// names its own target type and method.
    /// </summary>
    [HarmonyPatch]
    public static class TeleportPatch
    {
        /// <summary>
        /// Cached once so the per-frame emission update sets the colour by integer ID rather than
        /// by property name.
        /// </summary>
        private static readonly int EmissionColorProp = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Emission colour used in place of the portal's found-target colour while a conduit
        /// discount is active for the local player.
        /// </summary>
        public static readonly Color ConduitRuneColor = new Color(0.15f, 0.95f, 0.8f, 1f);

        /// <summary>
        /// One block shared by every portal's Update postfix and created on first use; each use
        /// loads the current renderer's block into it before changing the colour, so no values
        /// carry over between portals.
        /// </summary>
        private static MaterialPropertyBlock s_portalPropBlock;
        private static MaterialPropertyBlock PortalPropBlock =>
            s_portalPropBlock ?? (s_portalPropBlock = new MaterialPropertyBlock());

        // =================================================================
        // WEIGHT AND ITEM CHECK HELPERS
        // =================================================================

        public static bool IsOverWeightLimit(Player player, TeleportWorld portal, out float currentWeight, out float maxWeight)
        {
            currentWeight = 0f;
            // The limit is filled in before the null check so callers still get it when there is
            // no player or inventory.
            maxWeight = ModConfig.GetMaxWeight(portal);

            // A missing player or inventory counts as within the limit, and currentWeight stays 0.
            if (player == null || player.GetInventory() == null)
            {
                return false;
            }

            currentWeight = player.GetInventory().GetTotalWeight();
            // Weight is measured even when the limit is off so callers can still show it. The
            // comparison is strict: a weight of 300 with a limit of 300 passes, while 300.5 fails.
            return ModConfig.EnableMaxWeightLimit.Value && currentWeight > maxWeight;
        }

        /// <summary>
        /// Same check keyed by the stone-portal flag, for callers that know only the flag and not
        /// the portal.
        /// </summary>
        public static bool IsOverWeightLimit(Player player, bool isStone, out float currentWeight, out float maxWeight)
        {
            currentWeight = 0f;
            maxWeight = ModConfig.GetMaxWeight(isStone);

            if (player == null || player.GetInventory() == null)
            {
                return false;
            }

            currentWeight = player.GetInventory().GetTotalWeight();
            return ModConfig.EnableMaxWeightLimit.Value && currentWeight > maxWeight;
        }

        // Legacy fallback
        public static bool IsOverWeightLimit(Player player, out float currentWeight, out float maxWeight)
        {
            // Passes a null portal, so the limit is whatever ModConfig.GetMaxWeight returns for
            // null.
            return IsOverWeightLimit(player, null, out currentWeight, out maxWeight);
        }

        public static bool CanTeleportItems(Player player, TeleportWorld portal, out string rejectionReason)
        {
            // Resolves the portal to its stone flag so both overloads share one tier lookup.
            return CanTeleportItems(player, ModConfig.IsStonePortal(portal), out rejectionReason);
        }

        public static bool CanTeleportItems(Player player, bool isStone, out string rejectionReason)
        {
            rejectionReason = string.Empty;

            // With the mod off, any inventory is allowed.
            if (!ModConfig.ModEnabled.Value)
            {
                return true;
            }

            ItemRestrictionTier tier = ModConfig.GetRestrictionTier(isStone);

            // Disabled is checked before the player null check, so it rejects even when there is
            // no player.
            if (tier == ItemRestrictionTier.Disabled)
            {
                rejectionReason = "Portals are disabled";
                return false;
            }

            if (tier == ItemRestrictionTier.Unrestricted)
            {
                return true;
            }

            // Any tier other than Disabled or Unrestricted lets a missing player or inventory
            // pass.
            if (player == null || player.GetInventory() == null)
            {
                return true;
            }

            var items = player.GetInventory().GetAllItems();

            switch (tier)
            {
                // Any item at all rejects, equipped gear included.
                case ItemRestrictionTier.Naked:
                    if (items.Count > 0)
                    {
                        rejectionReason = "Inventory must be empty";
                        return false;
                    }
                    break;

                case ItemRestrictionTier.EquippedOnly:
                    // Every item must be worn right now; equipable gear that sits unequipped in
                    // the bag rejects.
                    foreach (var item in items)
                    {
                        if (!item.m_equipped)
                        {
                            rejectionReason = "Only actively equipped items allowed";
                            return false;
                        }
                    }
                    break;

                case ItemRestrictionTier.EquipmentOnly:
                    // Equipable items pass whether or not they are worn.
                    foreach (var item in items)
                    {
                        if (!item.IsEquipable())
                        {
                            rejectionReason = "Only equipment is allowed";
                            return false;
                        }
                    }
                    break;

                case ItemRestrictionTier.GearAndProvisions:
                    // An item passes if it meets any one of the three tests; an item with no
                    // shared data passes only if it is equipable.
                    foreach (var item in items)
                    {
                        bool isEquip = item.IsEquipable();
                        bool isConsumable = item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
                        bool isRangedAmmo = item.m_shared != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);

                        if (!isEquip && !isConsumable && !isRangedAmmo)
                        {
                            rejectionReason = "Only equipment, food, and ammo allowed";
                            return false;
                        }
                    }
                    break;

                case ItemRestrictionTier.Vanilla:
                    // Follows the game's own teleportable flag; items with no shared data are
                    // allowed.
                    foreach (var item in items)
                    {
                        if (item.m_shared != null && !item.m_shared.m_teleportable)
                        {
                            rejectionReason = "Carrying non-teleportable items (ores/metals)";
                            return false;
                        }
                    }
                    break;

                case ItemRestrictionTier.Unrestricted:
                // Any unlisted tier value falls through here and is allowed.
                default:
                    break;
            }

            return true;
        }

        // Legacy fallback
        public static bool CanTeleportItems(Player player, out string rejectionReason)
        {
            // Treats the player as using a non-stone portal.
            return CanTeleportItems(player, false, out rejectionReason);
        }

        // =================================================================
        // PROXIMITY & CHAINING HELPERS
        // =================================================================

        public static bool TryGetTargetPortalDistance(TeleportWorld portal, out float distance)
        {
            // Returns false with a distance of 0 whenever the link cannot be resolved.
            distance = 0f;
            if (portal == null) return false;

            ZNetView netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return false;

            ZDO zdo = netView.GetZDO();
            if (zdo == null) return false;

            ZDOID targetId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            // ZDOID.None on the portal connection means this portal has no pair.
            if (targetId == ZDOID.None) return false;

            if (ZDOMan.instance == null) return false;

            ZDO targetZDO = ZDOMan.instance.GetZDO(targetId);
            if (targetZDO == null)
            {
                // If the target's ZDO is not loaded here, the helper asks ZDOMan for it and
                // reports no distance this time; a later call may succeed once it arrives.
                ZDOMan.instance.RequestZDO(targetId);
                return false;
            }

            Vector3 sourcePos = portal.transform.position;
            Vector3 targetPos = targetZDO.GetPosition();

            // Horizontal distance only: portals at (0,0,0) and (30,100,40) are 50 m apart,
            // whatever their height.
            distance = global::Utils.DistanceXZ(sourcePos, targetPos);
            return true;
        }

        public static bool IsDistanceViolated(TeleportWorld portal, out float distance, out string rejectionReason)
        {
            distance = 0f;
            rejectionReason = string.Empty;

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableDistanceLimit.Value)
            {
                // With the limit off, or with no resolvable target, nothing is reported, so
                // unpaired or unloaded targets never block.
                return false;
            }

            if (!TryGetTargetPortalDistance(portal, out distance))
            {
                return false;
            }

            float maxDist = ModConfig.GetMaxDistance(portal);
            // The maximum is tested first. If a minimum were set above the maximum, the too-far
            // message would win. Example: a limit of 1000 and a distance of 1200.4 give "(1200m /
            // 1000m)", since F0 rounds.
            if (distance > maxDist)
            {
                rejectionReason = $"Portals are too far apart ({distance:F0}m / {maxDist:F0}m)";
                return true;
            }

            // The minimum has its own toggle and is only consulted when the distance limit is also
            // on.
            if (ModConfig.EnableMinDistanceLimit.Value)
            {
                float minDist = ModConfig.GetMinDistance(portal);
                if (distance < minDist)
                {
                    rejectionReason = $"Portals are too close together ({distance:F0}m / {minDist:F0}m)";
                    return true;
                }
            }

            return false;
        }

        public static bool IsPasswordMismatched(TeleportWorld portal, out string reason)
        {
            reason = string.Empty;
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePasswordSystem.Value)
            {
                return false;
            }

            if (portal == null) return false;

            ZNetView netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return false;

            ZDO zdo = netView.GetZDO();
            if (zdo == null) return false;

            ZDOID targetId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (targetId == ZDOID.None || ZDOMan.instance == null) return false;

            ZDO targetZDO = ZDOMan.instance.GetZDO(targetId);
            // An unloaded target counts as no mismatch here; unlike the distance helper, this one
            // does not request the ZDO.
            if (targetZDO == null) return false;

            // Missing passwords read as empty strings, so two portals without passwords match.
            string targetPassword = targetZDO.GetString(PortalDataManager.KeyPassword, string.Empty);

            // With target selection on, this portal's outbound password is checked against the
            // target's password by PortalDataManager, which also supplies the reason. Otherwise
            // both portals' own passwords must be equal as exact, case-sensitive strings.
            if (ModConfig.EnableTargetSelectionUI.Value)
            {
                string outboundPassword = zdo.GetString(PortalDataManager.KeyOutboundPassword, string.Empty);
                if (!PortalDataManager.ValidatePasswordMatch(targetPassword, outboundPassword, out reason))
                {
                    return true;
                }
            }
            else
            {
                string sourcePassword = zdo.GetString(PortalDataManager.KeyPassword, string.Empty);
                if (sourcePassword != targetPassword)
                {
                    reason = "Password mismatch between paired portals";
                    return true;
                }
            }

            return false;
        }

        public static bool HasProximityConflict(Vector3 pos, ZDOID excludeId, out float closestDist, out Vector3 closestPos)
        {
            // These starting values are what callers see when no other portal exists: a distance
            // of float.MaxValue and no conflict.
            closestDist = float.MaxValue;
            closestPos = Vector3.zero;

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePortalProximityLimit.Value)
            {
                return false;
            }

            float minDist = ModConfig.MinDistanceBetweenPortals.Value;
            // A minimum of zero or less turns the check off.
            if (minDist <= 0f)
            {
                return false;
            }

            if (ZDOMan.instance == null)
            {
                return false;
            }

            var portals = ZDOMan.instance.GetPortalList();
            if (portals == null || portals.Count == 0)
            {
                return false;
            }

            foreach (var zdo in portals)
            {
                // excludeId lets an existing portal skip its own ZDO; placement passes None
                // because the ghost has no ZDO of its own.
                if (zdo == null || zdo.m_uid == ZDOID.None || zdo.m_uid == excludeId)
                {
                    continue;
                }

                // The whole list is scanned, with no early exit, so closestDist is the true
                // nearest distance that the messages show.
                float dist = global::Utils.DistanceXZ(pos, zdo.GetPosition());
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestPos = zdo.GetPosition();
                }
            }

            // Strict comparison: with a minimum of 20, a nearest portal at 20.0 m is allowed and
            // one at 19.9 m conflicts.
            return closestDist < minDist;
        }

        public static bool HasProximityConflict(TeleportWorld portal, out float closestDist)
        {
            closestDist = float.MaxValue;
            if (portal == null)
            {
                return false;
            }

            ZNetView netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
            {
                return false;
            }

            ZDO zdo = netView.GetZDO();
            // The portal's own ID is excluded so that it never conflicts with itself.
            ZDOID id = zdo != null ? zdo.m_uid : ZDOID.None;

            return HasProximityConflict(portal.transform.position, id, out closestDist, out _);
        }

        // =================================================================
        // PASSIVE TARGETING, COLLIDER & RENDER GATES
        // =================================================================

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void PostfixUpdatePlacementGhost(Player __instance, GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
        {
            // Runs after the game has set the placement status and can only make it Invalid; it
            // never turns a blocked spot into a valid one.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePortalProximityLimit.Value)
            {
                return;
            }

            if (___m_placementGhost == null)
            {
                return;
            }

            // Searches the children as well, so a portal piece whose TeleportWorld sits on a child
            // object is still recognised.
            if (___m_placementGhost.GetComponentInChildren<TeleportWorld>() == null)
            {
                return;
            }

            if (HasProximityConflict(___m_placementGhost.transform.position, ZDOID.None, out float conflictDist, out _))
            {
                // Marking the status Invalid and turning on the red highlight shows the player why
                // the spot is refused before they click.
                ___m_placementStatus = Player.PlacementStatus.Invalid;

                Piece piece = ___m_placementGhost.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.SetInvalidPlacementHeightlight(true);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        private static bool PrefixTryPlacePiece(Player __instance, Piece piece, GameObject ___m_placementGhost)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePortalProximityLimit.Value)
            {
                return true;
            }

            if (piece == null)
            {
                return true;
            }

            // Checks both the piece prefab and the ghost; only non-portal pieces go through
            // untouched.
            if (piece.GetComponentInChildren<TeleportWorld>() == null && (___m_placementGhost == null || ___m_placementGhost.GetComponentInChildren<TeleportWorld>() == null))
            {
                return true;
            }

            // Uses the ghost's position, falling back to the player's own position if there is no
            // ghost.
            Vector3 pos = ___m_placementGhost != null ? ___m_placementGhost.transform.position : __instance.transform.position;

            if (HasProximityConflict(pos, ZDOID.None, out float conflictDist, out _))
            {
                float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                __instance.Message(MessageHud.MessageType.Center, $"Too close to another portal ({conflictDist:F0}m / {minDist:F0}m)");
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPrefix]
        private static bool PrefixPlacePiece(Player __instance, Piece piece, Vector3 pos)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePortalProximityLimit.Value)
            {
                return true;
            }

            if (piece != null && piece.GetComponentInChildren<TeleportWorld>() != null)
            {
                if (HasProximityConflict(pos, ZDOID.None, out float conflictDist, out _))
                {
                    float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                    __instance.Message(MessageHud.MessageType.Center, $"Too close to another portal ({conflictDist:F0}m / {minDist:F0}m)");
                    return false;
                }
            }

            return true;
        }

        [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
        [HarmonyPostfix]
        private static void PostfixTargetFound(TeleportWorld __instance, ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            // Only turns a found target into false, never the reverse; the first failing check
            // ends the chain.
            if (__result)
            {
                if (HasProximityConflict(__instance, out _))
                {
                    __result = false;
                }
                else if (IsDistanceViolated(__instance, out _, out _))
                {
                    __result = false;
                }
                else if (IsPasswordMismatched(__instance, out _))
                {
                    __result = false;
                }
            }
        }

        // =================================================================
        // DYNAMIC VFX EMISSION & RENDERER
        // =================================================================

        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        [HarmonyPostfix]
        private static void PostfixUpdatePortal(TeleportWorld __instance)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            // While another portal is too close, the found-target object is hidden even though the
            // portal is paired.
            if (HasProximityConflict(__instance, out float dist))
            {
                if (__instance.m_target_found != null)
                {
                    __instance.m_target_found.SetActive(false);
                }
                return;
            }

            if (!ModConfig.EnableEnergySystem.Value)
            {
                return;
            }

            if (ModConfig.DeactivateVortexWhenInsufficientEnergy)
            {
                // Acts only when energy data is available. The cost is worked out for the local
                // player, so the vortex reflects what that player would pay.
                if (EnergyManager.GetCurrentEnergy(__instance, out float currentEnergy, out float _, out float _))
                {
                    float cost = EnergyManager.CalculateTeleportCost(Player.m_localPlayer, __instance, out _, out _);
                    // This runs only under RefuseTeleport; with overdraft allowed the vortex stays
                    // shown.
                    if (currentEnergy < cost)
                    {
                        if (__instance.m_target_found != null)
                        {
                            __instance.m_target_found.SetActive(false);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Update")]
        [HarmonyPostfix]
        private static void PostfixUpdate(TeleportWorld __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableEnergySystem.Value)
            {
                return;
            }

            if (__instance.m_model == null)
            {
                return;
            }

            // An active conduit discount forces the full ratio and the conduit colour.
            bool isConduit = EnergyManager.IsConduitDiscountActive(__instance, Player.m_localPlayer, out _);

            if (ModConfig.ScalePortalVfxWithEnergy.Value)
            {
                if (EnergyManager.GetCurrentEnergy(__instance, out float currentEnergy, out float maxEnergy, out _))
                {
                    ZNetView netView = __instance.GetComponent<ZNetView>();
                    // "Has a target" here means only that a portal connection is stored on the
                    // ZDO; the target need not be loaded.
                    bool hasTarget = netView != null && netView.IsValid() && netView.GetZDO() != null && netView.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None;

                    // Example: 30 of 120 energy gives 0.25. A maximum of 0.001 or less gives 0,
                    // which avoids dividing by a near-zero value.
                    float ratio = isConduit ? 1f : (maxEnergy > 0.001f ? Mathf.Clamp01(currentEnergy / maxEnergy) : 0f);

                    Color unconnected = __instance.m_colorUnconnected;
                    Color targeted = isConduit ? ConduitRuneColor : __instance.m_colorTargetfound;

                    Color targetBase = hasTarget ? targeted : unconnected;
                    // At a ratio of 0.25 the colour is a quarter of the way from unconnected to
                    // the target colour. An unpaired portal stays unconnected-coloured at every
                    // ratio because both ends are the same.
                    Color targetEmission = Color.Lerp(unconnected, targetBase, ratio);

                    // Loading the renderer's block before setting the colour keeps any other
                    // properties already on it.
                    __instance.m_model.GetPropertyBlock(PortalPropBlock);
                    PortalPropBlock.SetColor(EmissionColorProp, targetEmission);
                    __instance.m_model.SetPropertyBlock(PortalPropBlock);
                }
            }
            else if (isConduit)
            {
                // With scaling off, only the conduit tint is applied; other portals' emission is
                // not touched here.
                __instance.m_model.GetPropertyBlock(PortalPropBlock);
                PortalPropBlock.SetColor(EmissionColorProp, ConduitRuneColor);
                __instance.m_model.SetPropertyBlock(PortalPropBlock);
            }
        }

        // =================================================================
        // TELEPORTABILITY AND HOVER TEXT UI
        // =================================================================

        [HarmonyPatch(typeof(Humanoid), "IsTeleportable")]
        [HarmonyPrefix]
        private static void PrefixIsTeleportable(ref bool allowAllItems, out bool __state)
        {
            // The call's allowAllItems flag is passed in as the stone-portal flag. Setting it to
            // true when the tier is Unrestricted makes the original skip its own item check; the
            // flag as passed in goes to the postfix in __state.
            __state = allowAllItems;
            // Only the Unrestricted tier widens the game's check. For other tiers the game still
            // runs its own item test, and the postfix can narrow the result further.
            if (ModConfig.ModEnabled.Value && ModConfig.GetRestrictionTier(allowAllItems) == ItemRestrictionTier.Unrestricted)
            {
                allowAllItems = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "IsTeleportable")]
        [HarmonyPostfix]
        private static void PostfixIsTeleportable(Humanoid __instance, bool __state, ref bool __result)
        {
            // The postfix can only change a true result to false; it never turns a refusal into
            // permission.
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            if (__instance is Player player)
            {
                // Checks run in order (weight, then item tier, then sickness), and the first
                // failure ends the check.
                if (IsOverWeightLimit(player, __state, out _, out _))
                {
                    __result = false;
                    return;
                }

                if (!CanTeleportItems(player, __state, out _))
                {
                    __result = false;
                    return;
                }

                // Sickness blocks only when both of its toggles are on.
                if (ModConfig.EnableTeleportSickness.Value && ModConfig.SicknessBlockTeleport.Value)
                {
                    if (TeleportSicknessManager.HasSickness(player, out _))
                    {
                        __result = false;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPrefix]
        private static bool OnTeleportPrefix(TeleportWorld __instance, Player player, out float __state)
        {
            // The energy taken here, handed to the postfix so it can give it back.
            __state = 0f;
            if (!ModConfig.ModEnabled.Value)
            {
                return true;
            }

            // Each check that fails sends its message and returns false, which skips the game's
            // Teleport. Energy is touched only after every check passes, so a refused teleport
            // never spends energy.
            if (ModConfig.EnableTeleportSickness.Value && ModConfig.SicknessBlockTeleport.Value)
            {
                if (TeleportSicknessManager.HasSickness(player, out float sicknessRemaining))
                {
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center, $"Cannot teleport: Teleportation sickness active ({sicknessRemaining:F0}s remaining)");
                    }
                    return false;
                }
            }

            if (HasProximityConflict(__instance, out float conflictDist))
            {
                float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Cannot teleport: Portal interference (within {conflictDist:F0}m of another portal, minimum {minDist:F0}m required)");
                }
                return false;
            }

            if (IsPasswordMismatched(__instance, out string pwdError))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Cannot teleport: {pwdError}");
                }
                return false;
            }

            if (IsDistanceViolated(__instance, out float distMeters, out string rejectReason))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Cannot teleport: {rejectReason}");
                }
                return false;
            }

            if (IsOverWeightLimit(player, __instance, out float currentWeight, out float maxWeight))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Too heavy for portal: {currentWeight:F0} / {maxWeight:F0}");
                }
                return false;
            }

            if (!CanTeleportItems(player, __instance, out string itemError))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Cannot teleport: {itemError}");
                }
                return false;
            }

            // Consume portal energy budget
            float overdraftSickness = 0f;
            if (ModConfig.EnableEnergySystem.Value)
            {
                EnergyManager.GetCurrentEnergy(__instance, out float energyAvailable, out float maxEnergy, out float rechargeRate);
                float cost = EnergyManager.CalculateTeleportCost(player, __instance, out _, out string costReason);

                if (energyAvailable < cost)
                {
                    if (ModConfig.LowEnergyAction.Value == LowEnergyBehavior.RefuseTeleport)
                    {
                        // A cost above the pool's capacity can never be met by waiting, so it gets
                        // its own message instead of a recharge estimate.
                        if (cost > maxEnergy)
                        {
                            string capacityReason = EnergyManager.GetExceedsCapacityReason(player, __instance, maxEnergy);
                            if (player != null)
                            {
                                player.Message(MessageHud.MessageType.Center, $"Cannot teleport: Exceeds portal capacity ({capacityReason})");
                            }
                            return false;
                        }
                        else
                        {
                            float timeRemaining = EnergyManager.GetRechargeTimeRemaining(energyAvailable, cost, rechargeRate);
                            if (player != null)
                            {
                                player.Message(MessageHud.MessageType.Center, $"Cannot teleport: Portal recharging ({energyAvailable:F0} / {cost:F0} energy, ~{timeRemaining:F0}s)");
                            }
                            return false;
                        }
                    }
                    else // ExtendSickness
                    {
                        // Example: 40 available against a cost of 100 gives a deficit of 60. The
                        // pool is drained by 40, 40 is kept for a possible refund, and the extra
                        // sickness is worked out from the 60.
                        float deficit = cost - energyAvailable;
                        // Only what is available is taken, so the pool drains to zero rather than
                        // going below it.
                        EnergyManager.ConsumeEnergy(__instance, energyAvailable, out _);
                        __state = energyAvailable;
                        overdraftSickness = EnergyManager.CalculateOverdraftExtraSickness(deficit);
                        if (ModConfig.LogPortalTeleports.Value)
                        {
                            global::XpandedPortal.XpandedPortalPlugin.Log.LogInfo($"Portal [{__instance.GetText()}] overdrafted by {deficit:F1} energy. Sickness extended by {overdraftSickness:F0}s.");
                        }
                    }
                }
                else
                {
                    EnergyManager.ConsumeEnergy(__instance, cost, out float remainingEnergy);
                    // The amount charged is handed to the postfix so it can be refunded if the
                    // teleport does not start.
                    __state = cost;
                    if (ModConfig.LogPortalTeleports.Value)
                    {
                        global::XpandedPortal.XpandedPortalPlugin.Log.LogInfo($"Portal [{__instance.GetText()}] consumed {cost:F1} energy ({costReason}). Remaining: {remainingEnergy:F1}/{maxEnergy:F1}");
                    }
                }

                // Record whether this was a conduit discount travel
                EnergyManager.RecordConduitTravel(__instance, player);
            }

            // Log the teleport
            if (ModConfig.LogPortalTeleports.Value && player != null)
            {
                string tag = __instance.GetText();
                global::XpandedPortal.XpandedPortalPlugin.Log.LogInfo("Player '" + player.GetPlayerName() + "' teleporting via portal [Tag: '" + tag + "']");
            }

            // Schedule teleportation sickness on arrival
            if (ModConfig.EnableTeleportSickness.Value || overdraftSickness > 0f)
            {
                if (player != null)
                {
                    bool isStone = ModConfig.IsStonePortal(__instance);
                    // If the target cannot be resolved the distance stays 0. The sickness is only
                    // scheduled here; the UpdateTeleport postfix applies it when teleporting ends.
                    TryGetTargetPortalDistance(__instance, out float targetDistance);
                    TeleportSicknessManager.SchedulePendingSickness(player, targetDistance, isStone, overdraftSickness);
                }
            }

            // Returning true lets the game's Teleport run.
            return true;
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPostfix]
        private static void OnTeleportPostfix(TeleportWorld __instance, Player player, float __state)
        {
            // If the teleport did not start, remove pending sickness and refund the energy taken
            if (player != null && !player.IsTeleporting())
            {
                // Harmony also runs this postfix when the prefix refused the teleport. In that
                // case __state is 0, so only the pending sickness is cleared.
                TeleportSicknessManager.ClearPendingSickness(player);
                if (__state > 0f)
                {
                    // Passing a negative amount to ConsumeEnergy gives back exactly what the
                    // prefix took.
                    EnergyManager.ConsumeEnergy(__instance, -__state, out _);
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        [HarmonyPostfix]
        private static void GetHoverTextPostfix(TeleportWorld __instance, ref string __result)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            // Each section below is checked on its own, so several warnings can appear together,
            // in this order.
            Player player = Player.m_localPlayer;

            // 1) Sickness
            if (ModConfig.EnableTeleportSickness.Value && ModConfig.SicknessBlockTeleport.Value && player != null)
            {
                if (TeleportSicknessManager.HasSickness(player, out float sicknessRemaining))
                {
                    __result += $"\n<color=red>Cannot teleport: Teleportation sickness ({sicknessRemaining:F0}s)</color>";
                }
            }

            // 2) Proximity conflict
            if (HasProximityConflict(__instance, out float conflictDist))
            {
                float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                __result += $"\n<color=red>Portal interference: Too close to another portal ({conflictDist:F0}m / {minDist:F0}m)</color>";
            }

            // 3) Password Mismatch
            if (IsPasswordMismatched(__instance, out string pwdError))
            {
                __result += $"\n<color=red>Cannot teleport: {pwdError}</color>";
            }

            // 4) Distance limit
            if (TryGetTargetPortalDistance(__instance, out float distMeters))
            {
                if (IsDistanceViolated(__instance, out _, out string rejectReason))
                {
                    __result += $"\n<color=red>Cannot teleport: {rejectReason}</color>";
                }
                else if (ModConfig.ShowDistanceInHoverText.Value)
                {
                    __result += $"\n<color=#80c0ff>Portal distance: {distMeters:F0}m</color>";
                }
            }

            // The sections below depend on the player's inventory, so they are skipped when there
            // is no local player.
            if (player == null)
            {
                return;
            }

            // 5) Weight warning
            if (ModConfig.ShowHoverWeightWarning.Value)
            {
                if (IsOverWeightLimit(player, __instance, out float currentWeight, out float maxWeight))
                {
                    __result += $"\n<color=red>Too heavy to teleport: {currentWeight:F0} / {maxWeight:F0}</color>";
                }
            }

            // 6) Item warning
            if (ModConfig.ShowHoverItemWarning.Value)
            {
                if (!CanTeleportItems(player, __instance, out string itemError))
                {
                    __result += $"\n<color=red>Cannot teleport: {itemError}</color>";
                }
            }

            // 7) Energy pool visibility
            if (ModConfig.EnableEnergySystem.Value && ModConfig.ShowHoverEnergyInfo.Value)
            {
                if (EnergyManager.GetCurrentEnergy(__instance, out float currentEnergy, out float maxEnergy, out float regenRate))
                {
                    float cost = EnergyManager.CalculateTeleportCost(player, __instance, out _, out string costReason);
                    if (currentEnergy >= cost)
                    {
                        __result += $"\n<color=#ffd700>Portal Energy: {currentEnergy:F0} / {maxEnergy:F0} (Cost: {cost:F0})</color>";
                    }
                    else
                    {
                        // The capacity message appears only under RefuseTeleport; with overdraft
                        // allowed, the teleport still goes ahead, so the recharge or overdraft
                        // line is shown instead.
                        if (cost > maxEnergy && ModConfig.LowEnergyAction.Value == LowEnergyBehavior.RefuseTeleport)
                        {
                            string capacityReason = EnergyManager.GetExceedsCapacityReason(player, __instance, maxEnergy);
                            __result += $"\n<color=#ff8080>Portal Energy: {currentEnergy:F0} / {maxEnergy:F0} (Cost: {cost:F0} - {capacityReason})</color>";
                        }
                        else
                        {
                            float timeRemaining = EnergyManager.GetRechargeTimeRemaining(currentEnergy, cost, regenRate);
                            if (ModConfig.LowEnergyAction.Value == LowEnergyBehavior.RefuseTeleport)
                            {
                                __result += $"\n<color=#ff8080>Portal Recharging: {currentEnergy:F0} / {maxEnergy:F0} (Requires {cost:F0}, ready in ~{timeRemaining:F0}s)</color>";
                            }
                            else
                            {
                                // Uses the same deficit as the Teleport prefix: 40 available
                                // against a cost of 100 shows the extra sickness for 60.
                                float extraSick = EnergyManager.CalculateOverdraftExtraSickness(cost - currentEnergy);
                                __result += $"\n<color=#ffaa00>Portal Overdraft: {currentEnergy:F0} / {cost:F0} (+{extraSick:F0}s sickness! Ready in ~{timeRemaining:F0}s)</color>";
                            }
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void PostfixObjectDBAwake(ObjectDB __instance)
        {
            // Registers the sickness effect once ObjectDB has woken up.
            RegisterCustomStatusEffects(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        private static void PostfixCopyOtherDB(ObjectDB __instance)
        {
            // Registers again after CopyOtherDB, so the effect is also present in a database
            // filled by copying.
            RegisterCustomStatusEffects(__instance);
        }

        private static void RegisterCustomStatusEffects(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null)
            {
                return;
            }

            SE_TeleportSickness sickness = TeleportSicknessManager.GetOrCreateTemplate();
            // The Contains guard stops a second entry when both hooks run on the same database.
            if (!db.m_StatusEffects.Contains(sickness))
            {
                db.m_StatusEffects.Add(sickness);
            }
        }

        // =================================================================
        // UPDATE TELEPORT TIME INTERCEPTOR (overrides hardcoded 8f)
        // =================================================================

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPrefix]
        private static void PrefixUpdateTeleport(Player __instance, ref float dt, bool ___m_teleporting, out bool __state)
        {
            // Records whether the player was teleporting before the game's update, so the postfix
            // can see the moment it ends.
            __state = ___m_teleporting;

            if (!ModConfig.ModEnabled.Value || !___m_teleporting)
            {
                return;
            }

            float configLoadTime = ModConfig.PortalLoadTime.Value;

            // A configured time of 8 matches the baseline this scaling uses, so dt is left
            // unchanged.
            if (Mathf.Approximately(configLoadTime, 8f))
            {
                return;
            }

            if (configLoadTime <= 0.05f)
            {
                // Very short times force dt up to at least the whole 8-second baseline, so a
                // single update covers the entire load.
                dt = Mathf.Max(dt, 8f);
            }
            else
            {
                // dt is scaled only for this call because it is a ref parameter of UpdateTeleport.
                // A 4 s setting doubles it and a 16 s setting halves it.
                dt *= (8f / configLoadTime);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPostfix]
        private static void PostfixUpdateTeleport(Player __instance, bool __state, bool ___m_teleporting)
        {
            // The change from teleporting to not teleporting happens once per teleport, so the
            // pending sickness is applied exactly once, on arrival.
            if (__state && !___m_teleporting)
            {
                TeleportSicknessManager.ApplyPendingSickness(__instance);
            }
        }
    }
}
