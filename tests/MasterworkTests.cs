/*
 * Drives a live game session through the console and player controls to check the Masterwork
 * bonuses for items at their top quality level. The bonuses checked are extra weapon damage and
 * critical hits, extra armour and block power, faster health regeneration, a tooltip line and a
 * hand glow. Each test calls Start first, then changes settings, spawns and equips gear and reads
 * back the results. The helpers share the same Player: Equip spawns an item straight into the
 * equipped slots, Shaman places a target in reach, and Swing attacks it and measures the health it
 * lost.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JalveVio.Tests
{
    public class MasterworkTests : GameTest
    {
        /// <summary>
        /// The expected weapon line at default settings; the test on settings shows that the
        /// percentages and the multiplier are read from the config.
        /// </summary>
        private const string WeaponLine = "\n<color=#FFB84D>Masterwork</color>: +10% damage, 10% chance of a critical hit (x2 damage)";

        /// <summary>Equips the item from the console, as a player with cheats would.</summary>
        private ItemDrop.ItemData Equip(string name, int quality)
        {
            Game.Type($"spawn {name} 1 {quality} e");
            // Last matches by prefab name and throws if the spawn equipped nothing with that name.
            return Player.GetInventory().GetEquippedItems().Last(i => i.m_dropPrefab.name == name);
        }

        /// <summary>A level 3 greydwarf shaman (180 health) in reach in front of the player.</summary>
        private Character Shaman()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Greydwarf_shaman");
            // Placed 1.5 m along the player's facing so that the swing in Swing reaches it.
            Character shaman = Object.Instantiate(prefab, Player.transform.position + Player.transform.forward * 1.5f, Quaternion.identity).GetComponent<Character>();
            shaman.SetLevel(3);
            return shaman;
        }

        /// <summary>Swings the weapon in hand at the shaman and returns the damage it took.</summary>
        private float Swing(Character shaman)
        {
            // Only the primary attack flag is set; the half second lets the hit land, so the
            // return value is maximum health minus what remains.
            Player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
            Seconds(0.5f);
            return shaman.GetMaxHealth() - shaman.GetHealth();
        }

        /// <summary>
        /// The tooltip is drawn for the quality passed in, not the item's own, so a quality-4 sword
        /// asked at quality 3 shows no Masterwork line.
        /// </summary>
        private static string Tooltip(ItemDrop.ItemData item, int quality) => ItemDrop.ItemData.GetTooltip(item, quality, false, 0f);

        /// <summary>
        /// Unity's Vector3 equality is approximate, so small float error in positions and scales
        /// still passes.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected == actual, $"{expected} != {actual}");

        [Fact]
        public void MasterworkWeaponHitsHarder()
        {
            Start();
            // With the chance at zero no critical hit can double the number, so quality 4 gives
            // exactly 73 × 1.1 = 80.3 while quality 3 keeps a plain 67.
            Setting<float>("Masterwork", "CriticalHitChance").Value = 0f;

            Equip("SwordIron", 4);
            Assert.Equal(73f * 1.1f, Swing(Shaman()), 3);
            Equip("SwordIron", 3);
            Assert.Equal(67f, Swing(Shaman()), 3);
            // Every damage type is scaled, not just the main one: slash 98 → 107.8 and chop 40 →
            // 44.
            HitData.DamageTypes axe = Equip("AxeBerzerkr", 4).GetDamage();
            Assert.Equal(98f * 1.1f, axe.m_slash, 3);
            Assert.Equal(40f * 1.1f, axe.m_chop, 3);
        }

        [Fact]
        public void MasterworkArmourGivesMoreArmour()
        {
            Start();

            // The hood at quality 4 gets 7 × 1.1 = 7.7, while the leggings at quality 3 keep their
            // plain 10.
            Assert.Equal(7f * 1.1f, Equip("HelmetMage", 4).GetArmor(), 3);
            Assert.Equal(10f, Equip("ArmorMageLegs", 3).GetArmor(), 3);
        }

        [Fact]
        public void MasterworkShieldBlocksMore()
        {
            Start();

            ItemDrop.ItemData shield = Equip("ShieldWood", 3);

            // GetBaseBlockPower takes the quality as an argument, so one item gives 20 × 1.2 = 24
            // at quality 3 and an unchanged 15 at quality 2.
            Assert.Equal(20f * 1.2f, shield.GetBaseBlockPower(3), 3);
            Assert.Equal(15f, shield.GetBaseBlockPower(2), 3);
        }

        [Fact]
        public void MasterworkTooltipEndsWithTheLineForItsKind()
        {
            Start();

            ItemDrop.ItemData sword = Equip("SwordIron", 4);
            // 80 is the 80.3 from the damage bonus as the tooltip shows it.
            Assert.EndsWith("Damage: 80" + WeaponLine, Tooltip(sword, 4));
            Assert.EndsWith("\n<color=#FFB84D>Masterwork</color>: +20% block power", Tooltip(Equip("ShieldWood", 3), 3));
            Assert.EndsWith("\n<color=#FFB84D>Masterwork</color>: +10% armour, +5% health regeneration", Tooltip(Equip("HelmetMage", 4), 4));
            Assert.DoesNotContain("Masterwork", Tooltip(sword, 3));
        }

        [Fact]
        public void TooltipFollowsChangedSettingsAndSkipsSingleLevelItems()
        {
            Start();
            ItemDrop.ItemData sword = Equip("SwordIron", 4);

            Setting<float>("Masterwork", "WeaponDamageBonus").Value = 0.25f;
            Setting<float>("Masterwork", "CriticalHitMultiplier").Value = 2.5f;

            // 73 × 1.25 = 91.25 is shown as 91, and the multiplier appears as x2.5; the chance
            // text stays at 10%.
            Assert.EndsWith("Damage: 91\n<color=#FFB84D>Masterwork</color>: +25% damage, 10% chance of a critical hit (x2.5 damage)", Tooltip(sword, 4));
            // A hammer at quality 1 gets no Masterwork line at all.
            Assert.DoesNotContain("Masterwork", Tooltip(Equip("Hammer", 1), 1));
        }

        [Fact]
        public void MasterworkArmourSpeedsUpHealthRegeneration()
        {
            Start();
            Equip("HelmetMage", 4);
            Equip("ArmorMageChest", 4);
            Equip("ArmorMageLegs", 4);
            // Starting from 10 health with three quality-4 mage pieces, ten seconds end at 11.15.
            Player.SetHealth(10f);

            Seconds(10f);

            Assert.Equal(11.15f, Player.GetHealth(), 3);
        }

        [Fact]
        public void CapesCountButLesserPiecesAndWeaponsDoNot()
        {
            Start();
            Equip("ArmorMageChest", 3);
            Equip("SwordIron", 4);
            // The cape is built by hand as a Shoulder item at quality 4 of 4. The chest at quality
            // 3 and the sword must not count, and the total of 11.05 falls 0.10 short of the
            // three-piece case.
            var cape = new ItemDrop.ItemData { m_quality = 4 };
            cape.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            cape.m_shared.m_maxQuality = 4;
            Player.GetInventory().AddItem(cape);
            Player.EquipItem(cape);
            Player.SetHealth(10f);

            Seconds(10f);

            Assert.Equal(11.05f, Player.GetHealth(), 3);
        }

        [Fact]
        public void MasterworkWeaponLandsCriticalHits()
        {
            Start();
            Setting<float>("Masterwork", "CriticalHitChance").Value = 1f;
            Equip("SwordIron", 4);
            Character shaman = Shaman();
            // AddComponent runs Awake at once and logs the probe's own position, which is why the
            // list is cleared afterwards so that only copies made by the crit effect remain.
            var played = new GameObject("fx_crit_probe").AddComponent<Probe>();
            shaman.m_critHitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = played.gameObject } };
            Probe.s_woken.Clear();

            // The critical hit doubles the boosted damage: 80.3 × 2 = 160.6.
            Assert.Equal(73f * 1.1f * 2f, Swing(shaman), 3);
            Vector3 point = Assert.Single(Probe.s_woken);
            // The "Critical!" text must sit 0.6 above the point where the effect copy appeared.
            Near(point + Vector3.up * 0.6f, Assert.Single(DamageText.instance.m_texts, t => t.Value == "Critical!").Key);
        }

        [Fact]
        public void NoCriticalHitOnOneselfWithALesserWeaponOrAtChanceZero()
        {
            Start();
            Setting<float>("Masterwork", "CriticalHitChance").Value = 1f;
            Equip("SwordIron", 3);
            Assert.Equal(67f, Swing(Shaman()), 3);

            Equip("SwordIron", 4);
            // A hit the player deals to itself keeps its 5 slash even at chance 1.
            var hit = new HitData { m_skill = Skills.SkillType.Swords };
            hit.m_damage.m_slash = 5f;
            hit.SetAttacker(Player);
            Player.Damage(hit);
            Assert.Equal(5f, hit.m_damage.m_slash);

            Setting<float>("Masterwork", "CriticalHitChance").Value = 0f;
            Assert.Equal(73f * 1.1f, Swing(Shaman()), 3);
            // At chance zero no "Critical!" text may appear either.
            Assert.DoesNotContain(DamageText.instance.m_texts, t => t.Value == "Critical!");
        }

        [Fact]
        public void MasterworkGearGlowsOnceFittedToIt()
        {
            Start();
            VisEquipment vis = Player.GetComponent<VisEquipment>();

            Equip("AxeBerzerkr", 4);
            Equip("ShieldWood", 3);

            // Both glows are parented under the right hand. Their FollowTransform targets show the
            // first tracks the right hand and the second the left, each as a sphere of radius
            // 0.25.
            ParticleSystem[] hands = vis.m_rightHand.GetComponentsInChildren<ParticleSystem>(true);
            Assert.Equal(new[] { vis.m_rightHand, vis.m_leftHand }, hands.Select(p => p.GetComponent<FollowTransform>().Target));
            Assert.All(hands, p => Assert.Equal((ParticleSystemShapeType.Sphere, 0.25f), (p.shape.shapeType, p.shape.radius)));
            Near(vis.m_leftHand.position, hands[1].transform.position);
            // The shield gets exactly one box-shaped glow named UpgraderGlow at the left hand,
            // scaled 0.8 × 0.96 × 0.08.
            ParticleSystem box = Assert.Single(vis.m_leftHand.GetComponentsInChildren<ParticleSystem>(true));
            Assert.Equal("UpgraderGlow", box.name);
            Assert.Equal(ParticleSystemShapeType.Box, box.shape.shapeType);
            Near(new Vector3(0.8f, 0.96f, 0.08f), box.shape.scale);
            Near(vis.m_leftHand.position, box.transform.position);
        }

        [Fact]
        public void NoGlowWhenSwitchedOffOrBelowMaximumOrAlreadyGlowing()
        {
            Start();
            VisEquipment vis = Player.GetComponent<VisEquipment>();

            Equip("SwordIron", 4);
            // The quality-4 sword already carries its own scaler, and finding just one shows no
            // second glow was added; it reports 5.
            ParticleIntensityScaler own = Assert.Single(vis.m_rightHand.GetComponentsInChildren<ParticleIntensityScaler>());
            Assert.Equal(5, own.GetQuality());
            Equip("ValneToBlades_IronTwinblades", 4);
            // The twinblades at quality 4 leave two scalers, both at 5.
            Assert.Equal(new[] { 5, 5 }, vis.m_rightHand.GetComponentsInChildren<ParticleIntensityScaler>(true).Select(s => s.GetQuality()));
            Equip("ShieldWood", 2);
            // A shield at quality 2 is below its maximum and gets nothing; with Glow off, one at
            // quality 3 gets nothing either.
            Assert.Empty(vis.m_leftHand.GetComponentsInChildren<ParticleSystem>(true));
            Setting<bool>("Masterwork", "Glow").Value = false;
            Equip("ShieldWood", 3);
            Assert.Empty(vis.m_leftHand.GetComponentsInChildren<ParticleSystem>(true));
        }

        [Fact]
        public void MasterworkGlowShinesOneLevelAbove()
        {
            Start();

            Equip("AxeBerzerkr", 4);
            Equip("ShieldWood", 3);

            VisEquipment vis = Player.GetComponent<VisEquipment>();
            // The glow reports one level above the equipped quality: 4 → 5 for the axe and 3 → 4
            // for the shield.
            Assert.Equal(new[] { 5, 5 }, vis.m_rightHand.GetComponentsInChildren<ParticleIntensityScaler>(true).Select(s => s.GetQuality()));
            Assert.Equal(4, Assert.Single(vis.m_leftHand.GetComponentsInChildren<ParticleIntensityScaler>(true)).GetQuality());
        }

        /// <summary>Stands in for an effect's art: notes where each copy appears.</summary>
        private sealed class Probe : MonoBehaviour
        {
            /// <summary>
            /// Static, so it outlives a single test; the crit test clears it before relying on it.
            /// </summary>
            internal static readonly List<Vector3> s_woken = new List<Vector3>();

            private void Awake() => s_woken.Add(transform.position);
        }
    }
}
