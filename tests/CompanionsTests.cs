/*
 * Tests the companion feature in the running game. A wandering creature joins when given its
 * offering through Tameable.Interact, and its state then lives in two places the tests read
 * directly. The first is keys on the companion's ZDO: owner, bond and ship ride. The second is
 * entries in the player's custom data: the active companion, and a roster of fallen or resting
 * companions with one tab-separated line each. Helpers spawn prefabs, give items, deal slash
 * damage and capture console output. The tests cover species and spawns, joining and replacing,
 * bond gain and ranks, hover text, healing, the roster and the cairn, ship and portal travel, the
 * travel settings and the bond console command.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JalveVio.Tests
{
    public class CompanionsTests : GameTest
    {
        private const string Hound = "ValneToCreatures_MeadowHound";
        /// <summary>
        /// Bond, Roster and Active are the ZDO and custom data keys the tests read. Roster is also
        /// the routed RPC name used below to deliver a fallen companion.
        /// </summary>
        private const string Bond = "ValneToCompanions_bond";
        private const string Roster = "ValneToCompanions_Fallen";
        private const string Active = "ValneToCompanions_Active";

        private static Character Spawn(string prefab, Vector3 at)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
        }

        private void Give(string item, int amount)
        {
            // Clones the prefab's item data so that setting the stack does not change the shared
            // prefab.
            ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = amount;
            Player.GetInventory().AddItem(data);
        }

        private int Count(string item) => Player.GetInventory().CountItems(item);

        /// <summary>A wandering hound, befriended for its two cooked meat.</summary>
        private Character Befriend(Vector3 at)
        {
            Give("CookedMeat", 2);
            Character hound = Spawn(Hound, at);
            // The frame lets the new creature set up its Tameable before the player uses it.
            Frames(1);
            Assert.True(hound.GetComponent<Tameable>().Interact(Player, false, false));
            return hound;
        }

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        private static int BondOf(Character companion) => Zdo(companion).GetInt(Bond);

        private static GameObject FollowTarget(Character companion) => companion.GetComponent<MonsterAI>().GetFollowTarget();

        private static void Hurt(Character victim, float damage, Character attacker = null)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(attacker);
            victim.Damage(hit);
        }

        private bool Shown(string text) => MessageHud.instance.m_messages.Contains(text);

        private string Type(string line)
        {
            // Remembers how long the console buffer was so that only the lines written by this
            // command are returned, joined with newlines.
            int before = Console.instance.m_chatBuffer.Count;
            Game.Type(line);
            return string.Join("\n", Console.instance.m_chatBuffer.Skip(before));
        }

        [Fact]
        public void FiveSpeciesExistWithWildSpawnEntries()
        {
            // Written before Start so the config is read at startup. Only Cragling's entry is then
            // disabled, which is why the check below expects enabled to be key != "Cragling".
            WriteConfig("[Companions - Spawns]\nCragling = false\n");
            Start();

            // Flattens every spawn list of the world's SpawnSystem so that each species' entry can
            // be found by its prefab name.
            List<SpawnSystem.SpawnData> spawns = Game.World.GetComponent<SpawnSystem>().m_spawnLists.SelectMany(l => l.m_spawners).ToList();
            var species = new (string Key, string Name, Heightmap.Biome Biome, float Health)[]
            {
                ("MeadowHound", "Meadow Hound", Heightmap.Biome.Meadows, 200f), ("Mossback", "Mossback", Heightmap.Biome.BlackForest, 350f),
                ("BarrowGuard", "Barrow Guard", Heightmap.Biome.Swamp, 400f), ("Cragling", "Cragling", Heightmap.Biome.Mountain, 900f),
                ("FulingOutcast", "Fuling Outcast", Heightmap.Biome.Plains, 600f)
            };
            foreach (var (key, name, biome, health) in species)
            {
                // Spawned 40 units away so the player does not befriend it, and given a frame to
                // set up before its hover text is read.
                Character wanderer = Spawn("ValneToCreatures_" + key, new Vector3(0f, 0f, 40f));
                Frames(1);
                Assert.StartsWith(name + " (wandering)", wanderer.GetComponent<Tameable>().GetHoverText());
                Assert.Equal(health, wanderer.GetMaxHealth());
                SpawnSystem.SpawnData entry = spawns.Single(s => s.m_name == "ValneToCreatures_" + key);
                // Every species must have a spawn chance of 3 and an interval of 600 in its own
                // biome.
                Assert.Equal((biome, 3f, 600f, key != "Cragling"), (entry.m_biome, entry.m_spawnChance, entry.m_spawnInterval, entry.m_enabled));
            }
        }

        [Fact]
        public void WandererJoinsForItsOfferingAndFollows()
        {
            Start();
            Character hound = Befriend(new Vector3(0f, 0f, 5f));

            Assert.True(Shown("Meadow Hound joins you!"));
            Assert.Equal(0, Count("CookedMeat"));
            // Joining writes the owner, 42 for this player, into the companion's ZDO, and records
            // the hound as the active companion at level 1.
            Assert.Equal(42L, Zdo(hound).GetLong("ValneToCompanions_friend"));
            Assert.StartsWith("ValneToCreatures_MeadowHound\t1\t", Player.m_customData[Active]);
            Assert.Equal(Player.gameObject, FollowTarget(hound));

            // Five Resin is short of the Mossback's ten. Interact still returns true, but it only
            // states the price; no item is taken and no owner is written.
            Give("Resin", 5);
            Character mossback = Spawn("ValneToCreatures_Mossback", new Vector3(3f, 0f, 5f));
            Frames(1);
            Assert.True(mossback.GetComponent<Tameable>().Interact(Player, false, false));
            Assert.Equal("Mossback wants 10 Resin, 1 AncientSeed.", LastMessage);
            Assert.Equal(5, Count("Resin"));
            Assert.Equal(0L, Zdo(mossback).GetLong("ValneToCompanions_friend"));
        }

        [Fact]
        public void SecondCompanionTakesASecondUseAndSendsTheFirstToRest()
        {
            Start();
            Character first = Befriend(new Vector3(0f, 0f, 5f));
            Give("CookedMeat", 2);
            Character second = Spawn(Hound, new Vector3(3f, 0f, 5f));
            Frames(1);
            Tameable tameable = second.GetComponent<Tameable>();

            // The first use only warns and takes nothing. After 5.5 seconds that use has lapsed:
            // the next use warns again instead of confirming.
            tameable.Interact(Player, false, false);
            Assert.Equal("You can only have one companion. Press again to take Meadow Hound;\nMeadow Hound will rest at a Companion Cairn.", LastMessage);
            Assert.Equal(2, Count("CookedMeat"));
            Seconds(5.5f);
            MessageHud.instance.m_messages.Clear();
            tameable.Interact(Player, false, false);
            Assert.StartsWith("You can only have one companion.", LastMessage);

            // A use right after the warning confirms it. The second hound joins for its meat, and
            // the first is written to the roster with a line ending in the fields 0 and 1.
            tameable.Interact(Player, false, false);
            Assert.True(Shown("Meadow Hound joins you!\nMeadow Hound goes to rest at the Companion Cairn."));
            Assert.Equal(0, Count("CookedMeat"));
            Assert.EndsWith("\t0\t1", Player.m_customData[Roster]);

            // Within 2.5 seconds the first hound leaves the world with a second message, while the
            // new hound stays and the roster keeps exactly one line.
            Seconds(2.5f);
            Assert.True(first == null);
            Assert.True(Shown("Meadow Hound goes to rest at the Companion Cairn: you can only have one companion."));
            Assert.True(second != null);
            Assert.Single(Player.m_customData[Roster].Split('\n'));
        }

        [Fact]
        public void BondGrowsFromKillsPettingMealsAndFollowing()
        {
            Start();
            // Both pets must fall on the same day.
            while (EnvMan.instance.GetDayFraction() > 0.9f)
            {
                // Steps 50 frames at a time until no more than 0.9 of the day has passed.
                Frames(50);
            }
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            // Bond trace: joining gives 15; 61 seconds of following add 2 (17); a kill by the
            // hound adds 30 (47); a kill by the player 10 units away adds 10 (57); raw meat eaten
            // adds 10 (67); a second pet on the same day adds nothing; with GainMultiplier 2 a
            // kill adds 60 (127).
            Assert.Equal(15, BondOf(hound));

            Seconds(61f);
            Assert.Equal(17, BondOf(hound));

            Character prey = Spawn("Greydwarf_Elite", hound.transform.position + new Vector3(0f, 0f, 30f));
            Hurt(prey, 1000f, hound);
            Assert.Equal(47, BondOf(hound));

            prey = Spawn("Greydwarf_Elite", hound.transform.position + new Vector3(0f, 0f, 10f));
            Hurt(prey, 1000f, Player);
            Assert.Equal(57, BondOf(hound));

            // The meat is dropped at the hound's feet, and two frames are enough for it to eat it.
            Object.Instantiate(ObjectDB.instance.GetItemPrefab("RawMeat"), hound.transform.position, Quaternion.identity);
            Frames(2);
            Assert.Equal(67, BondOf(hound));

            hound.GetComponent<Tameable>().Interact(Player, false, false);
            Assert.Equal(67, BondOf(hound));

            Setting<float>("Companions - Bond", "GainMultiplier").Value = 2f;
            Hurt(Spawn("Greydwarf_Elite", new Vector3(0f, 0f, 40f)), 1000f, hound);
            Assert.Equal(127, BondOf(hound));
        }

        [Fact]
        public void NoBondIsGainedWhileBondIsOff()
        {
            Start();
            // Bond is switched off before befriending, so even the starting 15 is not given. The
            // console command reports adding 300, yet the value stays 0.
            Setting<bool>("Companions - Bond", "Enabled").Value = false;
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            Hurt(Spawn("Greydwarf_Elite", new Vector3(0f, 0f, 30f)), 1000f, hound);

            Assert.Equal(0, BondOf(hound));
            Assert.Equal("Added 300 bond to 1 companion.", Type("valneto_bond 300"));
            Assert.Equal(0, BondOf(hound));
        }

        [Fact]
        public void RanksMakeTheCompanionTougherStrongerBiggerAndBrighter()
        {
            Start();
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            Vector3 size = hound.transform.localScale;

            // 85 on top of the starting 15 reaches 100, the threshold shown in the hover as
            // 15/100. Trusted raises health 200 to 230 (current health too), height by 5 percent
            // and damage by 10 percent.
            Type("valneto_bond 85");
            Assert.True(Shown("Meadow Hound is now Trusted: tougher and stronger."));
            Assert.Equal((230f, 230f), (hound.GetMaxHealth(), hound.GetHealth()));
            Assert.Equal(size.y * 1.05f, hound.transform.localScale.y, 3);

            var hits = new List<float>();
            // Placed 1.5 units in front so the hound attacks within 1.5 seconds; its first hit is
            // expected to be 14 × 1.1 = 15.4.
            Character prey = Spawn("Greydwarf_Elite", hound.transform.position + hound.transform.forward * 1.5f);
            prey.m_onDamaged += (damage, attacker) => hits.Add(damage);
            Seconds(1.5f);
            Assert.Equal(14f * 1.1f, hits.First(), 3);
            // Removed so that it does not keep the hound fighting in the steps below.
            ZNetScene.instance.Destroy(prey.gameObject);

            // 700 bond lights the glow at intensity 1, and 1400 reaches Fierce with sparks added.
            Type("valneto_bond 600");
            Light glow = hound.GetComponentsInChildren<Light>().Single(l => l.name == "ValneToCompanions_BondGlow");
            Assert.Equal(1f, glow.intensity);
            Type("valneto_bond 700");
            Assert.True(Shown("Meadow Hound is now Fierce: tougher and stronger."));
            Assert.Contains(hound.GetComponentsInChildren<Transform>(), t => t.name == "ValneToCompanions_BondSparks");

            // Turning bond off undoes the rank effects within six frames: base health, original
            // scale, and the glow hidden.
            Setting<bool>("Companions - Bond", "Enabled").Value = false;
            Frames(6);
            Assert.Equal(200f, hound.GetMaxHealth());
            Assert.Equal(size, hound.transform.localScale);
            Assert.False(glow.gameObject.activeSelf);
        }

        [Fact]
        public void HoverShowsTheOfferingOrTheOwnerBondAndHealth()
        {
            Start();
            Character hound = Spawn(Hound, new Vector3(0f, 0f, 3f));
            Frames(1);
            Tameable tameable = hound.GetComponent<Tameable>();
            Assert.Equal("Meadow Hound (wandering)\n[<color=yellow><b>$KEY_Use</b></color>] Befriend: offer 2 CookedMeat", tameable.GetHoverText());

            Give("CookedMeat", 2);
            tameable.Interact(Player, false, false);
            // 100 slash leaves 100 of 200 health. The hover then shows the owner, bond progress 15
            // of 100 and the feeding hint in place of the offering.
            Hurt(hound, 100f);
            Assert.StartsWith("Meadow Hound, companion of Player\nBond: Companion (0/5), 15/100\nHealth: 100/200 (use a food from your hotbar on it to heal it)\nMeadow Hound ( Tame )",
                tameable.GetHoverText());
            Character other = Spawn(Hound, new Vector3(3f, 0f, 3f));
            Frames(1);
            // A second wanderer's hover adds a warning, because the player already has a
            // companion.
            Assert.EndsWith("offer 2 CookedMeat\n(Your companion Meadow Hound would go to rest at a Companion Cairn.)", other.GetComponent<Tameable>().GetHoverText());
        }

        [Fact]
        public void CompanionHealsOnlyAfterTimeOutOfCombat()
        {
            Start();
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            Hurt(hound, 100f);

            // Eight seconds after the hit health is still 100; by thirteen seconds it has started
            // to rise.
            Seconds(8f);
            Assert.Equal(100f, hound.GetHealth());
            Seconds(5f);
            Assert.True(hound.GetHealth() > 100f);
        }

        [Fact]
        public void HotbarFoodHealsAHurtCompanionOverTenSeconds()
        {
            Start();
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            Tameable tameable = hound.GetComponent<Tameable>();
            Give("CookedMeat", 1);
            ItemDrop.ItemData meat = Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "CookedMeat");

            // At full health the food is refused with a message and kept. UseItem still returns
            // true.
            Assert.True(tameable.UseItem(Player, meat));
            Assert.Equal("Meadow Hound isn't hungry: it isn't hurt, or has eaten enough to heal.", LastMessage);
            Assert.Equal(1, Count("CookedMeat"));

            // 150 slash leaves 50. The meat is eaten and heals over time: by 5 seconds health lies
            // between 60 and 130, and by 12 seconds it is 140, 90 above where it started.
            Hurt(hound, 150f);
            Assert.True(tameable.UseItem(Player, meat));
            Assert.Equal("Meadow Hound eats the CookedMeat.", LastMessage);
            Assert.Equal(0, Count("CookedMeat"));
            Assert.Contains("Health: 50/200 (healing from food)", tameable.GetHoverText());
            Seconds(5f);
            Assert.InRange(hound.GetHealth(), 60f, 130f);
            Seconds(7f);
            Assert.Equal(140f, hound.GetHealth(), 0);
        }

        [Fact]
        public void FallenCompanionJoinsItsOwnersRoster()
        {
            Start();
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            // 1000 slash kills the hound. Its roster line records prefab, level 1, an empty name,
            // bond 15 and two zeros, and the active key is removed.
            Hurt(hound, 1000f);

            Assert.True(Shown("Meadow Hound has fallen. Raise them again at a Companion Cairn."));
            Assert.Equal("ValneToCreatures_MeadowHound\t1\t\t15\t0\t0", Player.m_customData[Roster]);
            Assert.False(Player.m_customData.ContainsKey(Active));

            // Delivers a roster entry from owner 42 through the routed RPC. Level 2 is announced
            // as 1 star, and the given name comes before the species.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Roster, 42L, "ValneToCreatures_MeadowHound\t2\tFang\t0\t0\t0");
            Assert.Equal("Fang the Meadow Hound (1 star) has fallen. Raise them again at a Companion Cairn.", LastMessage);
            // This Rusty entry, which differs in its fifth field, is not added: the roster still
            // has two lines.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Roster, 42L, "ValneToCreatures_MeadowHound\t2\tRusty\t0\t77\t0");
            Assert.Equal(2, Player.m_customData[Roster].Split('\n').Length);
        }

        [Fact]
        public void CairnIsOnTheHammerWithItsRecipe()
        {
            // Bogus is unknown, so it is left out of the cost with a logged warning, and the other
            // resources keep their order.
            WriteConfig("[Companions - Offerings]\nCairnRecipe = Stone:20,Wood:5,Bogus:2,Resin:5\n");
            Start();

            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject cairn = hammer.m_pieces.Single(p => p.name == "ValneToCompanions_Cairn");
            Piece piece = cairn.GetComponent<Piece>();
            Assert.Equal(("Companion Cairn", Piece.PieceCategory.Misc, "$piece_workbench"), (piece.m_name, piece.m_category, piece.m_craftingStation.m_name));
            Assert.Equal("Stone:20,Wood:5,Resin:5", string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Equal(1000f, cairn.GetComponent<WearNTear>().m_health);
            Assert.True(Logged("'Bogus' is not an item this game knows; it is left out of the cost."));
        }

        [Fact]
        public void CairnRaisesTheSelectedCompanionForItsCost()
        {
            Start();
            GameObject cairn = Object.Instantiate(ZNetScene.instance.GetPrefab("ValneToCompanions_Cairn"), new Vector3(0f, 0f, 4f), Quaternion.identity);
            Frames(1);
            Interactable use = cairn.GetComponent<Interactable>();
            Assert.True(use.Interact(Player, false, false));
            Assert.Equal("None of your companions rest here.", LastMessage);

            // Written straight into the roster. Fang, level 3 with bond 350 and last field 1,
            // shows as 2 stars, Loyal and resting, with a free call back; Burl must be raised.
            Player.m_customData[Roster] = "ValneToCreatures_MeadowHound\t3\tFang\t350\t0\t1\nValneToCreatures_Mossback\t1\tBurl\t0\t0\t0";
            Assert.Equal("Companion Cairn\nFang the Meadow Hound (2 stars, Loyal, resting) (1 of 2)\n[<color=yellow><b>$KEY_Use</b></color>] Call back: free"
                + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Next companion", cairn.GetComponent<Hoverable>().GetHoverText());
            // Use with the third argument true moves the selection to the next companion, which
            // the hover shows as 2 of 2.
            use.Interact(Player, false, true);
            Assert.Contains("Burl the Mossback (2 of 2)\n[<color=yellow><b>$KEY_Use</b></color>] Raise: 15 Resin, 1 AncientSeed", cairn.GetComponent<Hoverable>().GetHoverText());
            use.Interact(Player, false, false);
            Assert.Equal("To raise Burl the Mossback, offer 15 Resin, 1 AncientSeed.", LastMessage);

            Give("Resin", 15);
            Give("AncientSeed", 1);
            // With Resin and AncientSeed in the inventory the raise succeeds. It takes the items
            // and places Burl at z 6, 2 units past the cairn at z 4, owned and following.
            use.Interact(Player, false, false);
            Assert.Equal("Burl the Mossback rises from the cairn!", LastMessage);
            Assert.Equal(0, Count("Resin"));
            Character burl = Character.GetAllCharacters().Single(c => c.name.StartsWith("ValneToCreatures_Mossback"));
            Assert.Equal(new Vector3(0f, 0.2f, 6f), burl.transform.position);
            Assert.Equal(("Burl", 42L), (burl.GetComponent<Tameable>().GetHoverName(), Zdo(burl).GetLong("ValneToCompanions_friend")));
            Assert.Equal(Player.gameObject, FollowTarget(burl));

            // Two uses are needed before Fang returns and Burl goes to rest. Fang keeps level 3
            // and bond 350 from its roster line.
            use.Interact(Player, false, false);
            use.Interact(Player, false, false);
            Assert.Equal("Fang the Meadow Hound (2 stars, Loyal) returns to you!\nBurl the Mossback goes to rest at the Companion Cairn.", LastMessage);
            Character fang = Character.GetAllCharacters().Single(c => c.name.StartsWith(Hound));
            Assert.Equal((3, 350), (fang.GetLevel(), BondOf(fang)));
        }

        [Fact]
        public void FollowingCompanionRidesTheShipItsOwnerIsOnAndGetsOffBesideThem()
        {
            Start();
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0f, 0f, 12f), Quaternion.identity);
            Frames(1);
            // The player sits in the ship's chair, which makes the following hound board within
            // 1.5 seconds.
            Assert.True(ship.GetComponentInChildren<Chair>().Interact(Player, false, false));

            Seconds(1.5f);
            Assert.Equal(Zdo(ship.transform).m_uid, Zdo(hound).GetZDOID("ValneToCompanions_rideShip"));
            // In the ship's local space the hound sits 0.55 up, within 1.5 of the centre line and
            // 4 along it. Its AI is off, and its position is held relative to the ship's ZDO.
            Vector3 seat = ship.transform.InverseTransformPoint(hound.transform.position);
            Assert.Equal(0.55f, seat.y, 3);
            Assert.True(Mathf.Abs(seat.x) <= 1.5f && Mathf.Abs(seat.z) <= 4f);
            Assert.False(hound.GetComponent<MonsterAI>().enabled);
            Assert.True(((Humanoid)hound).GetRelativePosition(out ZDOID parent, out _, out _, out _, out _));
            Assert.Equal(Zdo(ship.transform).m_uid, parent);

            // Once the player has left the seat and moved to (5, 0, 10), the hound gets off within
            // 2.5 seconds at 0.5 in x and -1.5 in z from the player, 0.1 up, and its AI resumes.
            Player.AttachStop();
            Player.transform.position = new Vector3(5f, 0f, 10f);
            Seconds(2.5f);
            Assert.True(Zdo(hound).GetZDOID("ValneToCompanions_rideShip").IsNone());
            Assert.Equal(new Vector3(5.5f, 0.1f, 8.5f), hound.transform.position);
            Assert.True(hound.GetComponent<MonsterAI>().enabled);
        }

        [Fact]
        public void FollowingCompanionsNearbyArriveWithThePlayerThroughAPortal()
        {
            Start();
            Character hound = Befriend(new Vector3(0f, 0f, 5f));

            // A following hound within reach arrives at once, 1.5 behind the destination in z and
            // 0.2 up.
            Assert.True(Player.TeleportTo(new Vector3(100f, 0f, 100f), Quaternion.identity, true));
            Assert.Equal(new Vector3(100f, 0.2f, 98.5f), hound.transform.position);
            Seconds(2.5f);

            // Put 40 units from the player, the hound is out of reach and stays where it was when
            // the player teleports.
            hound.transform.position = Player.transform.position + new Vector3(40f, 0f, 0f);
            Vector3 far = hound.transform.position;
            Player.TeleportTo(Vector3.zero, Quaternion.identity, true);
            Assert.Equal(far, hound.transform.position);
        }

        [Fact]
        public void TravelSwitchedOffLeavesCompanionsBehind()
        {
            Start();
            // With both travel settings off the hound neither boards the ship nor comes through
            // the teleport.
            Setting<bool>("Companions - Travel", "Boats").Value = false;
            Setting<bool>("Companions - Travel", "Portals").Value = false;
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0f, 0f, 12f), Quaternion.identity);
            Frames(1);
            ship.GetComponentInChildren<Chair>().Interact(Player, false, false);

            Seconds(2f);
            Assert.True(Zdo(hound).GetZDOID("ValneToCompanions_rideShip").IsNone());
            Vector3 before = hound.transform.position;
            Player.TeleportTo(new Vector3(100f, 0f, 100f), Quaternion.identity, true);
            Assert.Equal(before, hound.transform.position);
        }

        [Fact]
        public void BondCommandAddsToNearbyCompanionsOrDescribesThem()
        {
            Start();
            // The command searches for companions within 30 m.
            Assert.Equal("None of your companions are within 30 m.", Type("valneto_bond 300"));
            Character hound = Befriend(new Vector3(0f, 0f, 3f));
            Setting<float>("Companions - Bond", "GainMultiplier").Value = 2f;

            // The command adds exactly 300 even with GainMultiplier at 2 (15 + 300 = 315), so the
            // multiplier does not apply to it.
            Assert.Equal("Added 300 bond to 1 companion.", Type("valneto_bond 300"));
            Assert.Equal(315, BondOf(hound));
            Assert.StartsWith("Meadow Hound: bond 315 (Loyal), shown as rank 2", Type("valneto_bond info"));
            Assert.Equal("Usage: valneto_bond [amount], for example valneto_bond 300", Type("valneto_bond abc"));
        }
    }
}
