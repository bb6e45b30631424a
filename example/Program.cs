// The host's part, as BepInEx and the game would play it: load the plug-in, load a generated run
// level with one cart, drop in valuables worth the dollar values given on the command line, run
// about two seconds and print what the cart's screen shows.
// Usage: dotnet run --project example -- 120 80
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// BepInEx finds the plug-in class by its attribute and adds it to a kept GameObject.
var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
Type pluginType = Assembly.Load("PocketCart").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
manager.AddComponent(pluginType);

SceneManager.LoadScene("Level - Generated", LoadSceneMode.Single);
var level = new GameObject("Level");
var run = level.AddComponent<RunManager>();
run.levelMainMenu = new Level("Main Menu");
run.levelShop = new Level("Shop");
run.levelCurrent = new Level("Level - Generated");
level.AddComponent<LevelGenerator>().Generated = true;
level.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>();

// The small surplus valuable the vault keeps its money in.
GameObject surplus = Engine.Prefab("Valuable Surplus Small");
surplus.AddComponent<Rigidbody>();
surplus.AddComponent<PhysGrabObject>();
surplus.AddComponent<PhysGrabObjectImpactDetector>();
surplus.AddComponent<ValuableObject>();
surplus.AddComponent<PhotonView>();
level.AddComponent<AssetManager>().surplusValuableSmall = surplus;

var cart = new GameObject("Item Cart Medium");
cart.AddComponent<Rigidbody>();
cart.AddComponent<PhysGrabObject>();
cart.AddComponent<PhysGrabObjectImpactDetector>().isCart = true;
cart.AddComponent<PhotonView>().ViewID = 1;
cart.AddComponent<RoomVolumeCheck>();
var bay = new GameObject("In Cart");
bay.transform.parent = cart.transform;
var inCart = bay.AddComponent<PhysGrabInCart>();
var screen = new GameObject("Value Screen");
screen.transform.parent = cart.transform;
ValueScreen valueScreen = screen.AddComponent<ValueScreen>();
cart.AddComponent<PhysGrabCart>();
Engine.Frame();

foreach (string arg in args)
{
    var valuable = new GameObject("Valuable");
    valuable.AddComponent<Rigidbody>();
    var body = valuable.AddComponent<PhysGrabObject>();
    valuable.AddComponent<PhysGrabObjectImpactDetector>();
    valuable.AddComponent<ValuableObject>().dollarValuePreset = float.Parse(arg, CultureInfo.InvariantCulture);
    Engine.Frame();
    inCart.Add(body);
}

Engine.Run(2f);
Console.WriteLine("Cart screen: $" + valueScreen.value);
