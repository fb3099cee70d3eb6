// The start: loads TrioMod as the loader does, then reads the player's commands (from FILE, or standard input)
// and prints what the game shows. Usage: dotnet run --project example -- [FILE]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    /// <summary>
    /// Numbers in commands are parsed with the invariant culture, so "1.5" reads as one and a half
    /// whatever the machine's culture is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static void Main(string[] args)
    {
        // The plug-in is added before the game boots, so it already exists when Boot loads the
        // main menu.
        Chainloader.Load(typeof(TrioMod.Plugin));
        Game.Boot();
        // Commands come from the file named by the first argument, otherwise from standard input;
        // the loop ends when ReadLine returns null at the end of input.
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped and not echoed.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // rest is the line after the command word with its inner spaces kept, so "buy Petite
            // trousse de soin" passes "Petite trousse de soin" whole. A missing word (a[0] past
            // the end of the array), a number that does not parse or an unknown key lands in the
            // first catch. A null reference, for example a command that needs a level while the
            // menu is loaded, lands in the second. The loop then goes on with the next line.
            try { Run(a[0], a.Skip(1).ToArray(), line.Substring(a[0].Length).Trim()); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine($"bad argument for {a[0]}: {e.Message}");
            }
            catch (NullReferenceException)
            {
                Console.WriteLine($"{a[0]}: nothing to do that on here (start a run first?)");
            }
        }
    }

    static float F(string s) => float.Parse(s, Inv);
    /// <summary>
    /// Exactly three numbers are read; fewer throw IndexOutOfRangeException and are reported as a
    /// bad argument.
    /// </summary>
    static Vector3 V(string[] a) => new Vector3(F(a[0]), F(a[1]), F(a[2]));

    static void Run(string cmd, string[] a, string rest)
    {
        RunManager run = RunManager.instance;
        switch (cmd)
        {
            case "run": Game.NewRun(); break;
            case "lobby":
                // ChangeLevel(true, ...) only goes to the truck when the stage is Level; from
                // anywhere else it would load a new level map. The check keeps "lobby" from doing
                // that.
                if (!SemiFunc.RunIsLevel()) { Console.WriteLine("lobby: not in a level"); return; }
                run.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
                break;
            // With neither flag set, ChangeLevel always loads the next map of a level.
            case "level": run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal); break;
            case "room":
                if (a.Length == 0) throw new ArgumentException("room NAME...");
                PhotonNetwork.JoinRoom(a);
                // Avatars are built only when a scene loads (SpawnPlayers runs from Game.Load), so
                // joining does not add players to the current scene.
                Console.WriteLine("room: " + string.Join(", ", PhotonNetwork.PlayerList.Select(p => $"{p.NickName} ({p.ActorNumber})")) + "; players appear from the next scene");
                return;
            case "master":
                // The actor number is looked up in the current room; outside a room, or for an
                // unknown number, this throws and is reported as a bad argument.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.CurrentRoom.Players.TryGetValue(int.Parse(a[0]), out var m))
                    throw new ArgumentException("no such actor in a room: " + a[0]);
                PhotonNetwork.SetMasterClient(m);
                break;
            case "wait": Engine.Run(F(a[0])); break;
            case "press":
                // Key names are matched ignoring case, so "space" gives Key.Space. One frame is
                // then run so that the press is seen.
                Keyboard.current.Press(Enum.Parse<Key>(a[0], true));
                Engine.Frame();
                break;
            case "use":
                // With no argument the hold lasts 0 s, a single press. Game.Use arms the press for
                // the next frame, Engine.Frame runs that frame, and the remaining s - deltaTime
                // seconds are run afterwards, so the total time is about s. For s = 1 and a 0.02 s
                // frame, the remaining time is 0.98 s.
                float s = a.Length > 0 ? F(a[0]) : 0f;
                Game.Use(s);
                Engine.Frame();
                Engine.Run(s - Time.deltaTime);
                break;
            case "look": Game.Look(V(a)); break;
            case "go": Game.Go(V(a)); break;
            case "kill": if (!Game.Kill(a[0])) Console.WriteLine("kill: nobody is " + a[0]); break;
            case "map":
                if (Map.Instance == null) { Console.WriteLine("map: no map here"); return; }
                // Anything other than "open" or "close" throws and is reported as a bad argument.
                Map.Instance.Active = a[0] == "open" ? true : a[0] == "close" ? false : throw new ArgumentException("open|close");
                break;
            case "discover": Console.WriteLine("discovered " + Game.Discover(int.Parse(a[0]))); break;
            case "cart":
                Console.WriteLine("cart at " + Game.SpawnCart().transform.position);
                Engine.Frame();
                break;
            case "buy":
                GameObject bought = Game.Buy(rest);
                Console.WriteLine(bought != null ? "in your hands: " + bought.name : "the shop has no " + rest);
                break;
            case "size": if (!Game.SetSize(int.Parse(a[0]), F(a[1]))) Console.WriteLine("size: no such actor in a room"); break;
            case "net":
                // The first word is the event code (a byte), the second is the sender's actor
                // number, and each further word becomes an int, float, bool or string through
                // Typed.
                object[] data = a.Skip(2).Select(Typed).ToArray();
                PhotonNetwork.Receive(byte.Parse(a[0]), int.Parse(a[1]), data);
                break;
            case "chat":
                // The first word is the sender's name; the remaining words are joined with single
                // spaces into the message.
                TruckScreenText.instance.ChatMessageSend(a[0], string.Join(" ", a.Skip(1)));
                break;
            case "screen": foreach (string l in Engine.Labels) Console.WriteLine(l); break;
            case "state": State(); break;
            case "tree":
                // With no name, every root's whole subtree is printed. With a name, every
                // transform of that exact name under each root, inactive ones included, is printed
                // with its own subtree.
                foreach (GameObject root in Engine.Roots)
                    if (rest.Length == 0) Tree(root.transform, 0);
                    else foreach (Transform t in root.GetComponentsInChildren<Transform>(true).Where(t => t.name == rest)) Tree(t, 0);
                break;
            default: Console.WriteLine("unknown command: " + cmd); break;
        }
    }

    /// <summary>
    /// Integers are tried first, and floats only when the word has a dot: "3" gives int 3, "3.5"
    /// gives float 3.5, and "1e5" stays a string. The bool test is case-sensitive, so "True" stays
    /// a string.
    /// </summary>
    static object Typed(string s) =>
        int.TryParse(s, NumberStyles.Integer, Inv, out int i) ? i
        : s.Contains('.') && float.TryParse(s, NumberStyles.Float, Inv, out float f) ? f
        : s == "true" || s == "false" ? s == "true"
        : (object)s;

    /// <summary>
    /// Arrays are shown recursively in brackets. Floats get at most three decimals ("0.###" turns
    /// 1.23456 into 1.235), and bools are lower case.
    /// </summary>
    static string Show(object o) => o is object[] arr ? "[" + string.Join(", ", arr.Select(Show)) + "]"
        : o is float f ? f.ToString("0.###", Inv) : o is bool b ? (b ? "true" : "false") : Convert.ToString(o, Inv);

    static void State()
    {
        RunManager run = RunManager.instance;
        Console.WriteLine($"scene: {Engine.SceneName}; levels completed {run.levelsCompleted}; currency {SemiFunc.StatGetRunCurrency()}" +
            (run.stage == RunManager.Stage.GameOver ? "; GAME OVER" : ""));
        // Null entries are skipped. Energy is printed only where a PlayerController exists, and
        // the name tag only where a WorldSpaceUIPlayerName exists. In the game's scenes the first
        // belongs to the local player and the second to the others.
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList.Where(p => p != null))
        {
            var tag = p.GetComponentInChildren<WorldSpaceUIPlayerName>();
            var c = p.GetComponent<PlayerController>();
            Console.WriteLine($"player {p.photonView.Owner.ActorNumber} {p.playerName}{(p.isLocal ? " (you)" : "")}: {(p.isDisabled ? "dead" : "alive")}, " +
                $"health {p.playerHealth.health}/{p.playerHealth.maxHealth}, position {p.transform.position}, scale {p.transform.localScale}, " +
                $"grab {Show(p.physGrabber.grabStrength)}, throw {Show(p.physGrabber.throwStrength)}, tumbling {Show(p.tumble.isTumbling)}" +
                (c != null ? $", energy {Show(c.EnergyCurrent)}/{Show(c.EnergyStart)}, speed override x{Show(c.overrideSpeedMultiplier)} for {Show(c.overrideSpeedTimer)} s" : "") +
                (tag != null ? $", name tag \"{tag.text.text}\" {tag.text.color}" : "") +
                ", properties {" + string.Join(", ", p.photonView.Owner.CustomProperties.Select(kv => kv.Key + "=" + Show(kv.Value))) + "}");
        }
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
            Console.WriteLine($"shop: {item.itemName} ({item.name}) ${Show(item.value.valueMin)}k-{Show(item.value.valueMax)}k");
        // Held items are the PhysGrabObjects parented under the main camera, where Game.Buy puts
        // them. With no main camera the list is empty.
        foreach (PhysGrabObject held in Camera.main != null ? Camera.main.GetComponentsInChildren<PhysGrabObject>() : new PhysGrabObject[0])
            Console.WriteLine("held: " + held.name);
        foreach (MenuPlayerListed row in Engine.Roots.SelectMany(r => r.GetComponentsInChildren<MenuPlayerListed>()))
            Console.WriteLine($"lobby list: \"{row.playerName.text}\" {row.playerName.color}");
        if (TruckScreenText.instance != null)
            Console.WriteLine($"truck chat nickname: \"{TruckScreenText.instance.currentNickname.Replace("\n", "\\n")}\"");
        foreach (var (code, content, receivers) in PhotonNetwork.Sent)
            Console.WriteLine($"event sent: {code} to {receivers} {Show(content)}");
    }

    /// <summary>
    /// Each level of depth indents by two spaces. Every component except the Transform itself is
    /// listed, with colours, emission, particle rate or text where it has them.
    /// </summary>
    static void Tree(Transform t, int depth)
    {
        var parts = new List<string>();
        foreach (Component c in t.GetComponents<Component>().Where(c => !(c is Transform)))
        {
            string d = c.GetType().Name;
            // The emission colour is read only when the shared material has an _EmissionColor
            // property; otherwise only the colour is shown.
            if (c is Renderer r && r.sharedMaterial != null)
                d += $"(colour {r.sharedMaterial.color}" + (r.sharedMaterial.HasProperty("_EmissionColor") ? $", emission {r.sharedMaterial.GetColor("_EmissionColor")})" : ")");
            if (c is ParticleSystem ps) d += $"(emitting {Show(ps.isEmitting)}, rate {Show(ps.emission.rateOverTime.constant)})";
            if (c is Light l) d += $"(colour {l.color})";
            if (c is TMP_Text txt) d += $"(\"{txt.text.Replace("\n", "\\n")}\")";
            parts.Add(d);
        }
        Console.WriteLine($"{new string(' ', depth * 2)}{t.name}{(t.gameObject.activeSelf ? "" : " (inactive)")} at {t.position} [{string.Join(", ", parts)}]");
        for (int i = 0; i < t.childCount; i++) Tree(t.GetChild(i), depth + 1);
    }
}
