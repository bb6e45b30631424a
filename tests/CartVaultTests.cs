/*
 * Exercises the cart vault end to end. Each test builds a fresh level with Host.Level, spawns
 * carts, bodies and prefabs, and drops items into a cart. It then advances simulated time with
 * Host.Run or single Engine.Frame calls and asserts on which objects still exist, the cart
 * screen's value, the vault's stored value and carrier, sent RPCs and the log. Destroyed objects
 * are checked through their implicit bool, so Assert.False(item) means the item was taken in. The
 * private helpers at the end read and write private fields by name through Host.Field, and static
 * settings a test changes are put back before it ends.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using PocketCart.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace PocketCart.Tests
{
    public class CartVaultTests
    {
        [Fact]
        public void SettledValuablesAndBoxesBecomeOneHiddenMoneyCarrierOnTheScreen()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart();
            ValuableObject a = Host.Valuable(120f), b = Host.Valuable(80f);
            ItemValuableBox box = Box(30f, ItemValuableBox.State.Passive);
            foreach (Component item in new Component[] { a, b, box }) Host.Drop(cart, item);
            // All three items are still present at 0.2 s and gone at 0.5 s, so these assertions
            // pin intake to somewhere between 0.2 s and 0.5 s after the drop.
            Host.Run(0.2f);
            Assert.True(a && b && box);
            Host.Run(0.3f);
            Assert.False(a || b || box);
            PhysGrabObject money = Carrier(cart);
            Assert.True(money.GetComponent<TinyContent>().IsMoney);
            Assert.True(money.GetComponent<Cloak>().On);
            Assert.Equal(TinyContent.Factor, money.transform.localScale.x);
            // The screen shows 120 + 80 + 30 = 230, with the Passive box counting at the value set
            // through TinyContent.BoxValue.
            Assert.Equal(230, cart.valueScreen.value);

            // A later drop goes into the same carrier rather than a new one: one TinyContent
            // remains and the screen goes from 230 to 250.
            Host.Drop(cart, Host.Valuable(20f));
            Host.Run(0.5f);
            Assert.Same(money, Carrier(cart));
            Assert.Single(Object.FindObjectsOfType<TinyContent>());
            Assert.Equal(250, cart.valueScreen.value);
        }

        [Fact]
        public void IntakeLeavesHeldKinematicUnsetClaimedLockedForeignAndLateItems()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart(), other = Host.Cart(new Vector3(9f, 0f, 0f));
            var kept = new List<Component>();
            // Index 0 is worth nothing and indices 1 to 9 are worth 10 each. Indices 1 to 8 are
            // each given one reason below to be left out, and index 9 is the only plain valuable.
            for (int i = 0; i < 10; i++) kept.Add(Host.Valuable(i == 0 ? 0f : 10f));
            PhysGrabObject Body(int i) => kept[i].GetComponent<PhysGrabObject>();
            Body(1).grabbed = true;
            Body(2).playerGrabbing.Add(new GameObject("Grabber").AddComponent<PhysGrabber>());
            Body(3).rb.isKinematic = true;
            TinyContent.Ready((ValuableObject)kept[4]) = false;
            // The claimed set is a private static field of ItemValuableBox, reached by reflection.
            // Because it outlives the test, the entry added here is removed again at the end.
            var claims = (HashSet<PhysGrabObject>)AccessTools.Field(typeof(ItemValuableBox), "claimedValuables").GetValue(null);
            claims.Add(Body(5));
            VaultRegistry.MarkHeld(Body(6), null);
            VaultRegistry.LockIntake(Body(7), Time.time + 1f);
            // Indices 10 and 11 are boxes in the Idle and Closed states, and both are expected to
            // stay outside the vault.
            kept.Add(Box(0f, ItemValuableBox.State.Idle));
            kept.Add(Box(10f, ItemValuableBox.State.Closed));
            foreach (Component item in kept) Host.Drop(cart, item);
            // Index 8 is recorded as lying in the other cart, so this cart must not take it.
            Host.Field<PhysGrabObjectImpactDetector, PhysGrabCart>(Body(8).GetComponent<PhysGrabObjectImpactDetector>(), "currentCart") = other;
            Host.Run(0.8f);
            // GetRange(0, 9) covers indices 0 to 8. After 0.8 s the plain valuable at index 9 is
            // the only one gone.
            Assert.All(kept.GetRange(0, 9), item => Assert.True(item));
            Assert.All(kept.GetRange(10, 2), item => Assert.True(item));
            Assert.False(kept[9]);
            Host.Run(0.8f);
            // By 1.6 s the intake lock set to Time.time + 1 has run out, so index 7 is taken too,
            // and the stored value is 10 + 10 = 20.
            Assert.False(kept[7]);
            Assert.Equal(20, cart.GetComponent<CartVault>().StoredValue);

            // Once the carrier is committed to extraction nothing more goes in.
            Host.Field<ValuableObject, bool>(Carrier(cart).GetComponent<ValuableObject>(), "committedToExtraction") = true;
            ValuableObject late = Host.Valuable(5f);
            Host.Drop(cart, late);
            Host.Run(1f);
            Assert.True(late);
            Assert.Equal(20, cart.GetComponent<CartVault>().StoredValue);
            claims.Remove(Body(5));
        }

        [Fact]
        public void CosmeticsBecomeTinyHiddenCopiesOfTheLearnedPrefab()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart();
            PhotonNetwork.PrefabPool.ResourceCache["Cosmetics/Hat"] = Cosmetic("Hat", CosmeticWorldObject.Rarity.Rare);
            // The hat comes from the network pool entry Cosmetics/Hat. The single copy left
            // afterwards keeps its Rare rarity but is a non-money body that is scaled, cloaked,
            // kinematic and held in the registry.
            CosmeticWorldObject hat = PhotonNetwork.Instantiate("Cosmetics/Hat", Vector3.zero, Quaternion.identity, 0, null).GetComponent<CosmeticWorldObject>();
            Host.Drop(cart, hat);
            Host.Run(0.5f);
            Assert.False(hat);
            CosmeticWorldObject copy = Assert.Single(Object.FindObjectsOfType<CosmeticWorldObject>());
            Assert.Equal(CosmeticWorldObject.Rarity.Rare, copy.rarity);
            Assert.False(copy.GetComponent<TinyContent>().IsMoney);
            Assert.Equal(TinyContent.Factor, copy.transform.localScale.x);
            Assert.True(copy.GetComponent<Cloak>().On && copy.GetComponent<Rigidbody>().isKinematic);
            Assert.True(VaultRegistry.IsHeld(copy.GetComponent<PhysGrabObject>()));
        }

        [Fact]
        public void CosmeticPrefabsComeFromTheDirectorOrResourcesAndOtherwiseTheOriginalStays()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart();
            // Three prefab sources are set up: Crown through the director's valuables list, Mask
            // under a Resources path and Ring in the network pool. Lost Idol has no source at all.
            ValuableDirector.instance.valuables.Add(new PrefabRef { Prefab = Cosmetic("Crown", CosmeticWorldObject.Rarity.Common), ResourcePath = "Valuables/Crown" });
            Resources.Add("Valuables/Mask", Cosmetic("Mask", CosmeticWorldObject.Rarity.Common));
            PhotonNetwork.PrefabPool.ResourceCache["Cosmetics/Ring"] = Cosmetic("Ring", CosmeticWorldObject.Rarity.UltraRare);
            var kept = new List<CosmeticWorldObject>();
            foreach (string name in new[] { "Crown", "Mask", "Lost Idol", "Lost Idol", "Ring", "Mask" })
            {
                kept.Add(name == "Ring" ? PhotonNetwork.Instantiate("Cosmetics/Ring", Vector3.zero, Quaternion.identity, 0, null).GetComponent<CosmeticWorldObject>() : Host.Body<CosmeticWorldObject>(name, default));
                Host.Drop(cart, kept[^1]);
            }
            // Ring is changed from its prefab's UltraRare to Rare, and the second Mask is marked
            // exploding. Both are expected to stay in the cart, as are the two Lost Idols.
            kept[4].rarity = CosmeticWorldObject.Rarity.Rare;
            Host.Field<CosmeticWorldObject, bool>(kept[5], "exploding") = true;
            // This clears earlier log output, so the assertions below only see lines from this
            // run.
            Host.TakeLog();
            Host.Run(1f);
            Assert.False(kept[0] || kept[1]);
            Assert.True(kept[2] && kept[3] && kept[4] && kept[5]);
            string log = Host.TakeLog();
            // Two Lost Idols are dropped but the missing path is logged only once. The two
            // TinyContent bodies left are the copies of Crown and of the first Mask.
            Assert.Single(log.Split('\n'), line => line.Contains("Prefab path not found; original retained: Lost Idol"));
            Assert.Contains("Cannot recreate 'Ring(Clone)'; original retained", log);
            Assert.Equal(2, Object.FindObjectsOfType<TinyContent>().Length);
        }

        [Fact]
        public void AFailingScreenTotalWarnsOnceAndKeepsTheGamesValue()
        {
            // The scenario runs through Isolated.Run, which returns its console output, because it
            // sets a private vault field to null. The warning must appear on exactly one line, and
            // the screen must still show the game's $70.
            string output = Isolated.Run(typeof(CartVaultTests), nameof(BreakScreenTotal));
            Assert.Single(output.Split('\n'), line => line.Contains("Cart screen total failed"));
            Assert.Contains("Screen $70", output);
        }

        private static void BreakScreenTotal()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart();
            ValuableObject pinned = Host.Valuable(70f);
            pinned.GetComponent<Rigidbody>().isKinematic = true;
            Host.Drop(cart, pinned);
            // Nulling _cloaked makes the screen total fail. The kinematic valuable is left in the
            // cart, so the game's own total of 70 is what the screen should keep.
            Host.Field<CartVault, List<PhysGrabObject>>(cart.GetComponent<CartVault>(), "_cloaked") = null;
            Host.Run(0.5f);
            Console.WriteLine("Screen $" + cart.valueScreen.value);
        }

        [Fact]
        public void OnTheHostStoredItemsAreCountedAsCloakedWhileTheCartStandsInExtraction()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart();
            CosmeticWorldObject hat = Host.Body<CosmeticWorldObject>("Priced Hat", default);
            // The hat carries a ValuableObject worth 40, and its prefab under Valuables/Priced Hat
            // also has a ValuableObject.
            hat.gameObject.AddComponent<ValuableObject>().dollarValuePreset = 40f;
            GameObject prefab = Cosmetic("Priced Hat", CosmeticWorldObject.Rarity.Common);
            prefab.AddComponent<ValuableObject>();
            Resources.Add("Valuables/Priced Hat", prefab);
            Host.Drop(cart, hat);
            Host.Run(0.5f);
            // Once the hat is stored, its 40 does not appear on the screen while the cart stands
            // outside extraction.
            Assert.Equal(0, cart.valueScreen.value);
            var room = new GameObject("Extraction").AddComponent<RoomVolume>();
            room.Extraction = true;
            cart.GetComponent<RoomVolumeCheck>().CurrentRooms.Add(room);
            Host.Run(0.3f);
            // While the cart's room list holds an extraction room, the stored hat counts as
            // cloaked value and the screen shows 40. Clearing the list drops the screen back to 0.
            Assert.Equal(40, cart.GetComponent<CartVault>().CloakedValue());
            Assert.Equal(40, cart.valueScreen.value);
            cart.GetComponent<RoomVolumeCheck>().CurrentRooms.Clear();
            Host.Run(0.3f);
            Assert.Equal(0, cart.valueScreen.value);
        }

        [Fact]
        public void OnAClientKinematicLootInTheBayIsHiddenAndCountedUntilItLeaves()
        {
            Host.Level(multiplayer: true, master: false);
            PhysGrabCart cart = Host.Cart();
            Vector3 bay = cart.physGrabInCart.transform.position;
            // Parked and loose start in the bay, and away starts one unit to the right of it.
            // Parked, away, the box and the tool are made kinematic below, but loose is not.
            ValuableObject parked = Host.Valuable(60f, bay), loose = Host.Valuable(9f, bay), away = Host.Valuable(7f, bay + Vector3.right);
            ItemValuableBox box = Box(15f, ItemValuableBox.State.Idle);
            PhysGrabObject tool = Host.Body<PhysGrabObject>("Tool", bay);
            box.transform.position = bay;
            foreach (Component item in new Component[] { parked, away, box, tool }) item.GetComponent<Rigidbody>().isKinematic = true;
            Renderer look = parked.gameObject.AddComponent<Renderer>();
            Host.Run(0.3f);
            Assert.True(look.forceRenderingOff);
            Assert.False(loose.GetComponent<Cloak>() || away.GetComponent<Cloak>() || tool.GetComponent<Cloak>());
            // Only kinematic loot in the bay is hidden and counted: parked's 60 plus the box's 15
            // gives 75. Loose is not kinematic, away is outside the bay and the tool is not loot,
            // so none of them gets a Cloak.
            Assert.Equal(75, cart.valueScreen.value);
            parked.transform.position = bay + Vector3.up * 3f;
            Host.Run(0.3f);
            Assert.False(look.forceRenderingOff);
            // Lifting parked 3 units takes it out of the bay, so its renderer shows again and the
            // total falls to the box's 15.
            Assert.Equal(15, cart.valueScreen.value);
        }

        [Fact]
        public void TheHostSendsStoredTotalsTwiceASecondAndClientsShowThemOnceTakingThemOnlyFromTheMaster()
        {
            Host.Level(multiplayer: true);
            PhysGrabCart cart = Host.Cart();
            ValuableObject sold = Host.Valuable(90f), unviewed = Host.Valuable(10f);
            // With a view ID of 0, this valuable stays outside the vault, as the later assertion
            // on unviewed shows.
            unviewed.GetComponent<PhotonView>().ViewID = 0;
            Host.Drop(cart, sold);
            Host.Drop(cart, unviewed);
            Host.Run(0.5f);
            PhotonView view = cart.GetComponent<PhotonView>();
            // Earlier RPCs are cleared so that only the 2 s window below is counted. At two sends
            // per second that is about four, hence the range of 3 to 5.
            view.Sent.Clear();
            Host.Run(2f);
            Assert.False(sold);
            Assert.True(unviewed);
            var totals = view.Sent.FindAll(rpc => rpc.Method == "PocketDimensionSyncStoredTotals" && rpc.Target == RpcTarget.Others);
            Assert.InRange(totals.Count, 3, 5);
            // The last totals message carries 0 and 90, and the carrier has been told its dollar
            // value of 90 by RPC.
            Assert.Equal(new object[] { 0, 90 }, totals[^1].Parameters);
            Assert.Contains(Carrier(cart).GetComponent<PhotonView>().Sent, rpc => rpc.Method == "DollarValueSetRPC" && (float)rpc.Parameters[0] == 90f);

            // The client sees the host's money carrier, kinematic in the bay, and its synced total.
            Host.Level(multiplayer: true, master: false);
            cart = Host.Cart();
            view = cart.GetComponent<PhotonView>();
            // On a client, a kinematic money carrier worth 90 sits in the bay, and a totals
            // message arrives while the local player is not the master, so the screen stays at 0.
            TinyFactory.Spawn(Host.Surplus, "Valuables/Valuable Surplus Small", cart.physGrabInCart.transform.position, Vector3.one, view.ViewID, true, 90f).rb.isKinematic = true;
            view.RPC("PocketDimensionSyncStoredTotals", RpcTarget.All, 0, 90);
            Host.Run(0.3f);
            Assert.Equal(0, cart.valueScreen.value);
            Photon.Realtime.Player me = PhotonNetwork.LocalPlayer;
            // Making the local player the master for this one RPC makes it come from the master.
            // The screen then reads 90 rather than 90 + 90, so the carrier in the bay and the
            // synced total are shown only once.
            PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient;
            view.RPC("PocketDimensionSyncStoredTotals", RpcTarget.All, 0, 90);
            PhotonNetwork.LocalPlayer = me;
            Host.Run(0.1f);
            Assert.Equal(90, cart.valueScreen.value);
        }

        [Fact]
        public void AnEnemyInTheCartDies()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart();
            EnemyRigidbody enemy = Enemy(cart);
            // An enemy body lying in the cart has its health marked dead within 0.2 s.
            Host.Run(0.2f);
            Assert.True(Dead(enemy));
        }

        [Fact]
        public void EnemiesAreTriedOnceASecondOnlyInThisCartAndOnlyWithTheSettingOn()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart(), other = Host.Cart(new Vector3(9f, 0f, 0f));
            EnemyRigidbody enemy = Enemy(cart), foreign = Enemy(cart);
            // The second enemy is recorded as lying in the other cart, so it must survive.
            Host.Field<PhysGrabObjectImpactDetector, PhysGrabCart>(foreign.GetComponent<PhysGrabObjectImpactDetector>(), "currentCart") = other;
            Host.Run(0.2f);
            Assert.True(Dead(enemy));
            Assert.False(Dead(foreign));
            // Reviving the enemy with 100 health shows the pacing. It is not killed again by 0.7 s
            // but is killed by 1.3 s, so kills are tried about once a second.
            Dead(enemy) = false;
            Host.Field<EnemyHealth, int>(enemy.enemy.GetComponent<EnemyHealth>(), "healthCurrent") = 100;
            Host.Run(0.5f);
            Assert.False(Dead(enemy));
            Host.Run(0.6f);
            Assert.True(Dead(enemy));

            // With the kill setting off, an enemy lies in the cart for 1.5 s and lives. The static
            // setting is switched back on before the assertion, so a failure cannot leave it off
            // for later tests.
            ModConfig.KillEnemiesInCart.Value = false;
            EnemyRigidbody spared = Enemy(cart);
            Host.Run(1.5f);
            ModConfig.KillEnemiesInCart.Value = true;
            Assert.False(Dead(spared));
        }

        [Fact]
        public void AnEquippedSmallCartParksItsContentsFarOffAndBringsThemBack()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart(small: true);
            PhysGrabObject money = Stash(cart, 50f);
            Vector3 bay = cart.physGrabInCart.transform.position;
            // This is the position for the first parking index. OnlyASingleSceneLoad shows the
            // next index 80 units along x, at -5920.
            var far = new Vector3(-6000f, 2500.5f, -6008f);
            // Equipping to spot 0 moves the stored money to the parking position, and spot -1 puts
            // it back at the bay.
            Equip(cart, 0);
            Assert.Equal(far, money.transform.position);
            Equip(cart, -1);
            Assert.Equal(bay, money.transform.position);
            Equip(cart, 1);
            // Equipped to spot 1 and then disabled, the cart keeps its contents parked and still
            // holds 50. The unequipped cart disabled in the next test spills its contents instead.
            cart.gameObject.SetActive(false);
            Host.Run(0.5f);
            Assert.Equal(far, money.transform.position);
            Assert.Equal(50, cart.GetComponent<CartVault>().StoredValue);
        }

        [Fact]
        public void ADisabledDestroyedOrRescuedCartSpillsItsContents()
        {
            Host.Level();
            Resources.Add("Valuables/Vase", Cosmetic("Vase", CosmeticWorldObject.Rarity.Common));
            PhysGrabCart cart = Host.Cart();
            Host.Drop(cart, Host.Body<CosmeticWorldObject>("Vase", default));
            Stash(cart, 50f);
            CartVault vault = cart.GetComponent<CartVault>();
            // Disabling an unequipped cart empties the vault and releases its two stored bodies,
            // the vase copy and the money carrier.
            cart.gameObject.SetActive(false);
            Assert.Equal(0, vault.StoredValue);
            Assert.Equal(2, Detached());

            cart = Host.Cart(new Vector3(10f, 0f, 0f));
            Stash(cart, 30f);
            // Destroying only the vault component also releases its money, making three released
            // bodies, and removes the cart's screen from the registry.
            Object.Destroy(cart.GetComponent<CartVault>());
            Engine.Frame();
            Assert.Equal(3, Detached());
            Assert.Null(VaultRegistry.FindByScreen(cart.valueScreen));

            cart = Host.Cart(new Vector3(20f, 0f, 0f));
            PhysGrabObject money = Stash(cart, 40f);
            var room = new GameObject("Extraction").AddComponent<RoomVolume>();
            room.Extraction = true;
            cart.GetComponent<RoomVolumeCheck>().CurrentRooms.Add(room);
            Host.Run(0.1f);
            // In an extraction room, destroying the cart rescues it. The cart reappears at the
            // truck, and its money is released at (20, 0.5, 0), half a unit above where the cart
            // stood. The screen is cleared and four released bodies exist in all.
            cart.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
            Host.Run(0.5f);
            Assert.True(cart);
            Assert.Equal(Host.Truck.transform.position, cart.transform.position);
            Assert.Equal(new Vector3(20f, 0.5f, 0f), money.transform.position);
            Assert.Equal(0, cart.valueScreen.value);
            Assert.Equal(4, Detached());
        }

        [Fact]
        public void WithTheMasterSwitchOffNothingIsTakenOrKilledAndSwitchingOnSettlesAnew()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart();
            // With the master switch off for 1 s, the valuable stays in the cart and the enemy
            // lives.
            ModConfig.Enabled.Value = false;
            ValuableObject valuable = Host.Valuable(50f);
            Host.Drop(cart, valuable);
            EnemyRigidbody enemy = Enemy(cart);
            Host.Run(1f);
            Assert.True(valuable);
            Assert.False(Dead(enemy));
            ModConfig.Enabled.Value = true;
            // After switching on, the valuable is still there at 0.2 s and gone at 0.5 s, the same
            // settle window as a fresh drop, so time spent in the cart while switched off is not
            // counted.
            Host.Run(0.2f);
            Assert.True(valuable);
            Host.Run(0.3f);
            Assert.False(valuable);
            Assert.True(Dead(enemy));
        }

        [Fact]
        public void OnlyASingleSceneLoadClearsTheRegistryAndParkingIndexes()
        {
            Host.Level();
            PhysGrabCart kept = Host.Cart(small: true);
            Object.DontDestroyOnLoad(kept.gameObject);
            Stash(kept, 10f);
            Equip(kept, 0);
            // An additive load keeps the registry, so the kept cart is still found by its screen.
            // A second small cart then takes the next parking index, at -6000 + 80 = -5920.
            SceneManager.LoadScene("Level - Part", LoadSceneMode.Additive);
            Assert.Same(kept.GetComponent<CartVault>(), VaultRegistry.FindByScreen(kept.valueScreen));
            PhysGrabCart second = Host.Cart(small: true);
            PhysGrabObject money = Stash(second, 10f);
            Equip(second, 0);
            Assert.Equal(-5920f, money.transform.position.x);

            // A new level clears the registry and the parking indexes, so the third cart parks at
            // -6000 again.
            Host.Level();
            Assert.Null(VaultRegistry.FindByScreen(kept.valueScreen));
            PhysGrabCart third = Host.Cart(small: true);
            money = Stash(third, 10f);
            Equip(third, 0);
            Assert.Equal(-6000f, money.transform.position.x);
            // The kept cart survives level loads through DontDestroyOnLoad, so it is destroyed
            // here and a frame is run to finish the destruction.
            Object.Destroy(kept.gameObject);
            Engine.Frame();
        }

        /// <summary>
        /// Makes a value box with its value set through TinyContent.BoxValue and the given state.
        /// Passive boxes are taken in the first test, while Idle and Closed ones are left outside.
        /// </summary>
        private static ItemValuableBox Box(float value, ItemValuableBox.State state)
        {
            ItemValuableBox box = Host.Body<ItemValuableBox>("Value Box", default);
            TinyContent.BoxValue(box) = value;
            box.currentState = state;
            return box;
        }

        /// <summary>
        /// Builds a cosmetic prefab of the given rarity with Host.Prefab; the caller registers it
        /// under a path.
        /// </summary>
        private static GameObject Cosmetic(string name, CosmeticWorldObject.Rarity rarity)
        {
            GameObject prefab = Host.Prefab<CosmeticWorldObject>(name);
            prefab.GetComponent<CosmeticWorldObject>().rarity = rarity;
            return prefab;
        }

        /// <summary>
        /// Returns the body of the vault's current money carrier, read from the private _carrier
        /// field.
        /// </summary>
        private static PhysGrabObject Carrier(PhysGrabCart cart) =>
            Host.Field<CartVault, ValueCarrier>(cart.GetComponent<CartVault>(), "_carrier").Body;

        /// <summary>Lays a valuable in the cart and lets it settle into stored money.</summary>
        private static PhysGrabObject Stash(PhysGrabCart cart, float value)
        {
            Host.Drop(cart, Host.Valuable(value));
            Host.Run(0.5f);
            return Carrier(cart);
        }

        /// <summary>
        /// Sets the cart's inventory spot, where -1 means unequipped in these tests, and runs one
        /// frame so the vault reacts.
        /// </summary>
        private static void Equip(PhysGrabCart cart, int spot)
        {
            cart.GetComponent<ItemEquippable>().inventorySpot = spot;
            Engine.Frame();
        }

        /// <summary>Lays in the cart the grabbed body of an enemy whose health sits on its object.</summary>
        private static EnemyRigidbody Enemy(PhysGrabCart cart)
        {
            var go = new GameObject("Enemy");
            go.AddComponent<EnemyHealth>();
            EnemyRigidbody body = Host.Body<EnemyRigidbody>("Enemy Rigidbody", default);
            body.enemy = go.AddComponent<Enemy>();
            Host.Drop(cart, body);
            return body;
        }

        /// <summary>How many stored bodies there are, once all are detached and, 2 s on, still released.</summary>
        private static int Detached()
        {
            Host.Run(2f);
            TinyContent[] stored = Object.FindObjectsOfType<TinyContent>();
            Assert.All(stored, content => Assert.True(Host.Field<TinyContent, bool>(content, "_detached") && !content.GetComponent<Rigidbody>().isKinematic));
            return stored.Length;
        }

        /// <summary>
        /// Returns the private dead flag by reference, so tests can both read it and reset it, as
        /// the pacing test does.
        /// </summary>
        private static ref bool Dead(EnemyRigidbody body) => ref Host.Field<EnemyHealth, bool>(body.enemy.GetComponent<EnemyHealth>(), "dead");
    }
}
