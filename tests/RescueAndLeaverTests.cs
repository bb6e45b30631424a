/*
 * Exercises the host-side protections. Carts and ItemVehicle bodies in or under an open death-pit
 * trigger are moved to the truck, and the game's destroy call sends them there instead of deleting
 * them. Items equipped by a player who leaves are released to the truck, or beside the host when
 * there is no truck. Each test builds a level with Host, drives time with Engine or Host.Run, and
 * checks positions, velocities, sent RPCs and StatsManager inventory. The negative cases replay
 * one scenario under each game state, setting or loaded plug-in that must make the mod stand
 * aside.
 */
using System;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using PocketCart.Core;
using UnityEngine;
using Xunit;

namespace PocketCart.Tests
{
    public class RescueAndLeaverTests
    {
        [Fact]
        public void CartsAndVehiclesInOrUnderAnOpenPitGoToTheTruck()
        {
            Host.Level();
            PhysGrabCart inPit = Host.Cart(new Vector3(0f, 0f, 0f));
            ItemVehicle underPit = Host.Body<ItemVehicle>("Buggy", new Vector3(20f, 0f, 0f));
            PhysGrabCart shielded = Host.Cart(new Vector3(40f, 0f, 0f));
            PhysGrabCart beside = Host.Cart(new Vector3(60f, 0f, 0f));
            // The first pit holds the cart at the origin, and the buggy sits 10 units below the
            // second pit. The cart at x=40 has a solid block at y=5 between it and its pit, so it
            // stays shielded. The last pit is offset 2 units from the cart at x=60.
            Pit(new Vector3(0f, 0f, 0f));
            Pit(new Vector3(20f, 10f, 0f));
            Pit(new Vector3(40f, 10f, 0f));
            Solid(new Vector3(40f, 5f, 0f));
            Pit(new Vector3(62f, 0f, 0f));
            // These motions must be cleared on rescue; the checks below expect zero velocity and
            // zero angular velocity.
            inPit.GetComponent<Rigidbody>().velocity = Vector3.down;
            underPit.GetComponent<Rigidbody>().angularVelocity = Vector3.up;
            // Off for a tick, the list is dropped, so rescue lists the carts as it comes back on.
            ModConfig.RescueCarts.Value = false;
            Engine.Frame(0.25f);
            ModConfig.RescueCarts.Value = true;

            // Checked within a quarter second.
            Engine.Frame(0.25f);
            Assert.True(AtTruck(inPit) && AtTruck(underPit));
            Assert.Equal(Vector3.zero, inPit.GetComponent<Rigidbody>().velocity);
            Assert.Equal(Vector3.zero, underPit.GetComponent<Rigidbody>().angularVelocity);
            // Exact positions prove that the shielded cart and the cart beside the pit were not
            // moved.
            Assert.Equal(new Vector3(40f, 0f, 0f), shielded.transform.position);
            Assert.Equal(new Vector3(60f, 0f, 0f), beside.transform.position);

            // A cart spawned mid-run is listed within three seconds.
            PhysGrabCart late = Host.Cart(new Vector3(62f, 0f, 0f));
            Engine.Run(3f, 0.25f);
            Assert.True(AtTruck(late));
        }

        [Fact]
        public void DestroyingACartOrVehicleSendsItToTheTruckWhileOthersAndTruckLessCartsDie()
        {
            Host.Level();
            PhysGrabCart cart = Host.Cart(new Vector3(5f, -20f, 0f));
            ItemVehicle buggy = Host.Body<ItemVehicle>("Buggy", new Vector3(9f, -20f, 0f));
            ValuableObject vase = Host.Valuable(100f);
            Destroy(cart);
            Destroy(buggy);
            Destroy(vase);
            // A destroyed Unity object tests false, so cart and buggy still existing means the
            // destroy call was turned into a move to the truck; the valuable is destroyed as
            // usual.
            Assert.True(cart && AtTruck(cart) && buggy && AtTruck(buggy));
            Assert.False(vase);

            // With no truck there is nowhere to send the cart, so its destruction goes ahead.
            UnityEngine.Object.Destroy(Host.Truck.gameObject);
            PhysGrabCart lost = Host.Cart();
            Destroy(lost);
            Assert.False(lost);
        }

        [Fact]
        public void OffTheHostsMainRunLevelOrWithRescueOffTheGameDestroysCarts()
        {
            // Each entry breaks one condition: main menu level, shop level, level not generated,
            // outro state, rescue off, mod off, and another player as master client.
            var setups = new Action<RunManager>[]
            {
                run => run.levelCurrent = run.levelMainMenu,
                run => run.levelCurrent = run.levelShop,
                _ => LevelGenerator.Instance.Generated = false,
                _ => GameDirector.instance.currentState = GameDirector.gameState.Outro,
                _ => ModConfig.RescueCarts.Value = false,
                _ => ModConfig.Enabled.Value = false,
                _ => PhotonNetwork.MasterClient = new Player(2)
            };
            foreach (Action<RunManager> setup in setups)
            {
                // Each pass rebuilds a multiplayer level and applies one setup before the cart and
                // pit exist; the cart must stay put for 3 s and then really die.
                setup(Host.Level(multiplayer: true).GetComponent<RunManager>());
                PhysGrabCart cart = Host.Cart();
                Pit(Vector3.zero);
                Engine.Run(3f, 0.25f);
                Assert.Equal(Vector3.zero, cart.transform.position);
                Destroy(cart);
                Assert.False(cart);
            }
        }

        [Fact]
        public void HalfASecondAfterAPlayerLeavesTheirEquippedItemsGoToTheTruck()
        {
            Host.Level(multiplayer: true);
            // Only the host and "stay" are in PlayerList, and the gone avatar is destroyed, so the
            // gun and drone point at a view ID that is no longer present.
            PlayerAvatar host = Avatar("host", true), stay = Avatar("stay", false), gone = Avatar("gone", false);
            GameDirector.instance.PlayerList.AddRange(new[] { host, stay });
            ItemEquippable gun = Item("Gun", gone, 0), drone = Item("Drone", gone, 1);
            // The kept item belongs to a remaining player and the loose one has spot -1, so
            // neither may be released.
            ItemEquippable kept = Item("Orb", stay, 0), loose = Item("Mine", gone, -1);
            StatsManager stats = StatsManager.instance;
            // The inventory records are stored per steam ID; the calls for slots 0 and 1 of "gone"
            // must be cleared, and slot 2 of "stay" must be kept.
            stats.PlayerInventoryUpdate("gone", "Gun", 0, true);
            stats.PlayerInventoryUpdate("gone", "Drone", 1, true);
            stats.PlayerInventoryUpdate("stay", "Gun", 2, true);
            // The probe records the force-unequip flag at the moment the release RPC runs.
            ReleaseProbe probe = gun.gameObject.AddComponent<ReleaseProbe>();
            UnityEngine.Object.Destroy(gone.gameObject);
            // Clears the earlier log so that the final check sees only the output of the leave.
            Host.TakeLog();

            Leave();
            // At 0.45 s the gun is still in slot 0 and at 0.55 s it has moved, which pins the
            // release delay near half a second.
            Host.Run(0.45f);
            Assert.Equal(0, gun.inventorySpot);
            Host.Run(0.1f);

            Assert.Equal(Host.Truck.transform.position, gun.transform.position);
            // Each further item is stacked 0.3 units above the previous one.
            Assert.Equal(Host.Truck.transform.position + Vector3.up * 0.3f, drone.transform.position);
            foreach (ItemEquippable item in new[] { gun, drone })
            {
                // Each released item gets state 3, spot -1 and the host's view ID, exactly one RPC
                // sent to All, and the force-unequip flag.
                Assert.Equal((3, -1, host.photonView.ViewID), (item.currentState, item.inventorySpot, item.ownerViewId));
                Assert.Equal(RpcTarget.All, Assert.Single(item.GetComponent<PhotonView>().Sent).Target);
                Assert.True(Host.Field<ItemEquippable, bool>(item, "isForceUnequipping"));
            }
            Assert.True(probe.Forced);
            Assert.Equal((0, -1), (kept.inventorySpot, loose.inventorySpot));
            Assert.False(AtTruck(kept) || AtTruck(loose));
            // Following the calls above, playerInventorySpot1 to 3 hold slots 0 to 2; a cleared
            // slot stores the hash of an empty name.
            Assert.Equal("".GetHashCode(), stats.playerInventorySpot1["gone"]);
            Assert.Equal("".GetHashCode(), stats.playerInventorySpot2["gone"]);
            Assert.Equal("Gun".GetHashCode(), stats.playerInventorySpot3["stay"]);
            Assert.Contains("[Rescued] Gun, Drone -> truck (owner left)", Host.TakeLog());
        }

        [Fact]
        public void WithoutATruckLeaverItemsStackBesideTheHost()
        {
            Host.Level(multiplayer: true);
            PlayerAvatar host = Avatar("host", true), gone = Avatar("gone", false);
            // Without a truck the items land at the host's position plus (0, 0.5, 1), which is
            // (10, 0.5, 1), and the next one sits 0.3 units higher.
            host.transform.position = new Vector3(10f, 0f, 0f);
            ItemEquippable gun = Item("Gun", gone, 0), drone = Item("Drone", gone, 1);
            UnityEngine.Object.Destroy(gone.gameObject);
            UnityEngine.Object.Destroy(Host.Truck.gameObject);
            Host.TakeLog();

            Leave();
            Host.Run(0.6f);
            Assert.Equal(new Vector3(10f, 0.5f, 1f), gun.transform.position);
            Assert.Equal(new Vector3(10f, 0.8f, 1f), drone.transform.position);
            Assert.Contains("[Rescued] Gun, Drone -> host (owner left)", Host.TakeLog());
        }

        [Fact]
        public void OffTheHostsGeneratedRunLevelOrWithReturnOffLeaverItemsStay()
        {
            // Unlike the cart cases, the arena level is also excluded here, and the outro state is
            // not tested.
            var setups = new Action<RunManager>[]
            {
                run => run.levelCurrent = run.levelMainMenu,
                run => run.levelCurrent = run.levelShop,
                run => run.levelCurrent = run.levelArena,
                _ => LevelGenerator.Instance.Generated = false,
                _ => ModConfig.ReturnLeaverItems.Value = false,
                _ => ModConfig.Enabled.Value = false,
                _ => PhotonNetwork.MasterClient = new Player(2)
            };
            foreach (Action<RunManager> setup in setups)
            {
                setup(Host.Level(multiplayer: true).GetComponent<RunManager>());
                // Spot 0 after 0.6 s means the item was never released.
                Assert.Equal(0, Orphan().inventorySpot);
            }
        }

        [Fact]
        public void WithRepoLateJoinLoadedRescueAndLeaverReleaseStayOff()
        {
            // The scenario runs through Isolated.Run and reports through its output, which must
            // contain the hand-off message.
            string output = Isolated.Run(typeof(RescueAndLeaverTests), nameof(LateJoinScenario));
            Assert.Contains("RepoLateJoin found: cart rescue / leaver items left to it.", output);
        }

        private static void LateJoinScenario()
        {
            // Registering this key before the level loads is what makes the mod leave both jobs
            // alone; the entry itself is an empty PluginInfo.
            Chainloader.PluginInfos["repolatejoin.unified"] = new BepInEx.PluginInfo();
            Host.Level(multiplayer: true);
            PhysGrabCart cart = Host.Cart();
            Pit(Vector3.zero);
            Assert.Equal(0, Orphan().inventorySpot);
            Engine.Run(3f, 0.25f);
            Assert.Equal(Vector3.zero, cart.transform.position);
            Destroy(cart);
            Assert.False(cart);
        }

        /// <summary>An item equipped by a player who then leaves, as it is 0.6 s later.</summary>
        private static ItemEquippable Orphan()
        {
            Avatar("host", true);
            PlayerAvatar gone = Avatar("gone", false);
            ItemEquippable item = Item("Gun", gone, 0);
            UnityEngine.Object.Destroy(gone.gameObject);
            Leave();
            // 0.6 s is past the half-second release delay, so an item still in its spot was
            // deliberately left.
            Host.Run(0.6f);
            return item;
        }

        private static void Pit(Vector3 at)
        {
            // A pit is a trigger BoxCollider on the Triggers layer with a HurtCollider flagged
            // deathPit.
            var pit = new GameObject("Death Pit") { layer = LayerMask.NameToLayer("Triggers") };
            pit.transform.position = at;
            pit.AddComponent<BoxCollider>().isTrigger = true;
            pit.AddComponent<HurtCollider>().deathPit = true;
        }

        private static void Solid(Vector3 at)
        {
            var ceiling = new GameObject("Ceiling");
            ceiling.transform.position = at;
            // This collider is not a trigger, so it counts as solid ground between a body and a
            // pit above it.
            ceiling.AddComponent<BoxCollider>();
        }

        /// <summary>
        /// Exact vector equality holds because a rescue copies the truck's position.
        /// </summary>
        private static bool AtTruck(Component body) => body.transform.position == Host.Truck.transform.position;

        private static void Destroy(Component body)
        {
            // Calls the patched destroy entry point, then runs a frame so that Unity's deferred
            // destruction has happened before the checks.
            body.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
            Engine.Frame();
        }

        private static PlayerAvatar Avatar(string steamId, bool local)
        {
            PlayerAvatar avatar = Host.Body<PlayerAvatar>(steamId, Vector3.zero);
            avatar.isLocal = local;
            // Host.Field is written through as an assignable reference to the private steamID.
            Host.Field<PlayerAvatar, string>(avatar, "steamID") = steamId;
            return avatar;
        }

        private static ItemEquippable Item(string name, PlayerAvatar owner, int spot)
        {
            // Items start at y=-5, away from both the truck and the host position.
            ItemEquippable item = Host.Body<ItemEquippable>(name, new Vector3(0f, -5f, 0f));
            item.inventorySpot = spot;
            item.ownerViewId = owner.photonView.ViewID;
            // The instanceName set here is the name that the rescue log prints.
            Host.Field<ItemAttributes, string>(item.gameObject.AddComponent<ItemAttributes>(), "instanceName") = name;
            return item;
        }

        /// <summary>Sees, as the release RPC runs on the host, whether the item is marked force-unequipped.</summary>
        private sealed class ReleaseProbe : MonoBehaviour
        {
            internal bool Forced;

            /// <summary>
            /// Named like the item's state RPC, so it is invoked on the same object when that RPC
            /// is delivered.
            /// </summary>
            [PunRPC]
            public void RPC_UpdateItemState(int state, int spot, int ownerId) =>
                Forced = Host.Field<ItemEquippable, bool>(GetComponent<ItemEquippable>(), "isForceUnequipping");
        }

        /// <summary>
        /// Player 2 is not the local host, so this is a remote player leaving.
        /// </summary>
        private static void Leave() => new GameObject("Network Manager").AddComponent<NetworkManager>().OnPlayerLeftRoom(new Player(2));
    }
}
