/*
 * Checks the toggle key. Pressing Y turns the plug-in off, writes IsOn = false to the settings
 * file and shows the message, after which a hit starts no chain. With any of nine game panels
 * open, the same press changes nothing.
 */
using System;
using System.IO;
using OreExcavation.Example;
using UnityEngine;
using Xunit;

namespace OreExcavation.Tests
{
    public class ToggleTests : PluginTest
    {
        [Fact]
        public void ToggleKey_TurnsOffSavesAndShowsTheMessage_ThenAHitStartsNoChain()
        {
            Deposit vein = Host.BuildVein(4);
            Engine.PressKey(KeyCode.Y);
            Engine.RunFrame();

            Assert.Contains("[HUD Center] Ore Excavation: OFF", Output.ToString());
            // The stub's Value setter never writes the file, so this line shows the plug-in saves
            // the setting itself.
            Assert.Contains("IsOn = false", File.ReadAllText(ConfigFile));
            BreakNearest(vein);
            Assert.Equal(3, vein.PiecesLeft);
        }

        [Fact]
        public void ToggleKey_DoesNothingWhileAUiIsOpen()
        {
            Action<bool>[] panels =
            {
                open => Minimap.m_open = open,
                open => global::Console.m_visible = open,
                open => TextInput.m_visible = open,
                open => StoreGui.m_visible = open,
                open => InventoryGui.m_visible = open,
                open => Menu.m_visible = open,
                open => ZNet.instance.m_inPasswordDialog = open,
                open => (Chat.instance = new Chat()).m_hasFocus = open,
                open => (TextViewer.instance = new TextViewer()).m_visible = open,
            };
            // Each panel is closed again before the check, so only one panel is open for each
            // press.
            foreach (Action<bool> panel in panels)
            {
                panel(true);
                Engine.PressKey(KeyCode.Y);
                Engine.RunFrame();
                panel(false);
                Assert.True(OreExcavationPlugin.isOn.Value);
            }
            Assert.DoesNotContain("[HUD Center]", Output.ToString());
        }
    }
}
