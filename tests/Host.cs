/*
 * Loads the plug-in once per test process and builds the scene objects the tests act on. The
 * Plugin getter creates the plug-in on first use, after routing the console through Tee so that
 * everything written lands in Output, which TakeLog drains. Level touches Plugin first, then
 * reloads the scene, resets Photon room state and the config, and rebuilds the managers. Body,
 * Prefab and Cart all go through Dress, so every object gets the same physics parts and a fresh
 * view ID. Isolated reruns this assembly as a child process to execute one named static scenario
 * on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using HarmonyLib;
using Photon.Pun;
using PocketCart.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PocketCart.Tests
{
    /// <summary>
    /// The host's part for the tests: loads the plug-in once per process as BepInEx does, and
    /// builds run levels and objects the way the game would hand them over.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// The path is relative to the working directory, so each Isolated child, started in its
        /// own temp folder, reads and writes a config of its own.
        /// </summary>
        internal const string ConfigPath = "BepInEx/config/com.sybelio.pocket_cart.cfg";
        /// <summary>
        /// Shared by Tee, which appends every character written to the console, and by TakeLog,
        /// which empties it; LoadOutput is only a snapshot.
        /// </summary>
        private static readonly StringBuilder Output = new StringBuilder();
        private static Plugin _plugin;
        /// <summary>
        /// Dress pre-increments this counter, so the first view gets ID 101. The Photon stub
        /// numbers its spawns from 1001, so the two ranges meet only after 900 dressed objects.
        /// </summary>
        private static int _nextViewId = 100;

        internal static string LoadOutput { get; private set; }

        internal static Plugin Plugin
        {
            get
            {
                if (_plugin) return _plugin;
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                // Output is not cleared after loading, so the first TakeLog also returns the load
                // output.
                Console.SetOut(new Tee(Console.Out));
                var manager = new GameObject("BepInEx_Manager");
                // Keeps the plug-in alive through the single-mode scene loads that Level makes for
                // every test.
                UnityEngine.Object.DontDestroyOnLoad(manager);
                _plugin = manager.AddComponent<Plugin>();
                LoadOutput = Output.ToString();
                return _plugin;
            }
        }

        /// <summary>Everything the plug-in logged since the last call.</summary>
        internal static string TakeLog()
        {
            string text = Output.ToString();
            Output.Clear();
            return text;
        }

        internal static TruckSafetySpawnPoint Truck { get; private set; }

        internal static GameObject Surplus { get; private set; }

        /// <summary>A fresh generated run level, single player, in the main state, with default settings.</summary>
        internal static GameObject Level(bool multiplayer = false, bool master = true)
        {
            // Forces the plug-in to exist, with its load output captured, before any level object
            // is made.
            _ = Plugin;
            SceneManager.LoadScene("Level - Test", LoadSceneMode.Single);
            PhotonNetwork.InRoom = multiplayer;
            // With master false the master is a different Player object, so IsMasterClient is
            // false. With multiplayer false it is false either way, since it also requires InRoom.
            PhotonNetwork.MasterClient = master ? PhotonNetwork.LocalPlayer : new Photon.Realtime.Player(2);
            // The config entries are static, so a test that changes one would otherwise leak the
            // change into the next test.
            ModConfig.Enabled.Value = true;
            ModConfig.KillEnemiesInCart.Value = true;
            ModConfig.RescueCarts.Value = true;
            ModConfig.ReturnLeaverItems.Value = true;
            var level = new GameObject("Level");
            var run = level.AddComponent<RunManager>();
            run.levelMainMenu = new Level("Main Menu");
            run.levelShop = new Level("Shop");
            run.levelArena = new Level("Arena");
            run.levelCurrent = new Level("Level - Test");
            level.AddComponent<LevelGenerator>().Generated = true;
            level.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
            level.AddComponent<RoundDirector>();
            level.AddComponent<StatsManager>();
            level.AddComponent<ValuableDirector>();
            Truck = new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>();
            Truck.transform.position = new Vector3(0f, 0f, 50f);
            // The surplus prefab is made once per process and put in the pool cache under its
            // resource path, so a Photon spawn of that path finds it without Resources.Load.
            if (!Surplus)
            {
                Surplus = Prefab<ValuableObject>("Valuable Surplus Small");
                PhotonNetwork.PrefabPool.ResourceCache["Valuables/Valuable Surplus Small"] = Surplus;
            }
            level.AddComponent<AssetManager>().surplusValuableSmall = Surplus;
            Engine.Frame();
            return level;
        }

        /// <summary>A grabbable body with its rigidbody, impact detector, view and a T.</summary>
        internal static T Body<T>(string name, Vector3 at) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            Dress(go);
            return go.AddComponent<T>();
        }

        /// <summary>A prefab with the same parts, held as an asset.</summary>
        internal static GameObject Prefab<T>(string name) where T : Component
        {
            GameObject go = Engine.Prefab(name);
            Dress(go);
            go.AddComponent<T>();
            return go;
        }

        /// <summary>
        /// Each call takes the next view ID, so no two bodies built here share one.
        /// </summary>
        private static void Dress(GameObject go)
        {
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            go.AddComponent<PhotonView>().ViewID = ++_nextViewId;
        }

        internal static ValuableObject Valuable(float value, Vector3 at = default)
        {
            var valuable = Body<ValuableObject>("Valuable", at);
            valuable.dollarValuePreset = value;
            Engine.Frame();
            return valuable;
        }

        /// <summary>A cart as the level spawns it, with its bay, screen and rooms; its Start has run.</summary>
        internal static PhysGrabCart Cart(Vector3 at = default, bool small = false)
        {
            var go = new GameObject(small ? "Item Cart Small" : "Item Cart Medium");
            go.transform.position = at;
            Dress(go);
            go.GetComponent<PhysGrabObjectImpactDetector>().isCart = true;
            go.AddComponent<RoomVolumeCheck>();
            // Only small carts get ItemEquippable, and they take the small name; isSmallCart is
            // set to match before the frames run.
            if (small) go.AddComponent<ItemEquippable>();
            var bay = new GameObject("In Cart");
            bay.transform.parent = go.transform;
            // Drop moves items to this bay's world position, so a cart placed at the origin
            // receives them at (0, 0.5, 0).
            bay.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            bay.AddComponent<PhysGrabInCart>();
            var screen = new GameObject("Value Screen");
            screen.transform.parent = go.transform;
            screen.AddComponent<ValueScreen>();
            var cart = go.AddComponent<PhysGrabCart>();
            cart.isSmallCart = small;
            Engine.Frame();
            Engine.Frame();
            return cart;
        }

        /// <summary>Lays a body in the cart, as the cart's trigger would.</summary>
        internal static void Drop(PhysGrabCart cart, Component item)
        {
            item.transform.position = cart.physGrabInCart.transform.position;
            // Calls Add directly instead of relying on a trigger. The item must carry a
            // PhysGrabObject, which every object built through Dress has.
            cart.physGrabInCart.Add(item.GetComponent<PhysGrabObject>());
        }

        internal static void Run(float seconds) => Engine.Run(seconds);

        /// <summary>
        /// Uses Harmony's FieldRefAccess to return a ref to the named field, even a private one, so
        /// a test can both read it and assign through it.
        /// </summary>
        internal static ref TField Field<TObject, TField>(TObject target, string name) where TObject : class =>
            ref AccessTools.FieldRefAccess<TObject, TField>(name)(target);

        /// <summary>Keeps the console output and a copy of it for the tests to read.</summary>
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _inner;

            internal Tee(TextWriter inner) => _inner = inner;

            public override Encoding Encoding => _inner.Encoding;

            /// <summary>
            /// TextWriter's base Write overloads for strings and arrays end up in this
            /// per-character Write, so all of them are copied too.
            /// </summary>
            public override void Write(char value)
            {
                Output.Append(value);
                _inner.Write(value);
            }

            /// <summary>
            /// Overridden so that a whole line goes into Output in one append rather than character
            /// by character.
            /// </summary>
            public override void WriteLine(string value)
            {
                Output.AppendLine(value);
                _inner.WriteLine(value);
            }
        }
    }

    /// <summary>
    /// What only a new process shows (a first load, another plug-in set): a scenario run in a
    /// process of its own, in a folder of its own. This assembly is that process's program.
    /// </summary>
    internal static class Isolated
    {
        /// <summary>
        /// Starts "dotnet" on this test assembly with the type's full name and the scenario name,
        /// so the child process's Main runs just that scenario. It returns the child's standard
        /// output, and a non-zero exit fails the assertion with both output streams as its message.
        /// </summary>
        internal static string Run(Type type, string scenario)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Directory.CreateTempSubdirectory("pocketcart").FullName,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(typeof(Isolated).Assembly.Location);
            start.ArgumentList.Add(type.FullName);
            start.ArgumentList.Add(scenario);
            using Process process = Process.Start(start);
            // Standard error is read asynchronously while standard output is read to the end, so a
            // full error pipe cannot stall the child while the parent waits on output.
            Task<string> errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output + errors.Result);
            return output;
        }

        /// <summary>
        /// The scenario must be a static method with no parameters. Type.GetType finds the type by
        /// full name because it lives in this assembly, and a nested type's "+" in that name is
        /// accepted.
        /// </summary>
        private static void Main(string[] args) =>
            Type.GetType(args[0]).GetMethod(args[1], BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null);
    }
}
