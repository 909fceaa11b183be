/*
 * Stand-in for the game itself: after the loader has started the plugin it creates the GUI front
 * layer, the network, the portal prefabs, the text dialog, Game and ObjectDB (whose Awake the
 * plugin patches) and a local player at the origin. Each frame sets the frame time and sends
 * Update to every active object: the world clock, the player's teleport and status effects, the
 * portals and the plugin's panel. The methods below are what the player's hands and eyes do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValleRex.XpandedPortal.Energy;
using Object = UnityEngine.Object;

namespace GameHost
{
    public sealed class World : IDisposable
    {
        public const float FrameSeconds = 0.1f;
        private static readonly int s_emissionColor = Shader.PropertyToID("_EmissionColor");
        private readonly List<BaseUnityPlugin> m_plugins;

        public World(string gameFolder)
        {
            m_plugins = PluginLoader.Load(gameFolder);

            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            foreach (bool stone in new[] { false, true })
            {
                GameObject prefab = BuildPortal(stone);
                prefab.SetActive(false);
                scene.m_prefabs.Add(prefab);
            }
            main.AddComponent<TextInput>();
            main.AddComponent<Game>();
            main.AddComponent<ObjectDB>();

            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
        }

        public Player Player { get; }

        /// <summary>
        /// The placed portals, in the order they were placed.
        /// </summary>
        public List<TeleportWorld> Portals => Object.FindObjectsOfType<TeleportWorld>().Where(p => p.GetComponent<ZNetView>() != null).ToList();

        public TeleportWorld FindPortal(uint id) => Portals.FirstOrDefault(p => p.GetComponent<ZNetView>().GetZDO().m_uid.ID == id);

        public void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
            {
                go.SendMessage("Update");
            }
        }

        public void Wait(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--)
            {
                Frame(FrameSeconds);
            }
        }

        public void PressKey(KeyCode key)
        {
            Input.SetKeyDown(key, true);
            Frame(FrameSeconds);
            Input.SetKeyDown(key, false);
        }

        /// <summary>
        /// Builds a portal at X, Z through the player's placement path; null when refused.
        /// </summary>
        public TeleportWorld PlacePortal(bool stone, float x, float z, string tag = null)
        {
            GameObject ghost = BuildPortal(stone);
            ghost.transform.position = new Vector3(x, 0f, z);
            Player.SetupPlacementGhost(ghost);
            Player.UpdatePlacementGhost(false);
            if (!Player.TryPlacePiece(ghost.GetComponent<Piece>()))
            {
                Object.Destroy(ghost);
                return null;
            }

            TeleportWorld portal = ghost.GetComponent<TeleportWorld>();
            if (tag != null)
            {
                portal.SetText(tag);
            }
            return portal;
        }

        /// <summary>
        /// Adds an item of a kind: material, ore, food, potion, ammo, weapon, armor or tool.
        /// </summary>
        public ItemDrop.ItemData Give(string name, float weight, string kind, bool teleportable = true)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_weight = weight;
            item.m_shared.m_teleportable = teleportable && kind != "ore";
            item.m_shared.m_itemType = kind switch
            {
                "material" or "ore" => ItemDrop.ItemData.ItemType.Material,
                "food" or "potion" => ItemDrop.ItemData.ItemType.Consumable,
                "ammo" => ItemDrop.ItemData.ItemType.Ammo,
                "weapon" => ItemDrop.ItemData.ItemType.OneHandedWeapon,
                "armor" => ItemDrop.ItemData.ItemType.Chest,
                "tool" => ItemDrop.ItemData.ItemType.Tool,
                _ => throw new ArgumentException($"unknown item kind '{kind}'")
            };
            item.m_shared.m_food = kind == "food" ? 20f : 0f;
            item.m_shared.m_useDurability = item.IsEquipable() && kind != "ammo";
            item.m_durability = item.m_shared.m_maxDurability;
            Player.GetInventory().AddItem(item);
            return item;
        }

        public ItemDrop.ItemData FindItem(string name) => Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);

        public void OpenTagDialog(TeleportWorld portal) => TextInput.instance.RequestText(portal, "Tag", 10);

        /// <summary>
        /// The window open on the GUI front layer: the parent of an active button.
        /// </summary>
        public GameObject OpenPanel => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Select(b => b.transform.parent.gameObject).FirstOrDefault(p => p.activeInHierarchy);

        /// <summary>
        /// Types into the open window's input field of that index (in the order they were made).
        /// </summary>
        public void SetPanelField(int index, string text) => OpenPanel.GetComponentsInChildren<InputField>()[index].text = text;

        public void SelectPanelOption(int option) => OpenPanel.GetComponentInChildren<Dropdown>().value = option;

        /// <summary>
        /// Clicks the open window's button of that index; a button that is not interactable does
        /// nothing.
        /// </summary>
        public bool ClickPanelButton(int index)
        {
            Button button = OpenPanel.GetComponentsInChildren<Button>()[index];
            if (button.interactable)
            {
                button.onClick.Invoke();
            }
            return button.interactable;
        }

        /// <summary>
        /// One line for each visible element of the open window, in order, without colour tags.
        /// </summary>
        public List<string> DescribePanel()
        {
            var lines = new List<string>();
            Transform panel = OpenPanel?.transform;
            for (int i = 0; panel != null && i < panel.childCount; i++)
            {
                GameObject child = panel.GetChild(i).gameObject;
                if (!child.activeSelf)
                {
                    continue;
                }
                if (child.GetComponent<InputField>() is InputField field)
                {
                    lines.Add($"  [input] {(field.text.Length > 0 ? field.text : "(" + field.placeholder.text + ")")}");
                }
                else if (child.GetComponent<Dropdown>() is Dropdown dropdown)
                {
                    lines.AddRange(dropdown.options.Select((o, n) => $"  [target {n}]{(n == dropdown.value ? "*" : " ")} {o.text}"));
                }
                else if (child.GetComponent<Button>() is Button button)
                {
                    lines.Add($"  [button] {button.GetComponentInChildren<Text>().text}{(button.interactable ? string.Empty : " (disabled)")}");
                }
                else if (child.GetComponent<Text>() is Text text && text.text.Length > 0)
                {
                    lines.AddRange(Regex.Replace(text.text, "<.*?>", string.Empty).Split('\n').Select(l => "  " + l));
                }
            }
            return lines;
        }

        public Color EmissionColor(TeleportWorld portal)
        {
            var block = new MaterialPropertyBlock();
            portal.m_model.GetPropertyBlock(block);
            return block.GetColor(s_emissionColor);
        }

        public string DescribePortal(TeleportWorld portal)
        {
            ZDO zdo = portal.GetComponent<ZNetView>().GetZDO();
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            EnergyManager.GetCurrentEnergy(portal, out float energy, out float maxEnergy, out _);
            return $"#{zdo.m_uid.ID} {portal.name} at {portal.transform.position} tag '{portal.GetText()}'"
                + $" password {(zdo.GetString("PortalTweaks_Password").Length > 0 ? "set" : "none")}"
                + $" -> {(target == ZDOID.None ? "none" : "#" + target.ID)} energy {energy:F1}/{maxEnergy:F0}"
                + $" vortex {(portal.m_target_found.activeSelf ? "shown" : "hidden")} glow {EmissionColor(portal)}";
        }

        public List<string> DescribeStatus()
        {
            var lines = new List<string>
            {
                $"position {Player.transform.position}{(Player.IsTeleporting() ? " (teleporting)" : string.Empty)}"
            };
            foreach (StatusEffect effect in Player.GetSEMan().GetStatusEffects())
            {
                string stats = effect is SE_Stats s
                    ? $" carry {s.m_addMaxCarryWeight:F0}, speed {s.m_speedModifier:+0.00;-0.00;0}, regen health x{s.m_healthRegenMultiplier:F2} stamina x{s.m_staminaRegenMultiplier:F2} eitr x{s.m_eitrRegenMultiplier:F2}"
                    : string.Empty;
                lines.Add($"effect {effect.m_name}: {effect.GetRemaningTime():F0}s left;{stats}");
            }
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems().Where(i => i.m_equipped))
            {
                lines.Add($"equipped {item.m_shared.m_name}: durability {item.m_durability:F0}/{item.GetMaxDurability():F0}");
            }
            lines.AddRange(Player.m_messages.Skip(Math.Max(0, Player.m_messages.Count - 3)).Select(m => "message: " + m));
            return lines;
        }

        public void Dispose()
        {
            PluginLoader.Unload(m_plugins);
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true))
            {
                Object.Destroy(go);
            }
        }

        /// <summary>
        /// A portal as its prefab holds it: the piece, the portal with its model and its vortex.
        /// </summary>
        private static GameObject BuildPortal(bool stone)
        {
            var portal = new GameObject(stone ? "portal_stone" : "portal_wood");
            portal.AddComponent<Piece>();
            TeleportWorld teleport = portal.AddComponent<TeleportWorld>();
            teleport.m_allowAllItems = stone;

            var model = new GameObject("model");
            model.transform.SetParent(portal.transform);
            teleport.m_model = model.AddComponent<Renderer>();

            teleport.m_target_found = new GameObject("TargetFound");
            teleport.m_target_found.transform.SetParent(portal.transform);
            teleport.m_target_found.SetActive(false);
            return portal;
        }
    }
}
