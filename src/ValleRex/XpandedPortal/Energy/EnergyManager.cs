/*
 * Tracks a per-portal energy battery kept in the portal's ZDO and prices teleports against it.
 * Energy is stored as a value plus a timestamp, the timestamp being a double's bits in a long.
 * GetCurrentEnergy derives the present level by adding recharge since that timestamp, capped at
 * the maximum. ConsumeEnergy deducts a cost and rewrites both keys together. CalculateTeleportCost
 * builds a cost from a base, carried weight and non-teleportable weight, then scales it by
 * distance, and GetExceedsCapacityReason repeats that math to explain an over-capacity cost. A
 * conduit record on the portal lets a different player who follows over the same link soon after
 * skip the base cost.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValleRex.XpandedPortal.Configuration;

namespace ValleRex.XpandedPortal.Energy
{
    /// <summary>
    /// Calculates and manages portal-based energy state, costs, weighting, and recharge.
    /// </summary>
    public static class EnergyManager
    {
        /// <summary>
        /// All three outputs are filled from config before any check, so on a false return the
        /// caller sees currentEnergy equal to maxEnergy. It returns true only after a ZDO was read
        /// or seeded.
        /// </summary>
        public static bool GetCurrentEnergy(TeleportWorld portal, out float currentEnergy, out float maxEnergy, out float rechargeRate)
        {
            maxEnergy = ModConfig.GetMaxEnergy(portal);
            rechargeRate = ModConfig.GetRechargeRate(portal);
            currentEnergy = maxEnergy;

            if (portal == null)
            {
                return false;
            }

            ZNetView nview = portal.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            // The timestamp is a double stored by its raw bits, and zero means energy was never
            // initialized on this portal.
            long lastTimeBits = zdo.GetLong(Data.PortalDataManager.KeyEnergyTime, 0L);
            // Falls back to Unity's local Time.time when no ZNet instance exists.
            double currentTimeSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

            // The first read seeds the battery. For example, max 200 with a starting percentage of
            // 25 stores 50 along with the current time.
            if (lastTimeBits == 0L)
            {
                // Initialize portal energy based on starting configuration
                float startPercent = Mathf.Clamp(ModConfig.StartingEnergyPercentage.Value, 0f, 100f) / 100f;
                currentEnergy = maxEnergy * startPercent;

                // Claim ownership to initialize the data correctly
                if (!nview.IsOwner())
                {
                    // Ownership is claimed before writing so the seeded values are set by the
                    // owning client.
                    nview.ClaimOwnership();
                }
                zdo.Set(Data.PortalDataManager.KeyEnergy, currentEnergy);
                // Storing the bits in a long keeps full double precision of server time, which a
                // float value would lose as time grows.
                zdo.Set(Data.PortalDataManager.KeyEnergyTime, BitConverter.DoubleToInt64Bits(currentTimeSeconds));
                return true;
            }

            // After seeding, reading has no side effects: recharge is computed on the fly and
            // never written back here. For example, stored 20, 30 seconds elapsed and rate 0.5
            // give 35, capped at max.
            double lastTimeSeconds = BitConverter.Int64BitsToDouble(lastTimeBits);
            float storedEnergy = zdo.GetFloat(Data.PortalDataManager.KeyEnergy, 0f);
            double elapsed = currentTimeSeconds - lastTimeSeconds;
            // A clock that reads earlier than the stored time yields no recharge rather than a
            // drain.
            if (elapsed < 0)
            {
                elapsed = 0;
            }
            currentEnergy = Mathf.Min(maxEnergy, storedEnergy + (float)(elapsed * rechargeRate));
            // The lower clamp keeps the result at 0 or above even if the stored value or the rate
            // is negative.
            currentEnergy = Mathf.Max(0f, currentEnergy);

            return true;
        }

        public static bool IsAmmoItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// Any consumable counts as food, as does any item with a positive health, stamina or eitr
        /// food value.
        /// </summary>
        public static bool IsFoodItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
                   item.m_shared.m_food > 0f ||
                   item.m_shared.m_foodStamina > 0f ||
                   item.m_shared.m_foodEitr > 0f;
        }

        public static bool IsEquipmentItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            // Ammo and food are excluded first, so an equipable food or ammo item is never classed
            // as equipment.
            if (IsAmmoItem(item) || IsFoodItem(item)) return false;
            return item.m_equipped || item.IsEquipable();
        }

        /// <summary>
        /// Each item falls into the first matching category in the order ammo, food, equipment,
        /// other. The first three add weight only when their config flag is on, and other items
        /// always add weight. For example, 10 weight of wood plus 5 of ammo with AmmoCostsEnergy
        /// off gives 10.
        /// </summary>
        public static float CalculateChargeableWeight(Inventory inventory)
        {
            if (inventory == null) return 0f;

            float chargeableWeight = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null) continue;

                if (IsAmmoItem(item))
                {
                    if (ModConfig.AmmoCostsEnergy.Value)
                    {
                        chargeableWeight += item.GetWeight(-1);
                    }
                }
                else if (IsFoodItem(item))
                {
                    if (ModConfig.FoodCostsEnergy.Value)
                    {
                        chargeableWeight += item.GetWeight(-1);
                    }
                }
                else if (IsEquipmentItem(item))
                {
                    if (ModConfig.EquipmentCostsEnergy.Value)
                    {
                        chargeableWeight += item.GetWeight(-1);
                    }
                }
                else
                {
                    chargeableWeight += item.GetWeight(-1);
                }
            }

            return chargeableWeight;
        }

        /// <summary>
        /// Returns true only when the mod, energy and conduit settings are all on, and a conduit
        /// record exists within the window. The record must have been made by a different player,
        /// and the portal must still be linked to the recorded target. secondsRemaining is non-zero
        /// only on success.
        /// </summary>
        public static bool IsConduitDiscountActive(TeleportWorld portal, Player player, out float secondsRemaining)
        {
            secondsRemaining = 0f;
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableEnergySystem.Value || !ModConfig.EnableGroupConduitDiscount.Value)
            {
                return false;
            }
            if (portal == null || player == null)
            {
                return false;
            }

            ZNetView nview = portal.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            long gateTime = zdo.GetLong(Data.PortalDataManager.KeyConduitTime, 0L);
            if (gateTime == 0L)
            {
                return false;
            }
            double gateSeconds = BitConverter.Int64BitsToDouble(gateTime);
            double nowSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            double elapsed = nowSeconds - gateSeconds;
            float window = ModConfig.GroupConduitWindowSeconds.Value;
            // For example, with a window of 30 and elapsed 12, the check passes and 18 seconds
            // remain. A negative elapsed value or one past the window ends the discount.
            if (elapsed < 0 || elapsed > window)
            {
                return false;
            }

            long gatePlayer = zdo.GetLong(Data.PortalDataManager.KeyConduitPlayer, 0L);
            long playerId = player.GetPlayerID();
            // The recording player never discounts themselves, and a zero id means no traveller
            // was recorded.
            if (gatePlayer == 0L || gatePlayer == playerId)
            {
                return false;
            }

            ZDOID currentTarget = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (currentTarget == ZDOID.None)
            {
                return false;
            }
            string gateTarget = zdo.GetString(Data.PortalDataManager.KeyConduitTarget, string.Empty);
            // The target is compared in its string form, as recorded. Relinking the portal to a
            // different target voids an existing record.
            if (string.IsNullOrEmpty(gateTarget) || gateTarget != currentTarget.ToString())
            {
                return false;
            }

            secondsRemaining = Mathf.Max(0f, window - (float)elapsed);
            return true;
        }

        /// <summary>
        /// Overwrites the portal's single conduit record, so only the latest traveller counts. It
        /// does not check the config flags, and it records nothing for an unlinked portal.
        /// </summary>
        public static void RecordConduitTravel(TeleportWorld portal, Player player)
        {
            if (portal == null || player == null)
            {
                return;
            }
            ZNetView nview = portal.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            ZDOID currentTarget = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (currentTarget == ZDOID.None)
            {
                return;
            }

            // Ownership is claimed so the three record keys are written by the owner.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            double nowSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            zdo.Set(Data.PortalDataManager.KeyConduitPlayer, player.GetPlayerID());
            zdo.Set(Data.PortalDataManager.KeyConduitTime, BitConverter.DoubleToInt64Bits(nowSeconds));
            zdo.Set(Data.PortalDataManager.KeyConduitTarget, currentTarget.ToString());
        }

        /// <summary>
        /// Returns the same value it writes to totalCost. Steps: base cost, zeroed by an active
        /// conduit, plus weight cost, plus ore cost, floored at 0, then multiplied by the distance
        /// multiplier. costBreakdown lists each applied part, for example "Base: 50, Weight: +12,
        /// Dist (2000m): x2.83".
        /// </summary>
        public static float CalculateTeleportCost(Player player, TeleportWorld portal, out float totalCost, out string costBreakdown, float? overrideDistance = null)
        {
            float baseCost = ModConfig.GetBaseCost(portal);

            // A portal remembers which player recently travelled through it to the same target.
            // Another player following within the window pays no base cost.
            if (IsConduitDiscountActive(portal, player, out _))
            {
                baseCost = 0f;
            }

            float calculatedCost = baseCost;
            List<string> breakdownParts = new List<string> {
                $"Base: {baseCost:F0}"
            };

            if (player != null && player.GetInventory() != null)
            {
                if (ModConfig.EnableWeightCostScaling.Value)
                {
                    float weightCost = CalculateChargeableWeight(player.GetInventory()) * ModConfig.GetWeightCostFactor(portal);
                    calculatedCost += weightCost;
                    // A weight cost of 0.01 or less is still added but left out of the breakdown
                    // text.
                    if (weightCost > 0.01f) breakdownParts.Add($"Weight: +{weightCost:F0}");
                }

                if (ModConfig.EnableOreCostScaling.Value)
                {
                    float oreWeight = 0f;
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    {
                        // Non-teleportable items are priced here separately. An item that also
                        // counts as chargeable in CalculateChargeableWeight is charged in both
                        // parts.
                        if (item.m_shared != null && !item.m_shared.m_teleportable)
                        {
                            oreWeight += item.GetWeight(-1);
                        }
                    }
                    if (oreWeight > 0f)
                    {
                        float oreCost = oreWeight * ModConfig.GetOreCostFactor(portal);
                        calculatedCost += oreCost;
                        breakdownParts.Add($"Ore: +{oreCost:F0}");
                    }
                }
            }

            // Ensure calculated/base costs do not go negative before multipliers
            calculatedCost = Mathf.Max(0f, calculatedCost);
            // totalCost stays at the pre-distance cost when distance scaling is off or no distance
            // is found.
            totalCost = calculatedCost;

            if (ModConfig.EnableDistanceCostScaling.Value)
            {
                float distance = 0f;
                bool hasDistance = false;

                // A supplied distance is used as is, in place of the lookup on the portal's linked
                // target.
                if (overrideDistance.HasValue)
                {
                    distance = overrideDistance.Value;
                    hasDistance = true;
                }
                else if (portal != null)
                {
                    // When no target distance can be found, no multiplier is applied.
                    if (Patches.TeleportPatch.TryGetTargetPortalDistance(portal, out float dist))
                    {
                        distance = dist;
                        hasDistance = true;
                    }
                }

                if (hasDistance)
                {
                    float distBase = ModConfig.GetDistanceCostBase(portal);
                    float distExponent = ModConfig.GetDistanceCostExponent(portal);

                    float distanceMultiplier = 1.0f;
                    // A base of 0.001 or less leaves the multiplier at 1, which avoids dividing by
                    // near zero. For example, distance 2000, base 1000 and exponent 1.5 give 2^1.5
                    // ≈ 2.83. Distance 100 gives about 0.03, which is raised to
                    // MinDistanceCostMultiplier.
                    if (distBase > 0.001f)
                    {
                        distanceMultiplier = Mathf.Pow(Mathf.Max(0f, distance / distBase), distExponent);
                        distanceMultiplier = Mathf.Max(ModConfig.MinDistanceCostMultiplier.Value, distanceMultiplier);
                    }

                    // The multiplier scales the whole resource cost, including the weight and ore
                    // parts, not just the base.
                    totalCost = calculatedCost * distanceMultiplier;
                    breakdownParts.Add($"Dist ({distance:F0}m): x{distanceMultiplier:F2}");
                }
            }

            // Ensure total cost remains >= 0
            totalCost = Mathf.Max(0f, totalCost);

            costBreakdown = string.Join(", ", breakdownParts);
            return totalCost;
        }

        /// <summary>
        /// Reads energy including any recharge, subtracts the amount and writes the new energy with
        /// a fresh timestamp, so recharge accrued up to now is banked. The result floors at 0, so
        /// spending beyond the stored energy leaves 0 rather than a debt. An unseeded portal is
        /// seeded by GetCurrentEnergy first, then overwritten.
        /// </summary>
        public static void ConsumeEnergy(TeleportWorld portal, float amount, out float remainingEnergy)
        {
            remainingEnergy = 0f;
            if (portal == null)
            {
                return;
            }

            ZNetView nview = portal.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            GetCurrentEnergy(portal, out float currentEnergy, out float maxEnergy, out float rechargeRate);
            remainingEnergy = Mathf.Max(0f, currentEnergy - amount);

            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            double currentTimeSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            zdo.Set(Data.PortalDataManager.KeyEnergy, remainingEnergy);
            zdo.Set(Data.PortalDataManager.KeyEnergyTime, BitConverter.DoubleToInt64Bits(currentTimeSeconds));
        }

        public static float GetRechargeTimeRemaining(float currentEnergy, float targetCost, float rechargeRate)
        {
            // A rate at or near zero returns 0, meaning no known wait rather than an infinite one.
            // Otherwise, for example, current 30, cost 50 and rate 2 give 10 seconds.
            if (currentEnergy >= targetCost || rechargeRate <= 0.0001f)
            {
                return 0f;
            }

            return Mathf.Max(0f, (targetCost - currentEnergy) / rechargeRate);
        }

        /// <summary>
        /// Recomputes the parts of CalculateTeleportCost but keeps them separate to decide which
        /// one pushes the cost past maxEnergy. It uses the same conduit, weight, ore and distance
        /// rules.
        /// </summary>
        public static string GetExceedsCapacityReason(Player player, TeleportWorld portal, float maxEnergy, float? overrideDistance = null)
        {
            float baseCost = ModConfig.GetBaseCost(portal);
            if (IsConduitDiscountActive(portal, player, out _))
            {
                baseCost = 0f;
            }

            float weightCost = 0f;
            float oreCost = 0f;
            if (player != null && player.GetInventory() != null)
            {
                if (ModConfig.EnableWeightCostScaling.Value)
                {
                    weightCost = CalculateChargeableWeight(player.GetInventory()) * ModConfig.GetWeightCostFactor(portal);
                }

                if (ModConfig.EnableOreCostScaling.Value)
                {
                    float oreWeight = 0f;
                    foreach (var item in player.GetInventory().GetAllItems())
                    {
                        if (item.m_shared != null && !item.m_shared.m_teleportable)
                        {
                            oreWeight += item.GetWeight(-1);
                        }
                    }
                    oreCost = oreWeight * ModConfig.GetOreCostFactor(portal);
                }
            }

            float resourceCost = baseCost + weightCost + oreCost;

            float distanceMultiplier = 1.0f;
            if (ModConfig.EnableDistanceCostScaling.Value)
            {
                float distance = 0f;
                bool hasDistance = false;

                if (overrideDistance.HasValue)
                {
                    distance = overrideDistance.Value;
                    hasDistance = true;
                }
                else if (portal != null && Patches.TeleportPatch.TryGetTargetPortalDistance(portal, out float dist))
                {
                    distance = dist;
                    hasDistance = true;
                }

                float distBase = ModConfig.GetDistanceCostBase(portal);
                float distExponent = ModConfig.GetDistanceCostExponent(portal);

                if (hasDistance && distBase > 0.001f)
                {
                    distanceMultiplier = Mathf.Pow(Mathf.Max(0f, distance / distBase), distExponent);
                    distanceMultiplier = Mathf.Max(ModConfig.MinDistanceCostMultiplier.Value, distanceMultiplier);
                }
            }

            // The first test compares the resource cost without distance, and the second compares
            // the base cost alone times the distance multiplier.
            bool costExceedsMax = resourceCost > maxEnergy;
            bool distExceedsMax = baseCost * distanceMultiplier > maxEnergy;

            // When exactly one of the two tests exceeds the maximum, its own message is returned.
            if (costExceedsMax && !distExceedsMax)
            {
                return "Carrying too much";
            }
            if (distExceedsMax && !costExceedsMax)
            {
                return "Portal is too far away";
            }

            // Nuanced detection: calculate which part exceeds max and contributes to it
            if (distanceMultiplier > 1.8f && (weightCost + oreCost) <= baseCost)
            {
                return "Portal is too far away";
            }
            // For example, max 100, base 90, carried cost 200 and multiplier 1.15 exceed both ways
            // (290 and 103.5). 200 > 180 and 1.15 ≤ 1.2, so the load is blamed.
            if ((weightCost + oreCost) > baseCost * 2.0f && distanceMultiplier <= 1.2f)
            {
                return "Carrying too much";
            }

            // Used when neither heuristic decides, including when neither test exceeded the
            // maximum.
            return "Carrying too much or portal too far";
        }

        /// <summary>
        /// A non-positive deficit adds no sickness, and a negative seconds-per-energy setting is
        /// floored to 0. For example, a deficit of 20 at 1.5 seconds per energy gives 30 seconds.
        /// </summary>
        public static float CalculateOverdraftExtraSickness(float deficit)
        {
            if (deficit <= 0f)
            {
                return 0f;
            }

            return Mathf.Max(0f, deficit * ModConfig.OverdraftSicknessSecondsPerEnergy.Value);
        }
    }
}
