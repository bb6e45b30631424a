/*
 * Checks how tiny bodies behave in a level, going only by the game state the tests can see. Each
 * test starts a level with Host.Level, which sets multiplayer and the master-client role. It
 * spawns room objects whose Photon instantiation data comes from Data, moves time on with
 * Engine.Frame or Host.Run, and then checks scale, value, health, parking, cosmetic extraction
 * order and map markers. Spawn, Data, Cosmetics, Overlay and Marker build the shared fixtures.
 * ModConfig.Enabled is global state that one test changes and then sets back to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using PocketCart.Core;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PocketCart.Tests
{
    public class TinyBodyTests
    {
        /// <summary>
        /// The expected scale of every tiny body, and also the first three entries of Data, so a
        /// match shows the scale was taken from the spawn data.
        /// </summary>
        private static readonly Vector3 Tiny = new Vector3(2e-7f, 1e-7f, 1e-7f);

        [Fact]
        public void TinySpawnIsRestoredHiddenShrunkAndParkedOnTheHostUntilDetached()
        {
            Host.Level(multiplayer: true);
            GameObject body = Spawn(Data(), typeof(ItemValuableBox), typeof(RoomVolumeCheck), typeof(Renderer));
            Host.Run(0.1f);
            // The scale is overwritten after the body has started, and the next assertion expects
            // Tiny to be applied again within one frame.
            body.transform.localScale = Vector3.one;
            Engine.Frame();

            Assert.Equal(Tiny, body.transform.localScale);
            Assert.True(body.GetComponent<Renderer>().forceRenderingOff);
            // The prefab preset is 999, so 450 shows that the value comes from the spawn data.
            Assert.Equal(450f, TinyContent.Current(body.GetComponent<ValuableObject>()));
            var box = body.GetComponent<ItemValuableBox>();
            Assert.Equal((450f, ItemValuableBox.State.Closed), (box.CurrentValue, box.currentState));
            // The room volume size is expected to shrink to 0.01 on each axis, whatever the body's
            // own scale is.
            Assert.Equal(Vector3.one * 0.01f, body.GetComponent<RoomVolumeCheck>().currentSize);
            var grab = body.GetComponent<PhysGrabObject>();
            // The parking only needs to show within two seconds of play, so the test waits rather
            // than checking a single frame.
            Host.Run(2f);
            Assert.True(grab.rb.isKinematic && grab.Indestructible);

            body.GetComponent<TinyContent>().Detach();
            // After Detach, Indestructible is expected to clear within the same two-second window.
            Host.Run(2f);
            Assert.False(grab.Indestructible);
        }

        [Fact]
        public void PeersRebuildWithoutParkingAndOtherSpawnDataIsLeftAlone()
        {
            // As a non-master peer the body is still rebuilt at Tiny scale, but it stays
            // non-kinematic and destructible.
            Host.Level(multiplayer: true, master: false);
            GameObject body = Spawn(Data());
            Host.Run(0.1f);
            var grab = body.GetComponent<PhysGrabObject>();
            Assert.Equal(Tiny, body.transform.localScale);
            Assert.False(grab.rb.isKinematic || grab.Indestructible);

            object[] other = Data();
            // Three inputs that must not be treated as tiny: a different tag at index 3, data cut
            // to eight entries with no health slot, and no data at all.
            other[3] = "Other.v1";
            foreach (object[] data in new[] { other, Data()[..8], null })
            {
                GameObject plain = Spawn(data);
                Engine.Frame();
                // The implicit bool on a Unity Object is false when the component is missing.
                Assert.False(plain.GetComponent<TinyContent>());
                Assert.Equal(Vector3.one, plain.transform.localScale);
            }
        }

        [Fact]
        public void GameValuationIsSkippedOnlyForTinyBodies()
        {
            Host.Level(multiplayer: true);
            GameObject body = Spawn(Data(value: 75f));
            // A plain valuable with no tiny data still keeps its ordinary value of 120.
            ValuableObject plain = Host.Valuable(120f);
            Engine.Frame();
            Assert.Equal(75f, TinyContent.Current(body.GetComponent<ValuableObject>()));
            Assert.Equal(120f, TinyContent.Current(plain));
        }

        [Fact]
        public void TinyBodyGetsItsSavedHealthBackAfterTheGameResetsIt()
        {
            Host.Level(multiplayer: true);
            GameObject saved = Spawn(Data(hp: 33), typeof(NotValuableObject));
            // An hp of -1 in the data leaves the health at 100, which is the value this test
            // expects after the game resets it.
            GameObject none = Spawn(Data(hp: -1), typeof(NotValuableObject));
            Host.Run(0.1f);
            Assert.Equal(33, Host.Field<NotValuableObject, int>(saved.GetComponent<NotValuableObject>(), "healthCurrent"));
            Assert.Equal(100, Host.Field<NotValuableObject, int>(none.GetComponent<NotValuableObject>(), "healthCurrent"));
        }

        [Fact]
        public void PhotonSpawnTeachesThePathSoACartRebuildsACosmeticByIt()
        {
            Host.Level(multiplayer: true);
            PhysGrabCart cart = Host.Cart();
            GameObject prefab = Host.Prefab<CosmeticWorldObject>("Tiny Hat");
            prefab.GetComponent<CosmeticWorldObject>().rarity = CosmeticWorldObject.Rarity.Rare;
            // The prefab is registered under a path so that PhotonNetwork.Instantiate can resolve
            // it; the cart is then expected to rebuild the hat from that same path.
            PhotonNetwork.PrefabPool.ResourceCache["Tiny/Hat"] = prefab;
            GameObject hat = PhotonNetwork.Instantiate("Tiny/Hat", Vector3.zero, Quaternion.identity);
            Engine.Frame();
            Host.Drop(cart, hat.GetComponent<PhysGrabObject>());
            Host.Run(0.5f);

            // The original hat is expected to be destroyed, leaving exactly one TinyContent copy
            // that keeps the Rare rarity.
            Assert.False(hat);
            TinyContent copy = Assert.Single(Object.FindObjectsOfType<TinyContent>());
            Assert.Equal(CosmeticWorldObject.Rarity.Rare, copy.GetComponent<CosmeticWorldObject>().rarity);
            // Index 4 of the copy's instantiation data is expected to hold the cart's view ID.
            Assert.Equal(cart.GetComponent<PhotonView>().ViewID, copy.GetComponent<PhotonView>().InstantiationData[4]);
        }

        [Fact]
        public void HostExtractsRarestFirstAndRestoresTheOrderEvenWhenExtractionThrows()
        {
            Host.Level();
            List<CosmeticWorldObject> list = RoundDirector.instance.cosmeticWorldObjects;
            CosmeticWorldObject[] rarest = Cosmetics();
            var point = new GameObject("Extraction").AddComponent<ExtractionPoint>();
            CosmeticWorldObject[] before = list.ToArray();
            point.ExtractCosmeticWorldObject();
            Assert.Equal(rarest, point.extracted);
            Assert.Equal(before, list);

            // The null at index 2 makes extraction throw. Even so, the list must come back with
            // its original order, null included, and the extracted sequence must be unchanged.
            list.Insert(2, null);
            before = list.ToArray();
            point.extracted.Clear();
            Assert.Throws<NullReferenceException>(point.ExtractCosmeticWorldObject);
            Assert.Equal(rarest, point.extracted);
            Assert.Equal(before, list);
        }

        [Fact]
        public void CosmeticsKeepTheGameOrderWhenDisabledOrOnAClient()
        {
            foreach (bool client in new[] { false, true })
            {
                Host.Level(multiplayer: client, master: !client);
                // The host pass runs with the feature off, and the client pass runs with it on but
                // as a non-master. In both passes the game's own list order is expected.
                ModConfig.Enabled.Value = client;
                Cosmetics();
                var point = new GameObject("Extraction").AddComponent<ExtractionPoint>();
                point.ExtractCosmeticWorldObject();
                Assert.Equal(RoundDirector.instance.cosmeticWorldObjects, point.extracted);
            }
            // Puts the shared config back so that later tests run with the feature on.
            ModConfig.Enabled.Value = true;
        }

        [Fact]
        public void RestoredOrderLeavesRemovedEntriesOutAndNewOnesLast()
        {
            Host.Level();
            CosmeticWorldObject[] c = Cosmetics();
            var list = new List<CosmeticWorldObject> { c[0], c[1], c[2] };
            var state = new CosmeticOrderState(list);
            // Traced: [c0,c1,c2] is reversed to [c2,c1,c0], c1 is removed to give [c2,c0], and c3
            // is inserted to give [c2,c3,c0]. Restore then yields c0 and c2 in their saved order,
            // with the new c3 appended.
            list.Reverse();
            list.Remove(c[1]);
            list.Insert(1, c[3]);
            state.Restore();
            Assert.Equal(new[] { c[0], c[2], c[3] }, list);
        }

        [Fact]
        public void StoredItemsGetNoMapMarkersWhileOthersKeepThem()
        {
            Host.Level(multiplayer: true);
            Transform overlay = Overlay();
            ValuableObject plain = Host.Valuable(10f);
            MapCustom plainCustom = plain.gameObject.AddComponent<MapCustom>();
            ValuableObject inner = Host.Valuable(20f);
            inner.gameObject.AddComponent<MapCustom>();
            // This marker is made for inner before inner is moved under the body.
            Marker(overlay).AddComponent<MapCustomEntity>().Parent = inner.transform;
            Host.Run(0.05f);

            // Markers made earlier go when the body starts; the body's own are never made.
            GameObject body = Spawn(Data(), typeof(MapCustom));
            inner.transform.parent = body.transform;
            Engine.Frame();
            ValuableObject gem = Host.Body<ValuableObject>("Gem", Vector3.zero);
            gem.gameObject.AddComponent<MapCustom>();
            gem.transform.parent = body.transform;
            Engine.Frame();
            // Only plain keeps a MapValuable. Inner and gem sit under the body, so both lose
            // theirs, including gem, which is parented there after the body has started.
            Assert.Equal(new[] { plain }, overlay.GetComponentsInChildren<MapValuable>().Select(m => m.target));
            Assert.Equal(new[] { plainCustom }, overlay.GetComponentsInChildren<MapCustomEntity>().Select(m => m.mapCustom));
        }

        [Fact]
        public void MarkersForStoredItemsAreRemovedWhenTheyStart()
        {
            Host.Level(multiplayer: true);
            Transform overlay = Overlay();
            GameObject body = Spawn(Data(), typeof(MapCustom));
            GameObject coin = Engine.Prefab("Tiny Coin");
            coin.AddComponent<PhotonView>();
            coin.AddComponent<ValuableObject>();
            PhotonNetwork.PrefabPool.ResourceCache["Tiny/Coin"] = coin;
            // A second tiny room object. Its own markers are expected never to appear, so only
            // plain's marker is left.
            PhotonNetwork.InstantiateRoomObject("Tiny/Coin", Vector3.zero, Quaternion.identity, 0, Data());
            ValuableObject plain = Host.Valuable(10f);
            Host.Run(0.05f);
            Assert.Equal(new[] { plain }, overlay.GetComponentsInChildren<MapValuable>().Select(m => m.target));

            var other = new GameObject("Other");
            // Three markers are added by hand that point at the body through target, Parent and
            // mapCustom. All three are expected to be removed.
            Marker(overlay).AddComponent<MapValuable>().target = body.GetComponent<ValuableObject>();
            Marker(overlay).AddComponent<MapCustomEntity>().Parent = body.transform;
            Marker(overlay).AddComponent<MapCustomEntity>().mapCustom = body.GetComponent<MapCustom>();
            MapCustomEntity kept = Marker(overlay).AddComponent<MapCustomEntity>();
            kept.Parent = other.transform;
            Engine.Frame();
            // Moving other afterwards shows that the kept marker still follows its parent.
            other.transform.position = Vector3.up;
            Host.Run(0.05f);
            Assert.Equal(new[] { kept }, overlay.GetComponentsInChildren<MapCustomEntity>());
            Assert.Equal(Vector3.up, kept.transform.position);
            Assert.Single(overlay.GetComponentsInChildren<MapValuable>());
        }

        /// <summary>
        /// Index 3 is the tag that marks tiny data, index 6 is the value and index 8 is the saved
        /// health.
        /// </summary>
        private static object[] Data(float value = 450f, int hp = 33) =>
            new object[] { Tiny.x, Tiny.y, Tiny.z, "PocketCart.Tiny.v2", 7, false, value, 2, hp };

        /// <summary>A room object from a fresh prefab, as TinyFactory.Spawn sends it to every peer.</summary>
        private static GameObject Spawn(object[] data, params Type[] parts)
        {
            // A fresh prefab is made on every call and registered under the same path, replacing
            // the last one. This lets each spawn carry only the extra components it asks for.
            GameObject prefab = Host.Prefab<ValuableObject>("Tiny Vase");
            prefab.GetComponent<ValuableObject>().dollarValuePreset = 999f;
            foreach (Type part in parts)
            {
                prefab.AddComponent(part);
            }
            PhotonNetwork.PrefabPool.ResourceCache["Tiny/Vase"] = prefab;
            return PhotonNetwork.InstantiateRoomObject("Tiny/Vase", Vector3.zero, Quaternion.identity, 0, data);
        }

        /// <summary>Cosmetics made in the order Rare (destroyed), Common, unknown, UltraRare, Common,
        /// Uncommon, Rare, listed mixed; returns them rarest first.</summary>
        private static CosmeticWorldObject[] Cosmetics()
        {
            var made = new List<CosmeticWorldObject>();
            // With the destroyed first entry, the list holds rarities 0, destroyed, 1, 0, 2, 9, 3.
            // The expected order is 3, 2, 1, then the Commons in creation order (index 1 before 4)
            // even though the list has 4 first, then 9, then the destroyed one.
            foreach (int rarity in new[] { 2, 0, 9, 3, 0, 1, 2 })
            {
                made.Add(new GameObject("Cosmetic").AddComponent<CosmeticWorldObject>());
                made[^1].rarity = (CosmeticWorldObject.Rarity)rarity;
            }
            Object.Destroy(made[0].gameObject);
            // The frame lets the Destroy take effect, so the list holds a destroyed object rather
            // than a live one.
            Engine.Frame();
            RoundDirector.instance.cosmeticWorldObjects.AddRange(new[] { 4, 0, 5, 1, 6, 2, 3 }.Select(i => made[i]));
            return new[] { 3, 6, 5, 1, 4, 2, 0 }.Select(i => made[i]).ToArray();
        }

        private static Transform Overlay()
        {
            // Markers are looked up under OverLayerParent, which is made a child of the map.
            var map = new GameObject("Map").AddComponent<Map>();
            map.OverLayerParent = new GameObject("Overlay").transform;
            map.OverLayerParent.parent = map.transform;
            return map.OverLayerParent;
        }

        private static GameObject Marker(Transform overlay)
        {
            // Parenting the marker under the overlay puts it in the set that the assertions
            // search.
            var marker = new GameObject("Marker");
            marker.transform.parent = overlay;
            return marker;
        }
    }
}
