using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValleRex.XpandedPortal.Data
{
    /// <summary>
    /// Represents discrete portal metadata for UI handling.
    /// </summary>
    public class PortalInfo
    {
        public ZDOID Id { get; set; }
        public string Tag { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public Vector3 Position { get; set; }
        public ZDOID OutboundTarget { get; set; } = ZDOID.None;
        public string OutboundPassword { get; set; } = string.Empty;

        public string DisplayName => !string.IsNullOrEmpty(Tag)
            ? Tag
            : $"[Unnamed Portal] ({Id})";
    }

    public static class PortalDataManager
    {
        // ZDO Key Names for portal metadata
        public const string KeyPassword = "PortalTweaks_Password";
        public const string KeyOutboundTarget = "PortalTweaks_OutboundTarget";
        public const string KeyOutboundPassword = "PortalTweaks_OutboundPassword";

        // ZDO Key for tracking individual portal battery energy & time states
        public const string KeyEnergy = "PortalTweaks_Energy";
        public const string KeyEnergyTime = "PortalTweaks_EnergyTime";
        // Shared conduit energy state
        public const string KeyConduitPlayer = "PortalTweaks_ConduitPlayer";
        public const string KeyConduitTime = "PortalTweaks_ConduitTime";
        public const string KeyConduitTarget = "PortalTweaks_ConduitTarget";

        /// <summary>
        /// Retrieves portal metadata from a ZDO object.
        /// </summary>
        public static PortalInfo? FromZDO(ZDO zdo)
        {
            if (zdo == null || zdo.m_uid == ZDOID.None)
            {
                return null;
            }

            return new PortalInfo
            {
                Id = zdo.m_uid,
                Tag = zdo.GetString(ZDOVars.s_tag, string.Empty),
                Password = zdo.GetString(KeyPassword, string.Empty),
                Position = zdo.GetPosition(),
                OutboundTarget = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal),
                OutboundPassword = zdo.GetString(KeyOutboundPassword, string.Empty)
            };
        }

        /// <summary>
        /// Enumerates all active Portals instantiated in the world using ZDOMan queries.
        /// </summary>
        public static List<PortalInfo> GetAllPortals(ZDOID excludeId = default)
        {
            List<PortalInfo> portals = new List<PortalInfo>();
            if (ZDOMan.instance == null)
            {
                return portals;
            }

            List<ZDO> zdos = ZDOMan.instance.GetPortalList();
            if (zdos == null)
            {
                return portals;
            }

            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || zdo.m_uid == ZDOID.None || zdo.m_uid == excludeId)
                {
                    continue;
                }

                PortalInfo info = FromZDO(zdo);
                if (info != null)
                {
                    portals.Add(info);
                }
            }

            // Sort by tag name for clean UI presentation
            portals.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
            return portals;
        }

        /// <summary>
        /// Saves tags and passwords state to a network-synced ZNetView and ZDO.
        /// </summary>
        public static void SavePortal(TeleportWorld portal, string tag, string password, ZDOID outboundTarget, string outboundPassword, bool updateTarget)
        {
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

            // Save Tag using Valheim's standard s_tag
            if (tag != portal.GetText())
            {
                portal.SetText(tag);
            }

            // Save Password
            zdo.Set(KeyPassword, password ?? string.Empty);

            // Save outbound target and password only if explicitly requested
            if (updateTarget)
            {
                zdo.Set(KeyOutboundPassword, outboundPassword ?? string.Empty);
                zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, outboundTarget);
            }
        }

        /// <summary>
        /// Compares a source password vs the destination portal's password.
        /// </summary>
        public static bool ValidatePasswordMatch(string targetPortalPassword, string suppliedOutboundPassword, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrEmpty(targetPortalPassword))
            {
                return true;
            }

            if (targetPortalPassword == suppliedOutboundPassword)
            {
                return true;
            }

            error = "Password mismatch: incorrect password for destination.";
            return false;
        }
    }
}
