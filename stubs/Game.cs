// Stand-in for the game itself (its classes in the global namespace): not the real game; it builds its own scenes and players.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public enum InputKey { Jump, Use, Grab }

public static class SemiFunc
{
    internal static int useDownFrame = -1;
    internal static float useUntil = -1f;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.stage == RunManager.Stage.Level;
    public static bool RunIsLobby() => RunManager.instance != null && RunManager.instance.stage == RunManager.Stage.Lobby;
    public static bool MenuLevel() => RunManager.instance == null || RunManager.instance.stage == RunManager.Stage.Menu;
    public static int StatGetRunCurrency() => StatsManager.instance.runCurrency;
    public static void StatSetRunCurrency(int value) => StatsManager.instance.runCurrency = value;
    /// <summary>
    /// In this stub InputDown and InputHold are only ever true for Use, and only as armed by
    /// Game.Use; the game reads the player's real input for every key.
    /// </summary>
    public static bool InputDown(InputKey key) => key == InputKey.Use && Time.frameCount == useDownFrame;
    public static bool InputHold(InputKey key) =>
        key == InputKey.Use && (Time.frameCount == useDownFrame || (Time.frameCount > useDownFrame && Time.time <= useUntil + Time.deltaTime * 0.5f));
    public static PlayerAvatar PlayerGetFromName(string name) =>
        GameDirector.instance == null ? null : GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p.playerName == name);
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel }
    public enum Stage { Menu, Level, Lobby, GameOver }

    public static RunManager instance;
    public Stage stage;
    public int levelsCompleted;
    /// <summary>Maps loaded in this run; a continue loads a new map of the same level.</summary>
    public int mapsLoaded;
    bool lossCalled;

    void Awake() => instance = this;

    /// <summary>Failed (Normal): game over. Completed from a level: the truck. Otherwise: a new map of the next level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_levelFailed && _changeLevelType == ChangeLevelType.Normal) Game.Load(Stage.GameOver);
        else if (_completedLevel && stage == Stage.Level)
        {
            levelsCompleted++;
            Game.Load(Stage.Lobby);
        }
        else Game.Load(Stage.Level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress()
    {
        levelsCompleted = 0;
        mapsLoaded = 0;
    }

    internal void Loaded() => lossCalled = false;

    /// <summary>When every player of a level is dead, the master fails the level once.</summary>
    void Update()
    {
        var players = GameDirector.instance.PlayerList;
        if (stage != Stage.Level || lossCalled || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (players.Count == 0 || players.Any(p => p != null && !p.isDisabled)) return;
        lossCalled = true;
        ChangeLevel(false, true, ChangeLevelType.Normal);
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public int runCurrency;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats()
    {
        runCurrency = 100;
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    void Awake() => instance = this;
}

public class MenuPage : MonoBehaviour { }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;

    void Awake() => instance = this;
}

public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public string steamID;
    public bool isLocal;
    public bool isDisabled;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerAvatarVisuals playerAvatarVisuals;

    public void PlayerDeath()
    {
        isDisabled = true;
        playerAvatarVisuals.gameObject.SetActive(false);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    public void Heal(int healAmount, bool effect)
    {
        PlayerAvatar avatar = GetComponent<PlayerAvatar>();
        if (!avatar.isDisabled) health = Mathf.Clamp(health + healAmount, 0, maxHealth);
    }

    public void Hurt(int damage, bool savingGrace)
    {
        PlayerAvatar avatar = GetComponent<PlayerAvatar>();
        if (avatar.isDisabled) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) avatar.PlayerDeath();
    }
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    float until;

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        isTumbling = _isTumbling;
        until = Time.time + 1f;
    }

    public void TumbleOverrideTime(float _time) => until = Time.time + _time;

    void Update()
    {
        if (isTumbling && Time.time >= until) isTumbling = false;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public float grabStrength = 1f;
    public float throwStrength = 1f;
}

/// <summary>The local player's body: falls under gravity to the ground (y = 0), hurt by hard landings, stopped by walls.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float overrideSpeedMultiplier = 1f;
    public float overrideSpeedTimer;
    public Vector3 velocity;
    float antiGravityTimer, moveForceTimer;
    Vector3 moveForce;

    void Awake() => instance = this;

    public void OverrideSpeed(float _speedMulti, float _time, float _lerpTime)
    {
        overrideSpeedMultiplier = _speedMulti;
        overrideSpeedTimer = _time;
    }

    public void AntiGravity(float _timer) => antiGravityTimer = Mathf.Max(antiGravityTimer, _timer);

    public void MoveForce(Vector3 direction, float amount, float time)
    {
        moveForce = direction * amount;
        moveForceTimer = time;
    }

    public void ForceImpulse(Vector3 force) => velocity += force;

    void Update()
    {
        float dt = Time.deltaTime;
        overrideSpeedTimer = Mathf.Max(0f, overrideSpeedTimer - dt);
        antiGravityTimer = Mathf.Max(0f, antiGravityTimer - dt);
        if (moveForceTimer > 0f)
        {
            moveForceTimer -= dt;
            velocity = moveForce;
        }
        else if (antiGravityTimer > 0f) velocity = velocity * (1f - dt);
        else velocity += Vector3.down * 9.81f * dt;
        Vector3 step = velocity * dt;
        // A wall (a box within the step and the body's 0.3 m, at chest height) stops the body's sideways motion.
        if (Physics.RaycastAll(transform.position + Vector3.up, step, step.magnitude + 0.3f, ~0, QueryTriggerInteraction.Ignore)
                .Any(h => !h.collider.transform.IsChildOf(transform)))
        {
            step = new Vector3(0f, step.y, 0f);
            velocity = new Vector3(0f, velocity.y, 0f);
        }
        Vector3 p = transform.position + step;
        if (p.y <= 0f && velocity.y <= 0f)
        {
            if (velocity.y < -8f) GetComponent<PlayerHealth>().Hurt(Mathf.RoundToInt((-velocity.y - 8f) * 5f), false);
            p.y = 0f;
            velocity = Vector3.zero;
        }
        transform.position = p;
    }
}

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover, Reminder, Bad }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public bool dollarValueSet;
    public bool discovered;

    /// <summary>The value counts from the valuable's first frame on.</summary>
    void Start() => dollarValueSet = true;

    public void Discover(ValuableDiscoverGraphic.State _state) => discovered = true;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();

    void Awake() => instance = this;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;

    void Awake() => Instance = this;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class PrefabRef
{
    public GameObject Prefab { get; }
    public PrefabRef(GameObject prefab) { Prefab = prefab; }
    public bool IsValid() => Prefab != null;
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public bool disabled;
    public Value value;
    public int maxAmountInShop = 1;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool heldByLocalPlayer;
}

public class ItemGun : MonoBehaviour { }
public class ItemOrb : MonoBehaviour { }

public class PhysGrabCart : MonoBehaviour
{
    public MeshRenderer cartMesh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (cartMesh == null) cartMesh = GetComponentInChildren<MeshRenderer>();
    }
}

/// <summary>The truck's screen: a sent message is typed on the screen's text on the next frame, after its nickname.</summary>
public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public string currentNickname = "";
    string pending;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSend(string playerName, string message)
    {
        currentNickname = "\n\n<color=#FFFFFF><b>" + playerName + ":</b></color>\n";
        pending = message;
    }

    void Update()
    {
        if (pending == null) return;
        GetComponentInChildren<TMP_Text>(true).text += currentNickname + pending;
        pending = null;
    }
}

public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        text.text = playerAvatar.playerName;
        text.color = new Color(1f, 1f, 1f, playerAvatar.isDisabled ? 0f : 0.6f);
    }
}

public class MenuPlayerListed : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        playerName.text = playerAvatar.playerName;
        playerName.color = new Color(0.8f, 0.8f, 0.8f, 1f);
    }
}

/// <summary>The host's handle on the game: boots it, loads its scenes and plays the player's part.</summary>
public static class Game
{
    /// <summary>The game's text font; it has the heart.</summary>
    public static readonly TMP_FontAsset Font = new TMP_FontAsset(
        string.Concat(Enumerable.Range(32, 95).Concat(Enumerable.Range(160, 96)).Select(c => (char)c)) + "♥") { name = "Jeu SDF" };
    static readonly float[] Values = { 450f, 1200f, 800f, 2600f, 300f, 1750f };

    /// <summary>Starts the game: its managers, its shop's base items, the main menu.</summary>
    public static void Boot()
    {
        PhotonNetwork.LeaveRoom();
        SemiFunc.useDownFrame = -1;
        var game = new GameObject("Jeu");
        Object.DontDestroyOnLoad(game);
        game.AddComponent<RunManager>();
        game.AddComponent<GameDirector>();
        game.AddComponent<MenuManager>();
        StatsManager stats = game.AddComponent<StatsManager>();
        var prefabs = new GameObject("Prefabs");
        prefabs.transform.SetParent(game.transform, false);
        prefabs.SetActive(false);
        foreach (Item item in new[]
        {
            ShopItem(prefabs, "Item Gun Handgun", "Pistolet", 10f, 14f, typeof(ItemGun), new Color(0.3f, 0.3f, 0.3f)),
            ShopItem(prefabs, "Item Orb Zero Gravity", "Orbe zéro gravité", 8f, 10f, typeof(ItemOrb), new Color(0.5f, 0.3f, 1f)),
            ShopItem(prefabs, "Item Health Pack Small", "Petite trousse de soin", 2f, 3f, null, new Color(1f, 0.2f, 0.2f)),
        })
            stats.itemDictionary[item.name] = item;
        stats.itemDictionary["Item Orb Zero Gravity"].prefab.Prefab.AddComponent<ParticleSystem>().Stop(); // its glow, off until used
        Load(RunManager.Stage.Menu);
    }

    static Item ShopItem(GameObject holder, string name, string displayName, float min, float max, System.Type script, Color color)
    {
        GameObject prefab = Box(name, holder.transform, Vector3.zero, new Vector3(0.15f, 0.15f, 0.3f), color);
        prefab.AddComponent<PhysGrabObject>();
        if (script != null) prefab.AddComponent(script);
        var item = new Item
        {
            name = name,
            itemName = displayName,
            value = new Value { name = name + " Value", valueMin = min, valueMax = max },
            prefab = new PrefabRef(prefab)
        };
        prefab.AddComponent<ItemAttributes>().item = item;
        return item;
    }

    /// <summary>A new run: progress reset, run stats started, level 1.</summary>
    public static void NewRun()
    {
        RunManager.instance.ResetProgress();
        StatsManager.instance.RunStartStats();
        Load(RunManager.Stage.Level);
    }

    public static void Load(RunManager.Stage stage)
    {
        RunManager run = RunManager.instance;
        run.stage = stage;
        if (stage == RunManager.Stage.Level) run.mapsLoaded++;
        string name = stage == RunManager.Stage.Level ? $"Niveau {run.levelsCompleted + 1} (carte {run.mapsLoaded})"
            : stage == RunManager.Stage.Lobby ? "Camion" : stage == RunManager.Stage.GameOver ? "Game Over" : "Menu principal";
        Engine.LoadScene(name, () =>
        {
            GameDirector.instance.PlayerList.Clear();
            GameDirector.instance.currentState = stage == RunManager.Stage.GameOver ? GameDirector.gameState.End : GameDirector.gameState.Main;
            if (stage == RunManager.Stage.Level) BuildLevel();
            if (stage == RunManager.Stage.Lobby) BuildLobby();
            run.Loaded();
        });
    }

    static GameObject Box(string name, Transform parent, Vector3 position, Vector3 size, Color color)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.transform.localScale = size;
        go.GetComponent<MeshRenderer>().sharedMaterial.color = color;
        return go;
    }

    static void BuildLevel()
    {
        Box("Sol", null, new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f), new Color(0.4f, 0.4f, 0.4f));
        Box("Mur", null, new Vector3(0f, 2f, 6f), new Vector3(12f, 4f, 0.5f), new Color(0.6f, 0.5f, 0.4f));
        Box("Toit de l'abri", null, new Vector3(12f, 3f, 0f), new Vector3(5f, 0.3f, 5f), new Color(0.3f, 0.2f, 0.2f));
        Truck(new Vector3(-4f, 0f, -3f), Quaternion.identity);
        var level = new GameObject("Niveau");
        level.AddComponent<Map>();
        ValuableDirector director = level.AddComponent<ValuableDirector>();
        for (int i = 0; i < Values.Length; i++)
        {
            GameObject v = Box("Objet de valeur " + (i + 1), level.transform, new Vector3(-10f + 4f * i, 0.25f, 15f), Vector3.one * 0.5f, new Color(1f, 0.8f, 0.2f));
            ValuableObject valuable = v.AddComponent<ValuableObject>();
            valuable.dollarValueOriginal = Values[i];
            director.valuableList.Add(valuable);
        }
        SpawnPlayers();
    }

    static void BuildLobby()
    {
        Box("Sol", null, new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), new Color(0.4f, 0.4f, 0.4f));
        Truck(new Vector3(0f, 0f, 3f), Quaternion.Euler(0f, 180f, 0f));
        SpawnPlayers();
        if (!PhotonNetwork.InRoom) return;
        var list = new GameObject("Liste des joueurs");
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            var row = new GameObject("Ligne " + avatar.playerName);
            row.transform.SetParent(list.transform, false);
            MenuPlayerListed listed = row.AddComponent<MenuPlayerListed>();
            listed.playerAvatar = avatar;
            listed.playerName = row.AddComponent<TextMeshProUGUI>();
            listed.playerName.font = Font;
        }
    }

    /// <summary>The truck: a body, a wall 0.3 m behind its screen, and the screen with its text.</summary>
    static void Truck(Vector3 position, Quaternion rotation)
    {
        var truck = new GameObject("Camion");
        truck.transform.position = position;
        truck.transform.rotation = rotation;
        Box("Paroi du camion", truck.transform, new Vector3(0f, 2f, -0.3f), new Vector3(8f, 4f, 0.2f), new Color(0.7f, 0.7f, 0.75f));
        var screen = new GameObject("Écran du camion");
        screen.transform.SetParent(truck.transform, false);
        screen.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        screen.AddComponent<TruckScreenText>();
        var text = new GameObject("Texte de l'écran");
        text.transform.SetParent(screen.transform, false);
        text.AddComponent<TextMeshPro>().font = Font;
    }

    /// <summary>The room's players side by side (or you alone), you with the controller and the camera,
    /// the others with their name tags.</summary>
    static void SpawnPlayers()
    {
        Player[] players = PhotonNetwork.PlayerList;
        for (int i = 0; i < players.Length; i++)
        {
            Player p = players[i];
            var go = new GameObject("Joueur " + p.NickName);
            go.transform.position = new Vector3(1.5f * i, 0f, 0f);
            PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
            avatar.playerName = p.NickName;
            avatar.steamID = "7656119800000000" + p.ActorNumber;
            avatar.isLocal = p.IsLocal;
            avatar.photonView = go.AddComponent<PhotonView>();
            avatar.photonView.Owner = p;
            avatar.physGrabber = go.AddComponent<PhysGrabber>();
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            avatar.tumble = go.AddComponent<PlayerTumble>();
            var visuals = new GameObject("Visuels");
            visuals.transform.SetParent(go.transform, false);
            avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
            GameDirector.instance.PlayerList.Add(avatar);
            if (avatar.isLocal)
            {
                PlayerAvatar.instance = avatar;
                go.AddComponent<PlayerController>();
                var camera = new GameObject("Caméra");
                camera.transform.SetParent(go.transform, false);
                camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                camera.AddComponent<Camera>();
                continue;
            }
            var tag = new GameObject("Nom au-dessus");
            tag.transform.SetParent(go.transform, false);
            tag.transform.localPosition = new Vector3(0f, 2.1f, 0f);
            WorldSpaceUIPlayerName name = tag.AddComponent<WorldSpaceUIPlayerName>();
            name.playerAvatar = avatar;
            name.text = tag.AddComponent<TextMeshProUGUI>();
            name.text.font = Font;
        }
    }

    static IEnumerable<PlayerAvatar> Players(string who) =>
        GameDirector.instance.PlayerList.Where(p => p != null && (who == "all" || (who == "me" ? p.isLocal : p.photonView.Owner.ActorNumber.ToString() == who)));

    /// <summary>Kills all, me, or the player with that actor number; false when nobody matched.</summary>
    public static bool Kill(string who)
    {
        var victims = Players(who).ToList();
        foreach (PlayerAvatar p in victims) p.playerHealth.Hurt(p.playerHealth.health, false);
        return victims.Count > 0;
    }

    /// <summary>Walks you there, sprinting: one point of energy a metre.</summary>
    public static void Go(Vector3 position)
    {
        PlayerController c = PlayerController.instance;
        c.EnergyCurrent = Mathf.Max(0f, c.EnergyCurrent - Vector3.Distance(c.transform.position, position));
        c.transform.position = position;
        c.velocity = Vector3.zero;
    }

    public static void Look(Vector3 target)
    {
        Transform camera = Camera.main.transform;
        camera.rotation = Quaternion.LookRotation(target - camera.position);
    }

    /// <summary>Presses Use on the next frame and holds it for the given seconds.</summary>
    public static void Use(float seconds)
    {
        SemiFunc.useDownFrame = Time.frameCount + 1;
        SemiFunc.useUntil = Time.time + seconds;
    }

    /// <summary>Discovers the first n valuables not yet discovered; returns how many.</summary>
    public static int Discover(int n)
    {
        var hidden = ValuableDirector.instance.valuableList.Where(v => v != null && !v.discovered).Take(n).ToList();
        foreach (ValuableObject v in hidden) v.Discover(ValuableDiscoverGraphic.State.Discover);
        return hidden.Count;
    }

    /// <summary>A cart two metres in front of you: its mesh and four wall colliders under "Murs".</summary>
    public static PhysGrabCart SpawnCart()
    {
        Transform me = PlayerAvatar.instance.transform;
        var cart = new GameObject("C.A.R.T");
        cart.transform.position = me.position + me.forward * 2f;
        var mesh = new GameObject("Mesh du caddie");
        mesh.transform.SetParent(cart.transform, false);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Caddie", vertices = new[] { new Vector3(-0.5f, 0f, -0.7f), new Vector3(0.5f, 0.6f, 0.7f) } };
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.2f, 0.4f, 0.9f) };
        var walls = new GameObject("Murs");
        walls.transform.SetParent(cart.transform, false);
        foreach (var (name, center, size) in new[]
        {
            ("Wall Gauche", new Vector3(-0.5f, 0.3f, 0f), new Vector3(0.05f, 0.6f, 1.4f)),
            ("Wall Droit", new Vector3(0.5f, 0.3f, 0f), new Vector3(0.05f, 0.6f, 1.4f)),
            ("Wall Avant", new Vector3(0f, 0.3f, 0.7f), new Vector3(1f, 0.6f, 0.05f)),
            ("Wall Arrière", new Vector3(0f, 0.3f, -0.7f), new Vector3(1f, 0.6f, 0.05f)),
        })
        {
            var wall = new GameObject(name);
            wall.transform.SetParent(walls.transform, false);
            BoxCollider box = wall.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }
        return cart.AddComponent<PhysGrabCart>();
    }

    /// <summary>Buys the item (by its shop name) and puts it in your hands; null when the shop has no such item.</summary>
    public static GameObject Buy(string itemName)
    {
        Item item = StatsManager.instance.itemDictionary.Values.FirstOrDefault(i => i.itemName == itemName || i.name == itemName);
        if (item == null || !item.prefab.IsValid()) return null;
        Transform hands = Camera.main.transform;
        foreach (PhysGrabObject held in hands.GetComponentsInChildren<PhysGrabObject>())
        {
            held.heldByLocalPlayer = false;
            held.transform.SetParent(null, true);
        }
        GameObject go = Object.Instantiate(item.prefab.Prefab, hands);
        go.transform.localPosition = new Vector3(0.3f, -0.3f, 0.6f);
        go.GetComponent<PhysGrabObject>().heldByLocalPlayer = true;
        return go;
    }

    /// <summary>Another player's wished size, as their TrioMod publishes it.</summary>
    public static bool SetSize(int actor, float factor)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.CurrentRoom.Players.TryGetValue(actor, out Player p)) return false;
        return p.SetCustomProperties(new Hashtable { { "trio.size", factor } });
    }
}
