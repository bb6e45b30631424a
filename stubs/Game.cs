// Stand-in for the game's own classes (global namespace): plain state that the host sets, plus the
// little behaviour that lets the plug-in's effect be seen (a cart's screen total, valuables taking
// their value and map markers, enemies taking damage). Not the game's code.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Holds game-side state that the host fills in, with static instances that each such class sets in
/// its own Awake, so a lookup through them stays null until that object has woken. SemiFunc tells
/// the level kind by comparing RunManager.levelCurrent with the menu, shop and arena Level
/// references, and it reads the room from PhotonNetwork. Each frame, the cart's Update takes the
/// items PhysGrabInCart still holds, dropping destroyed ones, and writes the sum of their dollar
/// values, each cut to an int, to its ValueScreen. A ValuableObject's value is set in its Start, so
/// it counts as zero until then.
/// </summary>
public class Level : Object
{
    public Level(string name) => this.name = name;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelShop;
    public Level levelArena;

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Main,
        Outro
    }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

/// <summary>Reads the level and the room from RunManager and PhotonNetwork.</summary>
public static class SemiFunc
{
    private static Level Current => RunManager.instance ? RunManager.instance.levelCurrent : null;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool MenuLevel() => Current && Current == RunManager.instance.levelMainMenu;

    public static bool RunIsShop() => Current && Current == RunManager.instance.levelShop;

    public static bool RunIsArena() => Current && Current == RunManager.instance.levelArena;

    public static bool RunIsLevel() => Current && !MenuLevel() && !RunIsShop() && !RunIsArena();

    public static PlayerAvatar PlayerAvatarLocal()
    {
        foreach (PlayerAvatar avatar in Object.FindObjectsOfType<PlayerAvatar>())
        {
            if (avatar.isLocal) return avatar;
        }
        return null;
    }
}

public class PhysGrabber : MonoBehaviour
{
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool dead;
    public bool spawned;
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 midPointOffset;
    public Vector3 boundingBox = Vector3.one;
    private bool isKinematic;
    private float indestructibleUntil;
    private bool deactivateResetOverridden;

    public Vector3 midPoint => transform.position + transform.rotation * Vector3.Scale(midPointOffset, transform.lossyScale);

    public Vector3 centerPoint => midPoint;

    /// <summary>Whether impacts may not destroy it now.</summary>
    public bool Indestructible => Time.time < indestructibleUntil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => rb = GetComponent<Rigidbody>();

    private void Start()
    {
        spawned = true;
        if (RoundDirector.instance) RoundDirector.instance.Track(this);
    }

    /// <summary>The kinematic state as every peer sees it.</summary>
    private void Update() => isKinematic = rb && rb.isKinematic;

    public void Teleport(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);

    public void OverrideIndestructible(float time) => indestructibleUntil = Time.time + time;

    public void OverrideDeactivateReset() => deactivateResetOverridden = true;

    public void DestroyPhysGrabObject()
    {
        dead = true;
        Destroy(gameObject);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isCart;
    public bool inCart;
    private PhysGrabCart currentCart;
    private float timerInCart;
    private float impactDisabledUntil;

    internal void EnterCart(PhysGrabCart cart)
    {
        currentCart = cart;
        inCart = true;
    }

    public void ImpactDisable(float time) => impactDisabledUntil = Time.time + time;

    /// <summary>What breaks an object for good: a death pit, or too hard a hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject()
    {
        PhysGrabObject body = GetComponent<PhysGrabObject>();
        if (body) body.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }
}

public class PhysGrabCart : MonoBehaviour
{
    public bool isSmallCart;
    public ValueScreen valueScreen;
    public PhysGrabInCart physGrabInCart;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!valueScreen) valueScreen = GetComponentInChildren<ValueScreen>();
        if (!physGrabInCart) physGrabInCart = GetComponentInChildren<PhysGrabInCart>();
    }

    /// <summary>Shows the dollar value of what lies in the cart.</summary>
    private void Update()
    {
        if (!valueScreen || !physGrabInCart) return;
        int total = 0;
        foreach (PhysGrabObject item in physGrabInCart.Items())
        {
            ValuableObject valuable = item.GetComponent<ValuableObject>();
            if (valuable) total += (int)valuable.DollarValue;
        }
        valueScreen.UpdateValue(total);
    }
}

public class PhysGrabInCart : MonoBehaviour
{
    public class CartObject
    {
        public PhysGrabObject physGrabObject;
    }

    private List<CartObject> inCartObjects = new List<CartObject>();

    /// <summary>What the cart's trigger does when an object lands in it.</summary>
    public void Add(PhysGrabObject item)
    {
        inCartObjects.Add(new CartObject { physGrabObject = item });
        PhysGrabObjectImpactDetector detector = item.GetComponent<PhysGrabObjectImpactDetector>();
        if (detector) detector.EnterCart(GetComponentInParent<PhysGrabCart>());
    }

    internal IEnumerable<PhysGrabObject> Items()
    {
        inCartObjects.RemoveAll(entry => !entry.physGrabObject);
        foreach (CartObject entry in inCartObjects) yield return entry.physGrabObject;
    }
}

public class ValueScreen : MonoBehaviour
{
    public int value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateValue(int newValue) => value = newValue;
}

public class ValuableObject : MonoBehaviour
{
    /// <summary>The value DollarValueSet gives this valuable.</summary>
    public float dollarValuePreset;
    private float dollarValueOriginal;
    private float dollarValueCurrent;
    private bool dollarValueSet;
    private bool committedToExtraction;

    internal float DollarValue => dollarValueCurrent;

    private void Start()
    {
        StartCoroutine(DollarValueSet());
        if (Map.Instance) Map.Instance.AddValuable(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator DollarValueSet()
    {
        DollarValueSetRPC(dollarValuePreset);
        yield break;
    }

    [PunRPC]
    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class ItemValuableBox : MonoBehaviour
{
    public enum State
    {
        Idle,
        Passive,
        Closed
    }

    private static HashSet<PhysGrabObject> claimedValuables = new HashSet<PhysGrabObject>();
    public State currentState;
    private float currentValue;

    public float CurrentValue => currentValue;
}

public class CosmeticWorldObject : MonoBehaviour
{
    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        UltraRare
    }

    public Rarity rarity;
    private bool exploding;
}

public class NotValuableObject : MonoBehaviour
{
    public int health = 100;
    private int healthCurrent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => healthCurrent = health;
}

public class ItemEquippable : MonoBehaviour
{
    /// <summary>-1 when in no inventory slot; an item in a slot is equipped.</summary>
    public int inventorySpot = -1;
    public int currentState;
    public int ownerViewId;
    private bool isEquipping;
    private bool isUnequipping;
    private bool isForceUnequipping;

    public bool IsEquipped() => inventorySpot >= 0;

    public PlayerAvatar GetOwnerPlayerAvatar()
    {
        foreach (PlayerAvatar avatar in FindObjectsOfType<PlayerAvatar>())
        {
            if (avatar.photonView && avatar.photonView.ViewID == ownerViewId) return avatar;
        }
        return null;
    }

    [PunRPC]
    public void RPC_UpdateItemState(int state, int spot, int ownerId)
    {
        currentState = state;
        inventorySpot = spot;
        ownerViewId = ownerId;
    }
}

public class ItemAttributes : MonoBehaviour
{
    private string instanceName;
}

public class ItemVehicle : MonoBehaviour
{
}

public class Enemy : MonoBehaviour
{
    private EnemyHealth Health;

    private void Awake() => Health = GetComponentInChildren<EnemyHealth>();
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    private int healthCurrent;
    private bool dead;

    private void Awake() => healthCurrent = health;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        healthCurrent -= damage;
        if (healthCurrent <= 0)
        {
            healthCurrent = 0;
            dead = true;
        }
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
}

public class RoomVolume : MonoBehaviour
{
    public bool Extraction;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public Vector3 CheckPosition;
    public Vector3 currentSize = Vector3.one;

    /// <summary>Finds the rooms whose box holds the check point now.</summary>
    public void CheckSet()
    {
        CurrentRooms.Clear();
        Vector3 point = transform.TransformPoint(CheckPosition);
        foreach (RoomVolume room in FindObjectsOfType<RoomVolume>())
        {
            BoxCollider box = room.GetComponent<BoxCollider>();
            if (box && box.Contains(point)) CurrentRooms.Add(room);
        }
    }
}

public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    private List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();

    private void Awake() => instance = this;

    internal void Track(PhysGrabObject body) => physGrabObjects.Add(body);
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject surplusValuableSmall;

    private void Awake() => instance = this;
}

public class PrefabRef
{
    public GameObject Prefab { get; set; }
    public string ResourcePath { get; set; }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<PrefabRef> valuables = new List<PrefabRef>();

    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();

    private void Awake() => instance = this;

    /// <summary>Records which item (by the hash of its name) a player keeps in a slot.</summary>
    public void PlayerInventoryUpdate(string steamID, string itemName, int spot, bool sync)
    {
        Dictionary<string, int>[] slots = { playerInventorySpot1, playerInventorySpot2, playerInventorySpot3 };
        slots[spot][steamID] = itemName.GetHashCode();
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public bool isLocal;
    private string steamID;

    private void Awake() => photonView = GetComponent<PhotonView>();
}

public class NetworkManager : MonoBehaviour
{
    /// <summary>The game's own handling of a player who left the room is not stood in for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerLeftRoom(Player otherPlayer)
    {
    }
}

public class ExtractionPoint : MonoBehaviour
{
    /// <summary>The cosmetics in the order they were extracted.</summary>
    public readonly List<CosmeticWorldObject> extracted = new List<CosmeticWorldObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractCosmeticWorldObject()
    {
        foreach (CosmeticWorldObject cosmetic in RoundDirector.instance.cosmeticWorldObjects)
        {
            cosmetic.transform.position = transform.position;
            extracted.Add(cosmetic);
        }
    }
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public Transform OverLayerParent;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddValuable(ValuableObject valuable) => Marker("Map Valuable").AddComponent<MapValuable>().target = valuable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCustom(MapCustom mapCustom)
    {
        var entity = Marker("Map Custom").AddComponent<MapCustomEntity>();
        entity.mapCustom = mapCustom;
        entity.Parent = mapCustom.transform;
        mapCustom.Entity = entity;
    }

    private GameObject Marker(string name)
    {
        var marker = new GameObject(name);
        marker.transform.parent = OverLayerParent ? OverLayerParent : transform;
        return marker;
    }
}

public class MapValuable : MonoBehaviour
{
    public ValuableObject target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (target) transform.position = target.transform.position;
    }
}

public class MapCustom : MonoBehaviour
{
    public bool autoAdd = true;
    private MapCustomEntity mapCustomEntity;

    internal MapCustomEntity Entity
    {
        set => mapCustomEntity = value;
    }

    private void Start()
    {
        if (autoAdd && Map.Instance) Map.Instance.AddCustom(this);
    }
}

public class MapCustomEntity : MonoBehaviour
{
    public MapCustom mapCustom;
    public Transform Parent;

    private void Start() => StartCoroutine(Logic());

    /// <summary>The marker follows its parent while it exists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Logic()
    {
        while (Parent)
        {
            transform.position = Parent.position;
            yield return null;
        }
    }
}
