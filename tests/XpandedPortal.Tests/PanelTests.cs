/*
 * Drives the plugin's panel that opens in place of the game's tag dialog. Field 0 is the tag,
 * field 1 the portal's own password and field 2 the password for the chosen target; option 1 picks
 * the target, and buttons 0 and 1 save and cancel. Saving writes the tag, passwords and connection
 * into the portal's ZDO, and turning off EnableTargetSelectionUI hands tagging and tag linking
 * back to the game.
 */
using Jotunn.Managers;
using UnityEngine;
using ValleRex.XpandedPortal.Configuration;
using ValleRex.XpandedPortal.Data;
using Xunit;

namespace XpandedPortal.Tests
{
    public class PanelTests : GameTest
    {
        [Fact]
        public void ThePanelReplacesTheTagDialogAndSaveWritesThePortalData()
        {
            Start();
            ModConfig.EnablePasswordSystem.Value = true;
            TeleportWorld from = World.PlacePortal(false, 0f, 0f, "a");
            TeleportWorld to = World.PlacePortal(false, 800f, 0f, "b");
            World.OpenTagDialog(to);
            Assert.False(TextInput.instance.IsVisible());
            // Gives the target b the password the first portal must then supply.
            World.SetPanelField(1, "pw");
            World.ClickPanelButton(0);

            World.OpenTagDialog(from);
            // The spaces are trimmed on save, as the later check for "gate" shows.
            World.SetPanelField(0, " gate ");
            World.SetPanelField(1, "mine");
            World.SelectPanelOption(1);
            World.SetPanelField(2, "wrong");
            // A wrong outbound password makes save return false; the right one saves and closes
            // the panel.
            Assert.False(World.ClickPanelButton(0));
            World.SetPanelField(2, "pw");
            Assert.True(World.ClickPanelButton(0));
            Assert.Null(World.OpenPanel);

            ZDO zdo = from.GetComponent<ZNetView>().GetZDO();
            Assert.Equal("gate", from.GetText());
            Assert.Equal("mine", zdo.GetString(PortalDataManager.KeyPassword));
            Assert.Equal("pw", zdo.GetString(PortalDataManager.KeyOutboundPassword));
            Assert.Equal(to.GetComponent<ZNetView>().GetZDO().m_uid, zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        }

        [Fact]
        public void CancelAndEscapeWriteNothing()
        {
            Start();
            TeleportWorld portal = World.PlacePortal(false, 0f, 0f, "a");

            World.OpenTagDialog(portal);
            // Input is blocked while the panel is open and released by both ways of closing it.
            Assert.True(GUIManager.InputBlocked);
            World.SetPanelField(0, "changed");
            World.ClickPanelButton(1);
            Assert.Null(World.OpenPanel);
            World.OpenTagDialog(portal);
            World.SetPanelField(0, "changed");
            World.PressKey(KeyCode.Escape);
            Assert.Null(World.OpenPanel);

            Assert.Equal("a", portal.GetText());
            Assert.False(GUIManager.InputBlocked);
        }

        [Fact]
        public void TheGameConnectsPortalsByTagOnlyWhileTheTargetUiIsOff()
        {
            Start();
            TeleportWorld portal = World.PlacePortal(false, 0f, 0f, "same");
            World.PlacePortal(false, 500f, 0f, "same");
            // Two portals with the same tag stay unlinked by the game's connection pass while the
            // target UI is on.
            Game.instance.ConnectPortals();
            Assert.False(portal.TargetFound());

            ModConfig.EnableTargetSelectionUI.Value = false;
            Game.instance.ConnectPortals();
            Assert.True(portal.TargetFound());
            World.OpenTagDialog(portal);
            Assert.Null(World.OpenPanel);
            Assert.True(TextInput.instance.IsVisible());
        }
    }
}
