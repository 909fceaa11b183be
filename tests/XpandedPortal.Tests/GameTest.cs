/*
 * Gives each test its own temporary game folder, starts the host World there on request, and
 * offers helpers that act as a player would. xUnit builds one instance per test and disposes it
 * afterwards, so every test gets a fresh folder and World; parallel runs are turned off because
 * ModConfig and the scene are static and shared.
 */
using System;
using System.IO;
using System.Linq;
using GameHost;
using UnityEngine;
using ValleRex.XpandedPortal.Energy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XpandedPortal.Tests
{
    /// <summary>
    /// Starts the game host with the plugin in a temporary game folder, and helps with what a
    /// player does there.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string GameFolder = Directory.CreateTempSubdirectory("xpandedportal-").FullName;

        protected World World { get; private set; }

        protected Player Player => World.Player;

        protected string ConfigFolder => Path.Combine(GameFolder, "BepInEx", "config");

        protected string CurrentFile => Path.Combine(ConfigFolder, "com.vallerex.xpandedportal.cfg");

        protected string LastMessage => Player.m_messages.LastOrDefault();

        protected World Start()
        {
            // LoadTests writes a legacy config before calling this, since the World reads the
            // config folder as it starts.
            World = new World(GameFolder);
            return World;
        }

        /// <summary>
        /// Places a portal at x and one at the given distance east of it, and routes the first to the
        /// second through its configuration panel.
        /// </summary>
        protected TeleportWorld[] Pair(float distance, bool stone = false, float x = 0f)
        {
            TeleportWorld from = World.PlacePortal(stone, x, 0f, "from");
            TeleportWorld to = World.PlacePortal(stone, x + distance, 0f, "to");
            // Option 1 and button 0 pick the target and save, which PanelTests shows linking the
            // first portal to the second.
            World.OpenTagDialog(from);
            World.SelectPanelOption(1);
            World.ClickPanelButton(0);
            return new[] { from, to };
        }

        protected static float Energy(TeleportWorld portal)
        {
            EnergyManager.GetCurrentEnergy(portal, out float energy, out _, out _);
            return energy;
        }

        /// <summary>
        /// A refusal must start no teleport, leave the given message last and take no energy.
        /// </summary>
        protected void AssertRefused(TeleportWorld portal, string message)
        {
            float before = Energy(portal);
            portal.Teleport(Player);
            Assert.False(Player.IsTeleporting());
            Assert.Contains(message, LastMessage);
            Assert.Equal(before, Energy(portal));
        }

        protected void TeleportAndArrive(TeleportWorld portal)
        {
            portal.Teleport(Player);
            Assert.True(Player.IsTeleporting(), LastMessage);
            // The extra 0.2 s makes sure the arrival has happened before the check.
            World.Wait(Player.TeleportLoadSeconds + 0.2f);
            Assert.False(Player.IsTeleporting());
        }

        protected float SicknessLeft()
        {
            ValleRex.XpandedPortal.StatusEffects.TeleportSicknessManager.HasSickness(Player, out float left);
            return left;
        }

        public void Dispose()
        {
            // World is null when a test never called Start; it is disposed before its folder is
            // deleted.
            World?.Dispose();
            Directory.Delete(GameFolder, true);
        }
    }
}
