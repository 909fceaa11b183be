/*
 * Stand-in for the game's world objects that the plugin patches: Game, ObjectDB, TextInput, Piece
 * and TeleportWorld. Each patched method carries NoInlining and does the game's plain work:
 * ConnectPortals pairs unconnected portals that share a tag, RequestText opens the plain tag
 * dialog, and Teleport sends the player to the connected portal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

public class Game : MonoBehaviour
{
    public static Game instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    /// <summary>
    /// Connects each unconnected portal to another unconnected one with the same tag, both ways.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO portal in portals)
        {
            if (portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
            {
                continue;
            }
            string tag = portal.GetString(ZDOVars.s_tag);
            ZDO other = portals.Find(p => p != portal && p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None && p.GetString(ZDOVars.s_tag) == tag);
            if (other != null)
            {
                portal.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
                other.SetConnection(ZDOExtraData.ConnectionType.Portal, portal.m_uid);
            }
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    private int m_charLimit;

    public string Topic { get; private set; }

    private void Awake() => instance = this;

    /// <summary>
    /// Opens the plain text dialog for the receiver; OnEnter closes it with the typed text.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        Topic = topic;
        m_charLimit = charLimit;
    }

    public bool IsVisible() => m_queuedSign != null;

    public void OnEnter(string text)
    {
        m_queuedSign?.SetText(text.Substring(0, Math.Min(text.Length, m_charLimit)));
        m_queuedSign = null;
    }
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;

    public bool InvalidPlacementHighlight { get; private set; }

    public void SetInvalidPlacementHeightlight(bool enabled) => InvalidPlacementHighlight = enabled;
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public bool m_allowAllItems;
    public GameObject m_target_found;
    public Renderer m_model;
    public Color m_colorUnconnected = new Color(0.1f, 0.1f, 0.1f);
    public Color m_colorTargetfound = new Color(1f, 0.55f, 0.1f);
    public float m_exitDistance = 1f;

    /// <summary>
    /// Absent until the portal is placed.
    /// </summary>
    private ZNetView m_nview => GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => UpdatePortal();

    /// <summary>
    /// Shows the vortex while a target is found.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        if (m_nview != null && m_target_found != null)
        {
            m_target_found.SetActive(TargetFound());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound()
    {
        ZDO zdo = m_nview?.GetZDO();
        if (zdo == null)
        {
            return false;
        }
        ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return target != ZDOID.None && ZDOMan.instance.GetZDO(target) != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => $"Portal \"{GetText()}\"\n[E] Set tag";

    /// <summary>
    /// Starts the player's teleport to just in front of the connected portal.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!TargetFound())
        {
            player.Message(MessageHud.MessageType.Center, "The portal is not connected");
            return;
        }
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "Some of your items can't pass through the portal");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        player.TeleportTo(target.GetPosition() + new Vector3(0f, 0f, m_exitDistance));
    }

    public string GetText() => m_nview?.GetZDO().GetString(ZDOVars.s_tag) ?? string.Empty;

    public void SetText(string text) => m_nview?.GetZDO().Set(ZDOVars.s_tag, text);
}
