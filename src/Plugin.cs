/*
 * Loads the mod. It binds every user setting into the BepInEx config file as static entries that
 * the feature components read directly. It then applies all Harmony patches in the assembly and
 * builds one hidden, persistent GameObject that carries one instance of each feature component.
 * The order inside Awake matters: settings are bound before patches and components exist, so any
 * of them may read Plugin's entries from their first call. All of this happens once, when BepInEx
 * loads the plugin.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrioMod
{
    /// <summary>
    /// BepInEx skips this plugin unless both hard dependencies have loaded, so the REPOLib types
    /// the features use are always available when Awake runs.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Vippy.ScalerCore", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id. BepInEx names the plugin's config file after this
        /// id, so changing it starts users on a fresh file with default settings.
        /// </summary>
        public const string Guid = "trio.triomod";
        public const string Name = "TrioMod";
        public const string Version = "1.1.1";

        /// <summary>
        /// Assigned first thing in Awake, before any binding or component, so anything started from
        /// Awake can log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Holds the single loaded plugin; it is assigned in Awake and never cleared.
        /// </summary>
        internal static Plugin Instance;

        // ---------- Config : vote continuer ----------
        internal static ConfigEntry<bool> VoteEnabled;
        /// <summary>
        /// Like every entry here, this stays null until Awake binds it. Reads go through .Value,
        /// which BepInEx clamps to the range given at binding, here 5 to 120 seconds.
        /// </summary>
        internal static ConfigEntry<float> VoteDuration;
        /// <summary>
        /// Range 0 to 99. Per its description 0 means no limit, so readers must treat 0 as
        /// unlimited rather than as zero continues.
        /// </summary>
        internal static ConfigEntry<int> VoteMaxContinues;
        internal static ConfigEntry<int> VoteMoneyPenalty;
        internal static ConfigEntry<bool> VoteDefaultContinue;
        /// <summary>
        /// Values come from the Unity Input System Key enum and are stored by name in the config
        /// file.
        /// </summary>
        internal static ConfigEntry<Key> VoteKeyYes;
        internal static ConfigEntry<Key> VoteKeyNo;

        // ---------- Config : carte ----------
        internal static ConfigEntry<bool> MapCounterEnabled;

        // ---------- Config : Noël ----------
        internal static ConfigEntry<bool> XmasCarts;
        internal static ConfigEntry<bool> XmasLight;
        internal static ConfigEntry<bool> SnowEnabled;
        internal static ConfigEntry<int> SnowAmount;

        // ---------- Config : taille joueur ----------
        internal static ConfigEntry<float> PlayerSize;
        internal static ConfigEntry<bool> PlayerSizeAllowed;
        internal static ConfigEntry<bool> SizeStatsEnabled;

        // ---------- Config : nouveaux objets ----------
        internal static ConfigEntry<bool> ItemsEnabled;
        internal static ConfigEntry<float> GrapplePrice;
        internal static ConfigEntry<float> GrappleRange;
        internal static ConfigEntry<float> GrappleSpeed;
        internal static ConfigEntry<float> JetpackPrice;
        internal static ConfigEntry<float> JetpackFuel;
        internal static ConfigEntry<float> JetpackSpeed;

        // ---------- Config : fantômes ----------
        internal static ConfigEntry<bool> GhostEnabled;
        internal static ConfigEntry<float> GhostCooldown;
        internal static ConfigEntry<float> GhostFirstDelay;

        // ---------- Config : roue des tailles ----------
        internal static ConfigEntry<bool> WheelEnabled;
        internal static ConfigEntry<Key> WheelKey;
        internal static ConfigEntry<int> WheelSpins;
        internal static ConfigEntry<float> WheelOffsetX;
        internal static ConfigEntry<float> WheelOffsetY;
        internal static ConfigEntry<Key> WheelPlaceKey;
        /// <summary>
        /// Per its description, the mod fills this in itself when the wheel is placed, rather than
        /// the user setting it by hand.
        /// </summary>
        internal static ConfigEntry<string> WheelPlacement;
        internal static ConfigEntry<float> WheelVolume;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // BepInEx finds a saved value by its section and key strings, so renaming either one
            // silently drops the user's setting back to the default. The numeric prefixes keep the
            // sections in order in the file.
            VoteEnabled = Config.Bind("1. Vote Continuer", "Activer", true,
                "Quand toute l'équipe meurt, un vote apparaît : continuer sur une nouvelle carte ou abandonner (Game Over normal).");
            // A ConfigDescription with an AcceptableValueRange bounds the value; entries bound
            // with only a plain string description have no bounds.
            VoteDuration = Config.Bind("1. Vote Continuer", "Durée du vote (secondes)", 20f,
                new ConfigDescription("Temps pour voter.", new AcceptableValueRange<float>(5f, 120f)));
            VoteMaxContinues = Config.Bind("1. Vote Continuer", "Continues max par partie", 3,
                new ConfigDescription("Nombre de fois où on peut continuer dans une même partie (0 = illimité).", new AcceptableValueRange<int>(0, 99)));
            VoteMoneyPenalty = Config.Bind("1. Vote Continuer", "Pénalité argent (%)", 25,
                new ConfigDescription("Pourcentage de l'argent perdu quand on continue.", new AcceptableValueRange<int>(0, 100)));
            VoteDefaultContinue = Config.Bind("1. Vote Continuer", "Continuer si personne ne vote", true,
                "Résultat si le temps est écoulé sans aucun vote. En cas d'égalité, on continue.");
            VoteKeyYes = Config.Bind("1. Vote Continuer", "Touche Continuer", Key.Y, "Touche pour voter Continuer.");
            VoteKeyNo = Config.Bind("1. Vote Continuer", "Touche Abandonner", Key.N, "Touche pour voter Abandonner.");

            MapCounterEnabled = Config.Bind("2. Carte", "Compteur des objets non scannés", true,
                "Affiche combien d'objets de valeur n'ont pas encore été découverts quand la carte est ouverte.");

            XmasCarts = Config.Bind("3. Noël", "Décorer les caddies", true,
                "Guirlandes, petit sapin et étoile sur les caddies (C.A.R.T).");
            XmasLight = Config.Bind("3. Noël", "Lumière de guirlande", true,
                "Ajoute une petite lumière colorée qui clignote sur chaque caddie.");
            SnowEnabled = Config.Bind("3. Noël", "Neige dehors", true,
                "De la neige tombe à l'extérieur (autour du camion, zones dehors). Elle s'arrête sous les toits.");
            SnowAmount = Config.Bind("3. Noël", "Quantité de neige", 60,
                new ConfigDescription("Plus c'est haut, plus il neige (attention aux petits PC).", new AcceptableValueRange<int>(10, 200)));

            // The 0.5 to 1.5 range matches the sizes SizeStats scales from: at 0.5, speed is about
            // 1.62 times normal and strength about 0.44 times normal.
            PlayerSize = Config.Bind("4. Taille du joueur", "Ma taille", 1f,
                new ConfigDescription("Ta taille (1 = normal, 0.6 = mini, 1.4 = géant). Visible par tout le monde.", new AcceptableValueRange<float>(0.5f, 1.5f)));
            PlayerSizeAllowed = Config.Bind("4. Taille du joueur", "Autoriser les tailles (hôte)", true,
                "Côté hôte : applique la taille choisie par chaque joueur.");
            // Checked at the top of every SizeStats.Update; while it is false, that component
            // applies nothing new.
            SizeStatsEnabled = Config.Bind("4. Taille du joueur", "La taille change vitesse et force", true,
                "Petit = rapide mais faible (x0.5 : vitesse x1.6, force x0.45). Grand = fort mais lent (x1.5 : force x1.6, vitesse x0.75).");

            ItemsEnabled = Config.Bind("5. Nouveaux objets", "Activer", true,
                "Ajoute le Grappin et le Propulseur au magasin. Tout le monde doit avoir le même réglage !");
            GrapplePrice = Config.Bind("5. Nouveaux objets", "Prix Grappin (x prix du pistolet)", 1.3f,
                new ConfigDescription("Multiplicateur du prix par rapport à l'objet de base.", new AcceptableValueRange<float>(0.2f, 5f)));
            GrappleRange = Config.Bind("5. Nouveaux objets", "Portée Grappin (m)", 30f,
                new ConfigDescription("", new AcceptableValueRange<float>(5f, 80f)));
            GrappleSpeed = Config.Bind("5. Nouveaux objets", "Vitesse Grappin", 12f,
                new ConfigDescription("", new AcceptableValueRange<float>(4f, 30f)));
            JetpackPrice = Config.Bind("5. Nouveaux objets", "Prix Propulseur (x prix de base)", 1.5f,
                new ConfigDescription("Multiplicateur du prix par rapport à l'objet de base.", new AcceptableValueRange<float>(0.2f, 5f)));
            JetpackFuel = Config.Bind("5. Nouveaux objets", "Carburant Propulseur (s)", 3f,
                new ConfigDescription("Secondes de vol avant de devoir recharger.", new AcceptableValueRange<float>(0.5f, 20f)));
            JetpackSpeed = Config.Bind("5. Nouveaux objets", "Vitesse Propulseur", 7f,
                new ConfigDescription("", new AcceptableValueRange<float>(2f, 20f)));

            GhostEnabled = Config.Bind("6. Fantômes", "Activer", true,
                "Quand tu es mort mais que d'autres sont en vie, tu reçois des cartes bonus/farces à lancer sur les vivants (touches 1, 2, 3).");
            GhostCooldown = Config.Bind("6. Fantômes", "Temps entre deux cartes (s)", 45f,
                new ConfigDescription("", new AcceptableValueRange<float>(10f, 300f)));
            GhostFirstDelay = Config.Bind("6. Fantômes", "Délai avant la première carte (s)", 10f,
                new ConfigDescription("", new AcceptableValueRange<float>(0f, 120f)));

            WheelEnabled = Config.Bind("7. Roue des tailles", "Activer", true,
                "Dans le camion, une roue à faire tourner : la case tirée devient ta taille (remplace « Ma taille »).");
            WheelKey = Config.Bind("7. Roue des tailles", "Touche", Key.T, "Touche pour faire tourner la roue.");
            WheelSpins = Config.Bind("7. Roue des tailles", "Tours par passage au camion", 1,
                new ConfigDescription("Nombre de lancers par joueur à chaque passage au camion (0 = illimité).", new AcceptableValueRange<int>(0, 10)));
            WheelOffsetX = Config.Bind("7. Roue des tailles", "Position roue (côté)", -1.1f,
                new ConfigDescription("Décalage de la roue à côté de l'écran du camion, en mètres.", new AcceptableValueRange<float>(-4f, 4f)));
            WheelOffsetY = Config.Bind("7. Roue des tailles", "Position roue (hauteur)", 0f,
                new ConfigDescription("Décalage vertical de la roue, en mètres.", new AcceptableValueRange<float>(-2f, 2f)));
            WheelPlaceKey = Config.Bind("7. Roue des tailles", "Touche pour placer la roue", Key.F6,
                "Dans le camion : vise un mur et appuie sur cette touche pour y accrocher la roue.");
            WheelPlacement = Config.Bind("7. Roue des tailles", "Emplacement enregistré", "",
                "Rempli automatiquement quand tu places la roue (vide = à côté de l'écran du camion).");
            WheelVolume = Config.Bind("7. Roue des tailles", "Volume des sons", 0.8f,
                new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));

            // Patches every Harmony-annotated class in this assembly under the Guid id. It runs
            // after binding so patch code can read the entries, and before the components so the
            // patches are already active when they start.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // One carrier object holds all the feature components, so they share a lifetime that
            // is independent of any scene.
            var runner = new GameObject("TrioMod_Runner");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad below keeps it alive across level loads, so each component exists
            // exactly once for the whole session.
            runner.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(runner);
            // AddComponent runs each component's Awake immediately, in this order, which is why
            // every config entry must be bound above.
            runner.AddComponent<ContinueVote>();
            runner.AddComponent<MapCounter>();
            runner.AddComponent<PlayerSizeSync>();
            runner.AddComponent<ItemHud>();
            runner.AddComponent<GhostCards>();
            runner.AddComponent<SizeWheel>();
            runner.AddComponent<Snow>();
            runner.AddComponent<SizeStats>();
            runner.AddComponent<PinkName>();

            // This is logged last, so its presence in the log shows that every step above
            // completed without throwing.
            Log.LogInfo($"{Name} {Version} chargé !");
        }
    }
}
