/*
 * Checks the plugin's start-up. Each module must log its applied patch count, a module switched
 * off in the config must stay unloaded and unpatched, changed settings must reach the modules at
 * once, and an out-of-range value in the file must be clamped and written back.
 */
using System.IO;
using Xunit;

namespace JalveVio.Tests
{
    public class PluginTests : GameTest
    {
        [Fact]
        public void EveryModuleLoadsWithAllItsPatches()
        {
            Start();

            foreach (string module in new[] { "Mage (10/10", "Rogue (9/9", "Blades (5/5", "Creatures (22/22", "Masterwork (8/8", "Inventory (13/13", "BuildCamera (3/3" })
            {
                // For example "Mage (10/10" becomes "Mage module loaded (10/10 patches applied).".
                Assert.True(Logged(module.Replace(" (", " module loaded (") + " patches applied)."), module);
            }
            Assert.True(Logged("JalveVio 1.5.0 loaded."));
        }

        [Fact]
        public void ModuleSwitchedOffInTheConfigStaysOff()
        {
            WriteConfig("[General]\nEnableMasterwork = false\n");
            Start();

            Assert.True(Logged("Masterwork module is switched off in the config."));
            Assert.False(Logged("Masterwork module loaded"));
            ItemDrop.ItemData hood = ObjectDB.instance.GetItemPrefab("HelmetMage").GetComponent<ItemDrop>().m_itemData;
            // With Masterwork off, the hood at quality 4 keeps 7 armour instead of 7.7.
            Assert.Equal(7f, hood.GetArmor(4, 0f));
        }

        [Fact]
        public void ChangedSettingReachesTheModules()
        {
            Start();
            ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            Assert.Equal(200, wood.m_itemData.m_shared.m_maxStackSize);

            Setting<float>("Inventory - Stacks", "StackMultiplier").Value = 2f;
            Setting<float>("Mage - Class", "BaseMana").Value = 80f;

            // The expected 100 shows the new multiplier is not applied on top of the current 200.
            Assert.Equal(100, wood.m_itemData.m_shared.m_maxStackSize);
            Player.m_customData["FrostMage.Class"] = "Mage";
            Player.GetTotalFoodValue(out _, out _, out float eitr);
            Assert.Equal(80f, eitr);
        }

        [Fact]
        public void OutOfRangeValueInTheFileIsClamped()
        {
            WriteConfig("[Inventory - Stacks]\nStackMultiplier = 99\n");
            Start();

            Assert.Equal(20f, Setting<float>("Inventory - Stacks", "StackMultiplier").Value);
            // 99 is clamped to 20 both in memory and in the file on disk.
            Assert.Contains("StackMultiplier = 20", File.ReadAllText(ConfigPath));
        }
    }
}
