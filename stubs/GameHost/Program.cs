/*
 * Stand-in for the game and BepInEx's loader, run from a console: starts the plugin from the game
 * folder given (default: the current directory, holding BepInEx/config and BepInEx/plugins), then
 * reads one command a line from standard input and prints what the game shows. "help" lists them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using XpandedPortal;

namespace GameHost
{
    public static class Program
    {
        private const string Help = @"portal wood|stone X Z [tag]   place a portal
portals                       list the portals
goto X Z                      move the player
give NAME WEIGHT TYPE [noteleport]   TYPE: material ore food potion ammo weapon armor tool
equip NAME | drop NAME | inv  the inventory
hover ID | use ID | enter ID  look at, interact with (E), walk into a portal
panel | set tag|password|outpass TEXT | target N | save | cancel | escape   the open window
connect                       let the game connect portals by tag
wait SECONDS                  let time pass in frames of 0.1 s
status | sync | asset NAME | quit";

        public static int Main(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string gameFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            using var world = new World(gameFolder);
            Console.WriteLine("Game started in " + gameFolder + ". Type help for commands.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (Console.IsInputRedirected)
                {
                    Console.WriteLine("> " + line.Trim());
                }
                if (words[0] == "quit")
                {
                    break;
                }
                try
                {
                    Run(world, words);
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
                {
                    Console.WriteLine("usage: " + ex.Message);
                }
            }
            return 0;
        }

        private static void Run(World world, string[] w)
        {
            string rest = string.Join(" ", w.Skip(2));
            switch (w[0])
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "portal":
                    TeleportWorld placed = world.PlacePortal(w[1] == "stone", float.Parse(w[2]), float.Parse(w[3]), w.Length > 4 ? string.Join(" ", w.Skip(4)) : null);
                    Console.WriteLine(placed == null ? "not placed" : "placed " + world.DescribePortal(placed));
                    break;
                case "portals":
                    world.Portals.ForEach(p => Console.WriteLine(world.DescribePortal(p)));
                    break;
                case "goto":
                    world.Player.transform.position = new Vector3(float.Parse(w[1]), 0f, float.Parse(w[2]));
                    Console.WriteLine("player at " + world.Player.transform.position);
                    break;
                case "give":
                    world.Give(w[1], float.Parse(w[2]), w[3], !w.Contains("noteleport"));
                    Console.WriteLine($"got {w[1]}");
                    break;
                case "equip":
                    Item(world, w[1]).m_equipped = true;
                    Console.WriteLine($"equipped {w[1]}");
                    break;
                case "drop":
                    world.Player.GetInventory().RemoveItem(Item(world, w[1]));
                    Console.WriteLine($"dropped {w[1]}");
                    break;
                case "inv":
                    foreach (ItemDrop.ItemData i in world.Player.GetInventory().GetAllItems())
                    {
                        Console.WriteLine($"{i.m_shared.m_name}: {i.m_shared.m_itemType}, weight {i.GetWeight():F1}, {(i.m_shared.m_teleportable ? "teleportable" : "not teleportable")}"
                            + $"{(i.m_shared.m_useDurability ? $", durability {i.m_durability:F0}/{i.GetMaxDurability():F0}" : string.Empty)}{(i.m_equipped ? ", equipped" : string.Empty)}");
                    }
                    Console.WriteLine($"total weight {world.Player.GetInventory().GetTotalWeight():F1}");
                    break;
                case "hover":
                    Console.WriteLine(Portal(world, w[1]).GetHoverText());
                    break;
                case "use":
                    world.OpenTagDialog(Portal(world, w[1]));
                    ShowWindow(world);
                    break;
                case "panel":
                    ShowWindow(world);
                    break;
                case "set" when world.OpenPanel == null && TextInput.instance.IsVisible():
                    TextInput.instance.OnEnter(rest);
                    Console.WriteLine("tag set");
                    break;
                case "set" or "target" or "save" or "cancel" when world.OpenPanel == null:
                    ShowWindow(world);
                    break;
                case "set":
                    world.SetPanelField(Array.IndexOf(new[] { "tag", "password", "outpass" }, w[1]), rest);
                    ShowWindow(world);
                    break;
                case "target":
                    world.SelectPanelOption(int.Parse(w[1]));
                    ShowWindow(world);
                    break;
                case "save":
                case "cancel":
                    Console.WriteLine(world.ClickPanelButton(w[0] == "save" ? 0 : 1) ? w[0] + " clicked" : w[0] + " is disabled");
                    ShowWindow(world);
                    break;
                case "escape":
                    world.PressKey(KeyCode.Escape);
                    ShowWindow(world);
                    break;
                case "connect":
                    Game.instance.ConnectPortals();
                    world.Portals.ForEach(p => Console.WriteLine(world.DescribePortal(p)));
                    break;
                case "enter":
                    Portal(world, w[1]).Teleport(world.Player);
                    Console.WriteLine(world.Player.IsTeleporting() ? "teleporting..." : "not teleporting");
                    break;
                case "wait":
                    world.Wait(float.Parse(w[1]));
                    Console.WriteLine($"{w[1]} s passed; player at {world.Player.transform.position}{(world.Player.IsTeleporting() ? " (teleporting)" : string.Empty)}");
                    break;
                case "status":
                    world.DescribeStatus().ForEach(Console.WriteLine);
                    break;
                case "sync":
                    SynchronizationManager.ApplyServerConfiguration(false);
                    break;
                case "asset":
                    Sprite sprite = PortalAssetLoader.LoadSprite(w[1]);
                    Console.WriteLine(sprite == null ? $"no asset '{w[1]}' found" : $"sprite '{sprite.name}' {sprite.texture.width}x{sprite.texture.height}");
                    break;
                default:
                    Console.WriteLine("unknown command; type help");
                    break;
            }
        }

        private static ItemDrop.ItemData Item(World world, string name) => world.FindItem(name) ?? throw new ArgumentException($"no item '{name}'");

        private static TeleportWorld Portal(World world, string id) => world.FindPortal(uint.Parse(id)) ?? throw new ArgumentException($"no portal #{id}");

        private static void ShowWindow(World world)
        {
            if (world.OpenPanel != null)
            {
                Console.WriteLine("[window]");
                world.DescribePanel().ForEach(Console.WriteLine);
            }
            else if (TextInput.instance.IsVisible())
            {
                Console.WriteLine($"[tag dialog: {TextInput.instance.Topic}] type: set tag TEXT");
            }
            else
            {
                Console.WriteLine("[no window open]");
            }
        }
    }
}
