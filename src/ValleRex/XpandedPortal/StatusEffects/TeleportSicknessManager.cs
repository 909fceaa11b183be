using System;
using System.Collections.Generic;
using ValleRex.XpandedPortal.Configuration;
using UnityEngine;

namespace ValleRex.XpandedPortal.StatusEffects
{
    /// <summary>
    /// Status effect with constructor-based configuration.
    /// Extends SE_Stats instead of StatusEffect.
    /// </summary>
    public class SE_TeleportSickness : SE_Stats
    {
        public const string EffectName = "SE_TeleportSickness";
        /// <summary>
        /// Stable hash used to look the effect up in SEMan. It must stay derived from EffectName.
        /// </summary>
        public static readonly int EffectHash = EffectName.GetStableHashCode();

        public SE_TeleportSickness()
        {
            name = EffectName;
            m_name = "Teleport Sickness";
            m_tooltip = "Suffering from spatial displacement disorientation.";
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            // Modifiers are applied after base setup, from the current settings each time the
            // effect starts.
            ApplyConfigModifiers();
        }

        public void ApplyConfigModifiers()
        {
            // Negated so the setting reads as a reduction. Negative settings count as 0, so this
            // can never add carry weight.
            m_addMaxCarryWeight = -Mathf.Max(0f, ModConfig.SicknessCarryWeightReduction.Value);

            // Convert percent (100 = no slow) to modifier -1..0
            float speedPercent = Mathf.Clamp(ModConfig.SicknessMovementSpeed.Value, 0f, 100f);
            // Example: 100 gives 0 (no slow), 60 gives -0.4, and 0 gives -1.
            m_speedModifier = (speedPercent / 100f) - 1f;

            // Example: 50 gives a 0.5 regen multiplier. Values outside 0..100 are clamped first.
            m_healthRegenMultiplier = Mathf.Clamp(ModConfig.SicknessHealthRegen.Value, 0f, 100f) / 100f;
            m_staminaRegenMultiplier = Mathf.Clamp(ModConfig.SicknessStaminaRegen.Value, 0f, 100f) / 100f;
            m_eitrRegenMultiplier = Mathf.Clamp(ModConfig.SicknessEitrRegen.Value, 0f, 100f) / 100f;
        }

        public override string GetTooltipString()
        {
            List<string> lines = new List<string>();

            if (ModConfig.SicknessBlockTeleport.Value)
            {
                lines.Add("<color=#ff6060>Unable to use portals</color>");
            }

            if (ModConfig.SicknessCarryWeightReduction.Value > 0f)
            {
                lines.Add($"Carry weight: -{ModConfig.SicknessCarryWeightReduction.Value:F0}");
            }

            if (ModConfig.SicknessMovementSpeed.Value < 100f)
            {
                lines.Add($"Movement speed: {ModConfig.SicknessMovementSpeed.Value:F0}%");
            }

            if (ModConfig.SicknessHealthRegen.Value < 100f)
            {
                lines.Add($"Health regen: {ModConfig.SicknessHealthRegen.Value:F0}%");
            }

            if (ModConfig.SicknessStaminaRegen.Value < 100f)
            {
                lines.Add($"Stamina regen: {ModConfig.SicknessStaminaRegen.Value:F0}%");
            }

            if (ModConfig.SicknessEitrRegen.Value < 100f)
            {
                lines.Add($"Eitr regen: {ModConfig.SicknessEitrRegen.Value:F0}%");
            }

            return string.Join("\n", lines);
        }

        public override string GetIconText()
        {
            float remaining = GetRemaningTime();
            // Written as !(remaining > 0) so a NaN remaining time also shows no text.
            if (!(remaining > 0f))
            {
                return "";
            }

            return remaining.ToString("F0") + "s";
        }
    }

    /// <summary>
    /// Centralized manager for teleport sickness status effect.
    /// Handles pending sickness, application, durability loss, and portal blocking.
    /// </summary>
    public static class TeleportSicknessManager
    {
        private struct PendingSicknessData
        {
            /// <summary>
            /// Distance passed in by the caller. CalculateDuration treats zero or negative values
            /// as a base-duration jump.
            /// </summary>
            public float JumpDistance;
            public bool IsStonePortal;
            public float OverdraftExtraSeconds;
        }

        private static readonly Dictionary<long, PendingSicknessData> _pendingSickness = new Dictionary<long, PendingSicknessData>();
        private static SE_TeleportSickness _templateEffect;

        /// <summary>
        /// Schedule sickness to be applied after teleport (when player arrives at destination).
        /// </summary>
        /// <param name="player">The player teleporting</param>
        /// <param name="jumpDist">Distance of teleport</param>
        /// <param name="isStonePortal">Whether this is a stone portal</param>
        /// <param name="overdraftExtraSeconds">Additional sickness duration from overdraft teleport</param>
        public static void SchedulePendingSickness(Player player, float jumpDist, bool isStonePortal = false, float overdraftExtraSeconds = 0f)
        {
            if (player == null)
            {
                return;
            }
            // Keyed by player ID. A second schedule before arrival replaces the first rather than
            // stacking with it.
            _pendingSickness[player.GetPlayerID()] = new PendingSicknessData
            {
                JumpDistance = jumpDist,
                IsStonePortal = isStonePortal,
                OverdraftExtraSeconds = overdraftExtraSeconds
            };
        }

        /// <summary>
        /// Clear pending sickness without applying (e.g., on teleport failure).
        /// </summary>
        public static void ClearPendingSickness(Player player)
        {
            if (player == null)
            {
                return;
            }
            _pendingSickness.Remove(player.GetPlayerID());
        }

        /// <summary>
        /// Apply pending sickness to player (called after teleport on target side).
        /// </summary>
        /// <param name="player">The player to apply sickness to</param>
        public static void ApplyPendingSickness(Player player)
        {
            if (player == null)
            {
                return;
            }

            long playerID = player.GetPlayerID();
            if (!_pendingSickness.TryGetValue(playerID, out PendingSicknessData data))
            {
                return;
            }

            // Remove the entry before applying anything, so a repeated call for the same arrival
            // finds nothing and applies no second penalty.
            _pendingSickness.Remove(playerID);

            // Apply durability loss only if sickness is enabled
            if (ModConfig.EnableTeleportSickness.Value)
            {
                ApplyDurabilityLoss(player, data.IsStonePortal);
            }

            // Calculate status effect duration only if sickness is enabled
            float baseDuration = 0f;
            if (ModConfig.EnableTeleportSickness.Value)
            {
                baseDuration = CalculateDuration(data.JumpDistance, data.IsStonePortal);
            }

            // Overdraft time is added even when sickness is disabled. An overdraft teleport can
            // therefore still make the player sick.
            float totalDuration = baseDuration + data.OverdraftExtraSeconds;

            if (totalDuration > 0.001f)
            {
                ApplySickness(player, totalDuration);

                if (data.OverdraftExtraSeconds > 0.001f)
                {
                    // Shown only when the total duration is positive and overdraft added to it.
                    player.Message(MessageHud.MessageType.Center, $"Teleported via overdraft! Sickness extended (+{data.OverdraftExtraSeconds:F0}s)");
                }
            }
        }

        /// <summary>
        /// Calculate sickness duration based on teleport distance.
        /// Uses: duration = baseDuration * (distance / baseDistance) ^ exponent
        /// </summary>
        /// <param name="distance">Teleport distance in meters</param>
        /// <param name="isStonePortal">True if this is a stone portal (uses separate config)</param>
        /// <returns>Duration in seconds</returns>
        public static float CalculateDuration(float distance, bool isStonePortal = false)
        {
            float baseDuration = ModConfig.GetSicknessBaseDuration(isStonePortal);
            // A base duration of zero or less turns off distance scaling completely, so even long
            // jumps give 0 here.
            if (baseDuration <= 0.001f)
            {
                return 0f;
            }

            float baseDistance = ModConfig.SicknessBaseDistance.Value;
            float exponent = ModConfig.SicknessDurationExponent.Value;

            // A zero or negative distance or base distance falls back to the flat base duration.
            // This also avoids dividing by zero.
            if (distance <= 0 || baseDistance <= 0.001f)
            {
                return baseDuration;
            }

            float distanceFactor = Mathf.Max(0f, distance / baseDistance);
            // Example: base 60s, distance 2000, base distance 1000 and exponent 0.5 give 60 *
            // 2^0.5, about 84.9s. An exponent of 0 makes every jump last the base duration.
            float duration = baseDuration * Mathf.Pow(distanceFactor, exponent);

            return Mathf.Max(0f, duration);
        }

        /// <summary>
        /// Apply durability loss to all equipped and inventory items.
        /// </summary>
        /// <param name="player">The player</param>
        /// <param name="isStonePortal">True if this is a stone portal (uses separate config)</param>
        public static void ApplyDurabilityLoss(Player player, bool isStonePortal = false)
        {
            if (player == null || player.GetInventory() == null)
            {
                return;
            }

            float lossPercent = Mathf.Clamp(ModConfig.GetSicknessDurabilityLossPercent(isStonePortal), 0f, 100f);

            if (lossPercent <= 0.001f)
            {
                return;
            }

            float lossMultiplier = lossPercent / 100f;

            var items = player.GetInventory().GetAllItems();
            foreach (var item in items)
            {
                if (item?.m_shared != null && item.m_shared.m_useDurability)
                {
                    // Loss is a share of maximum durability, not current durability. Example: 10%
                    // on a 200-durability item removes 20 each jump. Durability is floored at 0.
                    float damage = item.GetMaxDurability() * lossMultiplier;
                    item.m_durability = Mathf.Max(0f, item.m_durability - damage);
                }
            }
        }

        /// <summary>
        /// Get sickness icon. Tries to use portal piece icon, falls back to Frost status effect icon.
        /// </summary>
        public static Sprite GetSicknessIcon()
        {
            // Try to get portal icon from piece prefab
            if (ZNetScene.instance != null)
            {
                GameObject portalPrefab = ZNetScene.instance.GetPrefab("portal_wood");
                if (portalPrefab != null)
                {
                    Piece piece = portalPrefab.GetComponent<Piece>();
                    if (piece != null && piece.m_icon != null)
                    {
                        return piece.m_icon;
                    }
                }
            }

            // Fallback: try to get icon from existing "Frost" status effect
            if (ObjectDB.instance != null)
            {
                StatusEffect frost = ObjectDB.instance.GetStatusEffect("Frost".GetStableHashCode());
                if (frost != null && frost.m_icon != null)
                {
                    return frost.m_icon;
                }
            }

            return null;
        }

        /// <summary>
        /// Get or create the template status effect.
        /// </summary>
        public static SE_TeleportSickness GetOrCreateTemplate()
        {
            if (_templateEffect == null)
            {
                // Created lazily once and reused. It persists across calls as a static field.
                _templateEffect = ScriptableObject.CreateInstance<SE_TeleportSickness>();
                _templateEffect.name = SE_TeleportSickness.EffectName;
                _templateEffect.m_name = "Teleport Sickness";
                _templateEffect.m_icon = GetSicknessIcon();
            }
            // Retried on every call, because ZNetScene or ObjectDB may not exist yet when the
            // template is first created.
            if (_templateEffect.m_icon == null)
            {
                _templateEffect.m_icon = GetSicknessIcon();
            }
            return _templateEffect;
        }

        /// <summary>
        /// Apply or refresh teleport sickness status effect.
        /// Extends duration to max of current remaining and new duration.
        /// </summary>
        /// <param name="player">The player</param>
        /// <param name="duration">Duration in seconds</param>
        public static void ApplySickness(Player player, float duration)
        {
            if (player == null || duration <= 0.001f)
            {
                return;
            }

            SEMan seMan = player.GetSEMan();
            if (seMan == null)
            {
                return;
            }

            SE_TeleportSickness existing = seMan.GetStatusEffect(SE_TeleportSickness.EffectHash) as SE_TeleportSickness;
            if (existing != null)
            {
                // Refresh existing effect
                existing.ApplyConfigModifiers();
                // Read the remaining time before ResetTime. The timer then restarts with m_ttl as
                // the full span, so the effect never gets shorter. Example: 20s remaining and a
                // new 15s jump gives 20s; 20s remaining and a new 40s jump gives 40s.
                existing.m_ttl = Mathf.Max(existing.GetRemaningTime(), duration);
                existing.ResetTime();
                return;
            }

            // Create new effect from template
            SE_TeleportSickness template = GetOrCreateTemplate();
            // The template is one shared instance that every call changes. Its modifiers and m_ttl
            // must be set right before AddStatusEffect so they match this application.
            template.ApplyConfigModifiers();
            template.m_ttl = duration;

            seMan.AddStatusEffect(template, resetTime: true);
        }

        /// <summary>
        /// Check if player has sickness and get remaining time.
        /// </summary>
        /// <param name="player">The player to check</param>
        /// <param name="remainingSeconds">Output parameter for remaining seconds</param>
        /// <returns>True if player has sickness, false otherwise</returns>
        public static bool HasSickness(Player player, out float remainingSeconds)
        {
            remainingSeconds = 0f;
            if (player == null)
            {
                return false;
            }

            SEMan seMan = player.GetSEMan();
            if (seMan == null || !seMan.HaveStatusEffect(SE_TeleportSickness.EffectHash))
            {
                return false;
            }

            StatusEffect existing = seMan.GetStatusEffect(SE_TeleportSickness.EffectHash);
            if (existing != null)
            {
                remainingSeconds = Mathf.Max(0f, existing.GetRemaningTime());
                // An effect that is present but has 0.001s or less left counts as no sickness.
                return remainingSeconds > 0.001f;
            }
            return false;
        }
    }
}
