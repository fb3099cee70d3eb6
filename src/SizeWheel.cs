/*
 * Builds a prize wheel next to the truck screen from generated meshes, materials, text and
 * synthesized audio, spins it on a key press, and hands the winning size factor to PlayerSizeSync
 * for the player who spun. Update drives everything each frame: it retries TryBuild every two
 * seconds while no wheel exists, advances the eased spin and ends it through Finish, animates
 * pointer and bulbs, and reads the place and spin keys. In a Photon room a spin is raised as a
 * reliable event to all clients, the sender included, so every client runs StartSpin with the same
 * index and jitter and shows the same animation and result; offline, StartSpin is called directly.
 * The wheel's pose is stored as text relative to the truck screen text: PlaceHere writes it and
 * TryBuild reads it back. Scene loads drop every reference so the wheel is rebuilt in the new
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace TrioMod;

/// <summary>
/// Roue des tailles : tourne dans le camion, un tour aléatoire applique une taille
/// (0.5 = fourmi … 1.5 = géant) au joueur qui a lancé la roue.
/// </summary>
public class SizeWheel : MonoBehaviour
{
    /// <summary>
    /// Renderers of the 24 rim bulbs, filled by TryBuild and switched between bulbOn and bulbOff by
    /// Animate; emptied whenever the wheel is torn down.
    /// </summary>
    private readonly List<Renderer> bulbs = new();
    /// <summary>
    /// wheelRoot is the whole assembly on the wall, wheel is its rotating child holding segments,
    /// hub and star, and pointer stays fixed on the root; all are null until TryBuild succeeds and
    /// again after a scene load or a placement.
    /// </summary>
    private Transform wheel, wheelRoot, pointer;
    /// <summary>
    /// Time.time before which Update will not retry TryBuild, so a missing anchor is polled every
    /// two seconds rather than every frame.
    /// </summary>
    private float nextBuildTry;
    /// <summary>
    /// Spin state in degrees around local z: the animation runs from fromAngle to toAngle over
    /// spinDur seconds from spinStart, and currentAngle keeps the latest value for tick detection.
    /// </summary>
    private float spinStart, spinDur, fromAngle, toAngle, currentAngle;
    private bool spinning;
    /// <summary>
    /// Who spun, their display name and the winning index, stored by StartSpin and read by Finish
    /// when the animation ends.
    /// </summary>
    private (int actor, string nom, int index) pending;
    /// <summary>
    /// spinsUsed counts only spins started by this client's key press and is checked against
    /// Plugin.WheelSpins; lastTick is the segment index last under the pointer, so one tick plays
    /// per divider passed.
    /// </summary>
    private int spinsUsed, lastTick;
    /// <summary>
    /// pointerKick drops from 1 to 0 after each tick and bends the pointer; winFlashUntil is the
    /// Time.time until which all bulbs blink together after a result.
    /// </summary>
    private float pointerKick, winFlashUntil;
    /// <summary>
    /// On-screen notices with their expiry time; OnGUI removes expired ones and stacks the rest.
    /// </summary>
    private readonly List<(string text, float until)> toasts = new();
    private Material bulbOn, bulbOff;
    private AudioSource src;
    /// <summary>
    /// Static, so BuildClips synthesizes the clips once and they are reused across rebuilds and
    /// scenes.
    /// </summary>
    private static AudioClip tickClip, winClip, startClip;
    private GUIStyle hintStyle, toastStyle, shadowStyle;

    /// <summary>
    /// Segment table: entry i is drawn centred at i * 45 degrees, labelled with its name and "x"
    /// plus factor, and Finish applies its factor; the length sets the segment angle everywhere
    /// through 360 / Cases.Length.
    /// </summary>
    private static readonly (string name, float factor, Color color)[] Cases =
    {
        ("FOURMI",  0.5f, new Color(0.90f, 0.15f, 0.20f)),
        ("SOURIS",  0.65f, new Color(1.00f, 0.55f, 0.10f)),
        ("PETIT",   0.8f,  new Color(1.00f, 0.85f, 0.15f)),
        ("NORMAL",  1.0f,  new Color(0.85f, 0.85f, 0.85f)),
        ("GRAND",   1.1f,  new Color(0.20f, 0.80f, 0.30f)),
        ("COSTAUD", 1.25f, new Color(0.15f, 0.70f, 0.90f)),
        ("COLOSSE", 1.4f,  new Color(0.30f, 0.35f, 1.00f)),
        ("GÉANT",   1.5f,  new Color(0.75f, 0.25f, 0.95f))
    };

    /// <summary>
    /// Photon event code used both when raising the spin in Update and when filtering in OnEvent;
    /// both sides must agree.
    /// </summary>
    private const byte EvSpin = 152;
    /// <summary>
    /// Wheel radius in local units; rim, bulbs, pointer, hub, star and title are all placed and
    /// sized from it.
    /// </summary>
    private const float R = 0.42f;

    private void Awake()
    {
        // Loading a scene destroys the wheel objects, so every reference is cleared here and
        // Update builds a fresh wheel in the new scene.
        SceneManager.sceneLoaded += (_, _) =>
        {
            wheel = null; wheelRoot = null; pointer = null; src = null;
            spinning = false;
            bulbs.Clear();
            // The allowance is refilled only when no run exists or the run is in the lobby, so the
            // limit holds across the levels of one run.
            if (RunManager.instance == null || SemiFunc.RunIsLobby()) spinsUsed = 0;                                               // nouvelle partie
        };
    }

    /// <summary>
    /// OnEvent is attached only while the component is enabled and removed in OnDisable.
    /// </summary>
    private void OnEnable() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    private void OnDisable() => PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;

    /// <summary>
    /// Gate for all wheel activity: feature enabled, a local player, a run in lobby or level, and a
    /// truck screen, which Anchor needs.
    /// </summary>
    private static bool InTruck => Plugin.WheelEnabled.Value && PlayerAvatar.instance != null &&
        RunManager.instance != null && (SemiFunc.RunIsLobby() || SemiFunc.RunIsLevel()) && TruckScreenText.instance != null;

    /// <summary>
    /// Within 6 units of the wheel centre, measured in world space.
    /// </summary>
    private bool NearWheel => wheelRoot != null && PlayerAvatar.instance != null &&
        Vector3.Distance(PlayerAvatar.instance.transform.position, wheelRoot.position) < 6f;

    /// <summary>
    /// A spin needs no spin in progress, closeness to the wheel (or, in the lobby, no wheel built
    /// yet) and a remaining allowance, where a WheelSpins value of 0 means unlimited.
    /// </summary>
    private bool CanSpin => InTruck && !spinning && (NearWheel || (wheelRoot == null && SemiFunc.RunIsLobby())) &&
        (Plugin.WheelSpins.Value == 0 || spinsUsed < Plugin.WheelSpins.Value);

    private static bool MenuOpen => MenuManager.instance != null && MenuManager.instance.currentMenuPage != null;

    private void Update()
    {
        if (!InTruck) return;
        if (wheel == null && Time.time >= nextBuildTry)
        {
            nextBuildTry = Time.time + 2f;
            try { TryBuild(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Roue des tailles : " + ex); }
        }
        if (spinning && wheel != null)
        {
            // Cubic ease-out: t is the elapsed fraction clamped to 0..1 and eased = 1 - (1 - t)^3,
            // so at t = 0.5 the wheel has already covered 0.875 of its travel and slows toward the
            // end.
            float t = Mathf.Clamp01((Time.time - spinStart) / spinDur);
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            currentAngle = Mathf.Lerp(fromAngle, toAngle, eased);
            wheel.localRotation = Quaternion.Euler(0, 0, currentAngle);
            // Finish runs on the frame t reaches 1, after the wheel has been set exactly on
            // toAngle.
            if (t >= 1f) Finish();
        }
        else if (spinning) Finish();
        try { Animate(); } catch { }

        var kb = Keyboard.current;
        // Keys are ignored while a game menu page is open.
        if (kb == null || MenuOpen) return;
        // Placement is refused during a spin because PlaceHere destroys and rebuilds the wheel
        // being animated.
        if (kb[Plugin.WheelPlaceKey.Value].wasPressedThisFrame && !spinning)
        {
            try { PlaceHere(); } catch (Exception ex) { Plugin.Log.LogWarning("Placement roue : " + ex); }
            return;
        }
        if (!CanSpin || !kb[Plugin.WheelKey.Value].wasPressedThisFrame) return;
        // The allowance is used up before the event goes out, and only on the client that pressed
        // the key.
        spinsUsed++;
        int idx = UnityEngine.Random.Range(0, Cases.Length);
        // Jitter is a fraction of one segment: ±0.35 of 45 degrees is ±15.75 degrees, inside the
        // 22.5-degree half-width, so the pointer stops inside the chosen segment rather than on a
        // divider.
        float jitter = UnityEngine.Random.Range(-0.35f, 0.35f);
        string nom = PlayerAvatar.instance.playerName ?? "Quelqu'un";
        // -1 marks a spin made outside a room; Finish treats it as the local player.
        int actor = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
        // The outcome is drawn only here and sent in the event; ReceiverGroup.All delivers it back
        // to the sender too, so the local spin also starts from OnEvent and every client animates
        // the same index and jitter.
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(EvSpin, new object[] { actor, nom, idx, jitter }, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        else
            StartSpin(actor, nom, idx, jitter);
    }

    private void OnEvent(EventData ev)
    {
        // Other Photon events are left alone.
        if (ev.Code != EvSpin) return;
        // Payload order must match the array built in Update: actor, name, index, jitter.
        var d = (object[])ev.CustomData;
        StartSpin((int)d[0], (string)d[1], (int)d[2], (float)d[3]);
    }

    private void StartSpin(int actor, string nom, int index, float jitter)
    {
        // A spin that arrives mid-animation first settles the previous one, so that result and its
        // size are still applied.
        if (spinning) Finish();
        // Clamping keeps an index received from the network inside Cases before Finish reads it.
        index = Mathf.Clamp(index, 0, Cases.Length - 1);
        pending = (actor, nom, index);
        spinning = true;
        spinStart = Time.time;
        spinDur = 5f;
        float step = 360f / Cases.Length;
        // Starting from the current rotation, normalized to 0..360, keeps the motion continuous;
        // with no wheel built the spin starts from 0.
        fromAngle = wheel != null ? Mathf.Repeat(wheel.localEulerAngles.z, 360f) : 0f;
        currentAngle = fromAngle;
        lastTick = TickIndex(fromAngle);
        // Segment i is under the pointer when the wheel is rotated by -i * step, shifted by the
        // jitter; index 2 with jitter 0.1 gives -(90 + 4.5) = -94.5 degrees.
        float target = -(index * step + jitter * step);
        // Five extra turns are added, then the loop enforces at least four full turns below the
        // start; from 30 degrees in the example toAngle is -1894.5, already under 30 - 1440 =
        // -1410, so the loop leaves it unchanged.
        toAngle = target - 5 * 360f;
        while (toAngle > fromAngle - 4 * 360f) toAngle -= 360f;
        toasts.Add(($"{nom} fait tourner la roue des tailles…", Time.time + 5f));
        Play(startClip, 0.6f);
    }

    private void Finish()
    {
        spinning = false;
        var (name, factor, _) = Cases[pending.index];
        toasts.Add(($"{pending.nom} : {name} (x{factor:0.##}) !", Time.time + 5f));
        // Only the player who spun takes the size: outside a room, for actor -1, or when the actor
        // number matches the local player; everyone else only sees the notice.
        if (!PhotonNetwork.InRoom || pending.actor == PhotonNetwork.LocalPlayer.ActorNumber || pending.actor == -1)
            PlayerSizeSync.WheelSize = factor;
        winFlashUntil = Time.time + 2.5f;
        Play(winClip, 1f);
    }

    private void Play(AudioClip clip, float vol, float pitch = 1f)
    {
        // Sounds are skipped until TryBuild has created the AudioSource and BuildClips the clips.
        if (src == null || clip == null) return;
        src.pitch = pitch;
        // The per-call volume is scaled by the WheelVolume setting.
        src.PlayOneShot(clip, vol * Plugin.WheelVolume.Value);
    }

    /// <summary>
    /// Maps a rotation to the segment under the pointer, offset by half a step so boundaries fall
    /// between segments: with 45-degree steps, 0 gives floor(0.5) = 0 and -45 gives floor(1.5) = 1;
    /// the result is not wrapped to 0..7, so during a spin it keeps growing and changes once per
    /// divider passed.
    /// </summary>
    private static int TickIndex(float angle)
    {
        float step = 360f / Cases.Length;
        return Mathf.FloorToInt((-angle + step / 2f) / step);
    }

    /// <summary>
    /// Returns the truck screen's first TextMeshPro text, inactive ones included, or else the
    /// screen itself; saved placements and default offsets are in this transform's local space, so
    /// saving and loading must resolve the same transform.
    /// </summary>
    private static Transform Anchor()
    {
        var tst = TruckScreenText.instance;
        if (tst == null) return null;
        var tmp = tst.GetComponentInChildren<TMPro.TMP_Text>(true);
        return tmp != null ? tmp.transform : tst.transform;
    }

    /// <summary>Position/rotation sauvegardées, relatives à l'écran du camion (localisé).</summary>
    private static bool TryLoadPlacement(Transform anchor, out Vector3 pos, out Quaternion rot)
    {
        // A null, empty or malformed setting yields false, and TryBuild then falls back to the
        // default offsets.
        pos = default; rot = default;
        var parts = (Plugin.WheelPlacement.Value ?? "").Split(';');
        // Seven fields: local position x, y, z, then rotation quaternion x, y, z, w, as written by
        // PlaceHere.
        if (parts.Length != 7) return false;
        var v = new float[7];
        for (int i = 0; i < 7; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
        // Local values are turned back into world space through the anchor, so the wheel follows
        // the truck screen wherever it is.
        pos = anchor.TransformPoint(new Vector3(v[0], v[1], v[2]));
        rot = anchor.rotation * new Quaternion(v[3], v[4], v[5], v[6]);
        return true;
    }

    /// <summary>Parcourt tous les hits du rayon et place la roue sur le plus proche (hors joueur et roue).</summary>
    private void PlaceHere()
    {
        var cam = Camera.main;
        var anchor = Anchor();
        if (cam == null || anchor == null) return;
        RaycastHit hit = default;
        bool found = false;
        // RaycastAll returns hits in no fixed order, so the loop keeps the nearest acceptable one;
        // range 4 units, all layers, triggers ignored.
        foreach (var h in Physics.RaycastAll(cam.transform.position, cam.transform.forward, 4f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.distance < 0.2f) continue;                                                               // le joueur lui-même
            if (h.collider.GetComponentInParent<PlayerAvatar>() != null) continue;                         // (aussi ses enfants)
            if (wheelRoot != null && h.collider.transform.IsChildOf(wheelRoot)) continue;
            if (found && h.distance >= hit.distance) continue;
            hit = h; found = true;
        }
        if (!found)
        {
            toasts.Add(("Vise un mur plus proche pour placer la roue", Time.time + 3f));
            return;
        }
        // The wheel is lifted 3 cm off the surface along its normal so the backdrop sits in front
        // of it.
        Vector3 p = hit.point + hit.normal * 0.03f;
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, hit.normal);
        // On a floor or ceiling the world up projects to almost nothing (length under 0.1), so the
        // camera's up is projected instead.
        if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(cam.transform.up, hit.normal);
        // Forward points into the surface, so local -z faces the viewer, and every wheel part is
        // offset along Vector3.back to sit in front of the backdrop.
        var rot = Quaternion.LookRotation(-hit.normal, up.normalized);
        var lp = anchor.InverseTransformPoint(p);
        var lr = Quaternion.Inverse(anchor.rotation) * rot;
        var ci = CultureInfo.InvariantCulture;
        // Stored relative to the anchor with round-trip "R" formatting, in the seven-field order
        // TryLoadPlacement expects.
        Plugin.WheelPlacement.Value = string.Join(";", new[] { lp.x, lp.y, lp.z, lr.x, lr.y, lr.z, lr.w }.Select(v => v.ToString("R", ci)));
        // The old wheel is destroyed and its references cleared before TryBuild reads the
        // placement just saved.
        if (wheelRoot != null) Destroy(wheelRoot.gameObject);
        wheel = null; wheelRoot = null; pointer = null; src = null;
        bulbs.Clear();
        TryBuild();
        toasts.Add(("Roue placée ici ! (enregistré)", Time.time + 3f));
        Play(tickClip, 0.8f);
    }

    private void TryBuild()
    {
        var anchor = Anchor();
        if (anchor == null) return;
        var root = new GameObject("TrioMod Roue des tailles").transform;
        wheelRoot = root;
        // Parenting to the anchor's root while keeping the world pose makes the wheel move with
        // that hierarchy.
        root.SetParent(anchor.root, worldPositionStays: true);
        if (TryLoadPlacement(anchor, out var savedPos, out var savedRot))
        {
            root.position = savedPos;
            root.rotation = savedRot;
        }
        else
        {
            root.rotation = anchor.rotation;
            root.position = anchor.position
                + anchor.right * Plugin.WheelOffsetX.Value
                + anchor.up * Plugin.WheelOffsetY.Value;
        }

        Material baseMat = null;
        // The first material in the hierarchy that has _Color is cloned for every part, so the
        // wheel uses the scene's own shader; Shader.Find("Standard") is the fallback.
        foreach (var r in anchor.root.GetComponentsInChildren<MeshRenderer>(true))
            if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color")) { baseMat = r.sharedMaterial; break; }
        // Each call makes a new material: texture removed, colour set, and emission at colour
        // times glow when glow is positive and the shader supports it.
        Material Mat(Color c, float glow)
        {
            var m = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("Standard"));
            m.mainTexture = null;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.6f);
            if (glow > 0f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c * glow);
            }
            return m;
        }
        var gold = Mat(new Color(1.0f, 0.75f, 0.2f), 0.5f);
        // Backdrop disc at 1.3 R, set back at z 0.02, and a gold ring from R to 1.16 R sit on
        // root, so they stay still while the wheel turns.
        Disc(root, R * 1.3f, 0.02f, Mat(new Color(0.08f, 0.05f, 0.04f), 0f), "Fond");
        Ring(root, R, R * 1.16f, 0.004f, gold, "Anneau");

        // Only children of this transform rotate during a spin.
        wheel = new GameObject("Roue").transform;
        wheel.SetParent(root, false);
        Font font = null;
        // Looking up a missing built-in font throws, so each name is tried in its own try; without
        // any font all labels are skipped.
        try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
        if (font == null) try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
        float step = 360f / Cases.Length;
        for (int i = 0; i < Cases.Length; i++)
        {
            var seg = new GameObject("Case " + Cases[i].name);
            seg.transform.SetParent(wheel, false);
            // Wedge centred on i * step, angles counted from local up, matching the target angle
            // computed in StartSpin.
            seg.AddComponent<MeshFilter>().sharedMesh = Wedge(R, i * step - step / 2f, i * step + step / 2f);
            var mr = seg.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat(Cases[i].color, 0.6f);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // séparation dorée
            var sep = new GameObject("Séparation");
            sep.transform.SetParent(wheel, false);
            // Dividers lie on the boundary between segment i and i + 1, slightly in front of the
            // wedges.
            sep.transform.localRotation = Quaternion.Euler(0, 0, i * step + step / 2f);
            sep.transform.localPosition = Vector3.back * 0.002f;
            sep.AddComponent<MeshFilter>().sharedMesh = Quad(0.007f, R);
            sep.AddComponent<MeshRenderer>().sharedMaterial = gold;
            if (font != null)
            {
                // Unit vector toward the middle of segment i; the name goes at 0.58 R and the
                // factor at 0.87 R, both rotated by i * step + 90 so the text runs along the
                // radius.
                var mid = Quaternion.Euler(0, 0, i * step) * Vector3.up;
                Label(wheel, font, Cases[i].name, mid * R * 0.58f + Vector3.back * 0.006f,
                    i * step + 90f, 0.0055f, Color.white);
                Label(wheel, font, "x" + Cases[i].factor.ToString("0.##", CultureInfo.InvariantCulture),
                    mid * R * 0.87f + Vector3.back * 0.006f, i * step + 90f, 0.004f,
                    new Color(1f, 0.95f, 0.7f));
            }
        }
        // ampoules qui clignotent
        bulbOn = Mat(new Color(1f, 0.95f, 0.6f), 3f);
        bulbOff = Mat(new Color(0.35f, 0.28f, 0.15f), 0.1f);
        bulbs.Clear();
        // 24 bulbs at 15-degree spacing close the circle, at 1.08 R, between the wheel edge and
        // the ring's outer edge.
        for (int i = 0; i < 24; i++)
        {
            var bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's collider is removed so decorations add no physics shapes.
            Destroy(bulb.GetComponent<Collider>());
            bulb.transform.SetParent(root, false);
            bulb.transform.localPosition = Quaternion.Euler(0, 0, i * 15f) * Vector3.up * R * 1.08f + Vector3.back * 0.01f;
            bulb.transform.localScale = Vector3.one * 0.028f;
            var r = bulb.GetComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.sharedMaterial = bulbOff;
            bulbs.Add(r);
        }
        // moyeu
        var hub = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Destroy(hub.GetComponent<Collider>());
        hub.transform.SetParent(wheel, false);
        // The cylinder's axis is turned from y to z so it shows as a flat cap facing the viewer.
        hub.transform.localRotation = Quaternion.Euler(90, 0, 0);
        hub.transform.localPosition = Vector3.back * 0.012f;
        hub.transform.localScale = new Vector3(0.22f * R, 0.01f, 0.22f * R);
        hub.GetComponent<MeshRenderer>().sharedMaterial = gold;
        var star = new GameObject("Étoile");
        star.transform.SetParent(wheel, false);
        star.transform.localPosition = Vector3.back * 0.024f;
        star.AddComponent<MeshFilter>().sharedMesh = Star(0.09f * R, 0.04f * R);
        star.AddComponent<MeshRenderer>().sharedMaterial = Mat(new Color(1f, 0.3f, 0.25f), 1.2f);
        // pointeur fixe en haut, avec petite animation
        pointer = new GameObject("Pointeur").transform;
        pointer.SetParent(root, false);
        // The pointer sits on the fixed root at 1.2 R above the centre, the spot TickIndex
        // assumes; the triangle's tip at -0.75 h points down at the wheel.
        pointer.localPosition = new Vector3(0, R * 1.2f, -0.03f);
        var tri = new GameObject("Triangle");
        tri.transform.SetParent(pointer, false);
        tri.AddComponent<MeshFilter>().sharedMesh = Triangle(0.07f, 0.12f);
        tri.AddComponent<MeshRenderer>().sharedMaterial = Mat(new Color(0.95f, 0.1f, 0.1f), 1.0f);
        var pin = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Destroy(pin.GetComponent<Collider>());
        pin.transform.SetParent(pointer, false);
        pin.transform.localScale = Vector3.one * 0.035f;
        pin.GetComponent<MeshRenderer>().sharedMaterial = gold;

        if (font != null)
            Label(root, font, "ROUE DES TAILLES", new Vector3(0f, -R * 1.42f, -0.01f),
                0f, 0.0065f, new Color(1f, 0.80f, 0.25f));                                                // titre sous la roue

        var lightGo = new GameObject("Lumière");
        lightGo.transform.SetParent(root, false);
        lightGo.transform.localPosition = Vector3.back * 0.5f;
        var lt = lightGo.AddComponent<Light>();
        lt.type = LightType.Point;
        lt.range = 1.6f;
        lt.intensity = 0.8f;
        lt.shadows = LightShadows.None;
        lt.color = new Color(1f, 0.9f, 0.75f);

        BuildClips();
        // The audio source lives on the wheel root, so it is destroyed with the wheel and
        // recreated by each build.
        src = root.gameObject.AddComponent<AudioSource>();
        // Mostly 3D with linear fall-off from 1.5 to 18 units, so spins are heard mainly near the
        // wheel.
        src.spatialBlend = 0.85f;
        src.minDistance = 1.5f;
        src.maxDistance = 18f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.playOnAwake = false;
        Plugin.Log.LogInfo($"Roue des tailles créée à {root.position}");
    }

    /// <summary>Texte deux passes (ombre + couleur) au TextMesh, dirigé selon l'angle.</summary>
    private static void Label(Transform parent, Font font, string text, Vector3 pos, float angle,
        float size, Color color)
    {
        // Pass 0 draws a translucent black shadow shifted down-right in the text's own rotated
        // frame by 0.6 * size and pushed 0.001 along +z, opposite the Vector3.back offsets, so it
        // sits behind pass 1, the coloured text.
        for (int pass = 0; pass < 2; pass++)
        {
            var go = new GameObject(pass == 0 ? "Ombre" : "Texte");
            go.transform.SetParent(parent, false);
            var off = pass == 0
                ? Quaternion.Euler(0, 0, angle) * new Vector3(1f, -1f, 0f) * size * 0.6f + Vector3.forward * 0.001f
                : Vector3.zero;
            go.transform.localPosition = pos + off;
            go.transform.localRotation = Quaternion.Euler(0, 0, angle);
            var tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.text = text;
            tm.fontSize = 64;
            tm.characterSize = size * 0.75f;
            tm.fontStyle = FontStyle.Bold;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = pass == 0 ? new Color(0, 0, 0, 0.85f) : color;
            // A TextMesh shows the font's glyphs only with the font's own material.
            go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
        }
    }

    private void Animate()
    {
        if (wheelRoot == null || bulbs.Count == 0) return;
        if (spinning && wheel != null)
        {
            // A new segment index means a divider passed the pointer: one tick with slightly
            // random pitch and a pointer kick.
            int idx = TickIndex(currentAngle);
            if (idx != lastTick)
            {
                lastTick = idx;
                pointerKick = 1f;
                Play(tickClip, 0.7f, UnityEngine.Random.Range(0.95f, 1.08f));
            }
        }
        // The kick falls at 6 per second, so the pointer swings back from 25 degrees in about 0.17
        // s.
        pointerKick = Mathf.MoveTowards(pointerKick, 0f, Time.deltaTime * 6f);
        if (pointer != null) pointer.localRotation = Quaternion.Euler(0, 0, -pointerKick * 25f);
        bool flash = Time.time < winFlashUntil;
        for (int i = 0; i < bulbs.Count; i++)
        {
            bool on;
            // After a win all bulbs blink together four times a second; while spinning every
            // fourth bulb is lit and the pattern steps 20 times a second as a chase; when idle,
            // neighbouring bulbs alternate every half second.
            if (flash) on = (Mathf.FloorToInt(Time.time * 8f) % 2) == 0;
            else if (spinning) on = ((i + Mathf.FloorToInt(Time.time * 20f)) % 4) == 0;
            else on = ((i + Mathf.FloorToInt(Time.time * 2f)) % 2) == 0;
            var m = on ? bulbOn : bulbOff;
            // The material is assigned only when it changes.
            if (bulbs[i] != null && bulbs[i].sharedMaterial != m) bulbs[i].sharedMaterial = m;
        }
    }

    // ---------- Sons ----------
    private static void BuildClips()
    {
        // Clips are synthesized once into static fields, and the fixed seed gives the same noise
        // on every run. The tick is 1984 samples, about 45 ms at 44100 Hz: two sine partials plus
        // a noise burst under a fast exponential decay.
        if (tickClip != null) return;
        const int sr = 44100;
        var rnd = new System.Random(7);
        int n = 1984;
        var t = new float[n];
        for (int i = 0; i < n; i++)
        {
            float x = i / (float)sr;
            float e = Mathf.Exp(-x * 140f);
            t[i] = e * (0.55f * Mathf.Sin(2f * Mathf.PI * 1850f * x)
                      + 0.30f * Mathf.Sin(2f * Mathf.PI * 3100f * x)
                      + 0.35f * ((float)rnd.NextDouble() * 2f - 1f) * Mathf.Exp(-x * 400f));
        }
        tickClip = AudioClip.Create("TrioRoueTic", t.Length, 1, sr, false);
        tickClip.SetData(t, 0);

        // lancement : souffle de bruit
        var l = new float[sr / 2];
        // Half a second of noise through a one-pole low-pass whose coefficient rises from 0.02 to
        // 0.25, so it brightens, under a sine envelope that fades in and out.
        float prev = 0;
        for (int i = 0; i < l.Length; i++)
        {
            float x = (float)i / l.Length;
            float noise = (float)rnd.NextDouble() * 2f - 1f;
            float sm = Mathf.Lerp(0.02f, 0.25f, x);
            prev += (noise - prev) * sm;
            l[i] = prev * Mathf.Sin(Mathf.PI * x) * 1.6f;
        }
        startClip = AudioClip.Create("TrioRoueLance", l.Length, 1, sr, false);
        startClip.SetData(l, 0);

        // gagne : fanfare carillon
        float[] notes = { 523.25f, 659.25f, 783.99f, 1046.5f };
        // 44100 * 8 / 5 = 70560 samples, 1.6 s of win sound.
        int len = sr * 8 / 5;
        var w = new float[len];
        // Adds one decaying tone with two slightly detuned overtones into w, from its start time
        // to the end of the buffer; the Clamp01(x * 400) ramp gives a 2.5 ms attack instead of an
        // abrupt start.
        void Bell(float f, float start, float amp, float decay)
        {
            int s0 = (int)(start * sr);
            for (int i = s0; i < len; i++)
            {
                float x = (i - s0) / (float)sr;
                float e = Mathf.Exp(-x * decay) * Mathf.Clamp01(x * 400f);
                w[i] += amp * e * (Mathf.Sin(2f * Mathf.PI * f * x)
                                 + 0.4f * Mathf.Sin(2f * Mathf.PI * f * 2.01f * x)
                                 + 0.15f * Mathf.Sin(2f * Mathf.PI * f * 3.02f * x));
            }
        }
        // The four notes start 0.09 s apart, at 0, 0.09, 0.18 and 0.27 s, before the held chord at
        // 0.42 s.
        for (int i = 0; i < notes.Length; i++) Bell(notes[i], i * 0.09f, 0.22f, 5f);  // arpège
        foreach (var f in notes) Bell(f, 0.42f, 0.14f, 2.5f);                         // accord final tenu
        float peak = 0f;
        foreach (var v in w) peak = Mathf.Max(peak, Mathf.Abs(v));
        // Summed bells can exceed 1, so the buffer is scaled to a 0.95 peak, but only when it goes
        // above that.
        if (peak > 0.95f) for (int i = 0; i < w.Length; i++) w[i] *= 0.95f / peak;
        winClip = AudioClip.Create("TrioRoueGagne", w.Length, 1, sr, false);
        winClip.SetData(w, 0);
    }

    private void OnGUI()
    {
        // GUI.skin can be read only inside OnGUI, so the styles are created on the first call.
        if (hintStyle == null)
        {
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            hintStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
            toastStyle = new GUIStyle(hintStyle) { fontSize = 22 };
            toastStyle.normal.textColor = Color.white;
            shadowStyle = new GUIStyle(toastStyle);
            shadowStyle.normal.textColor = Color.black;
        }
        toasts.RemoveAll(t => Time.time > t.until);
        for (int i = 0; i < toasts.Count; i++)
        {
            // Notices stack downward from 22 % of the screen height in 30-pixel rows, each drawn
            // first in black 2 pixels lower-right as a shadow.
            var rect = new Rect(0, Screen.height * 0.22f + i * 30, Screen.width, 30);
            GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), toasts[i].text, shadowStyle);
            GUI.Label(rect, toasts[i].text, toastStyle);
        }
        // The key hint shows only while a spin is possible.
        if (CanSpin)
            GUI.Label(new Rect(0, Screen.height - 110, Screen.width, 30),
                $"[{Plugin.WheelKey.Value}] Faire tourner la roue des tailles   ·   [{Plugin.WheelPlaceKey.Value}] Placer la roue sur le mur visé", hintStyle);
    }

    /// <summary>
    /// A full-circle Wedge of 60 fan segments at depth z on parent, casting no shadows.
    /// </summary>
    private static void Disc(Transform parent, float r, float z, Material m, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0, 0, z);
        go.AddComponent<MeshFilter>().sharedMesh = Wedge(r, 0, 360);
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private static Mesh Wedge(float r, float a0, float a1)
    {
        // One fan segment per 6 degrees or part of it, at least 2: a 45-degree wedge gets 8 and a
        // full disc 60; vertex 0 is the centre, and the rim starts at local up.
        int segs = Mathf.Max(2, Mathf.CeilToInt((a1 - a0) / 6f));
        var v = new List<Vector3> { Vector3.zero };
        for (int i = 0; i <= segs; i++)
        {
            var d = Quaternion.Euler(0, 0, Mathf.Lerp(a0, a1, i / (float)segs)) * Vector3.up * r;
            v.Add(d);
        }
        var tri = new List<int>();
        for (int i = 1; i <= segs; i++)
        {
            tri.Add(0); tri.Add(i); tri.Add(i + 1);
            // Each triangle is added in both windings so the face shows from either side.
            tri.Add(0); tri.Add(i + 1); tri.Add(i);
        }
        return Build(v, tri);
    }

    private static void Ring(Transform parent, float r0, float r1, float z, Material mat, string name)
    {
        var v = new List<Vector3>();
        var tri = new List<int>();
        // 73 inner/outer vertex pairs; the last repeats the first at 360 degrees to close the
        // loop.
        int segs = 72;
        for (int i = 0; i <= segs; i++)
        {
            var d = Quaternion.Euler(0, 0, i * 360f / segs) * Vector3.up;
            v.Add(d * r0);
            v.Add(d * r1);
        }
        for (int i = 0; i < segs; i++)
        {
            int a = i * 2;
            // Two triangles per quad between consecutive pairs, each in both windings, giving 12
            // indices.
            tri.AddRange(new[] { a, a + 1, a + 3, a, a + 3, a + 2, a, a + 3, a + 1, a, a + 2, a + 3 });
        }
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0, 0, z);
        go.AddComponent<MeshFilter>().sharedMesh = Build(v, tri);
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// Rectangle w wide rising from y = 0 to h, double-sided, used for the dividers from centre to
    /// rim.
    /// </summary>
    private static Mesh Quad(float w, float h) => Build(new List<Vector3>
    {
        new(-w / 2, 0), new(w / 2, 0), new(w / 2, h), new(-w / 2, h)
    }, new List<int> { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 });

    /// <summary>
    /// Double-sided triangle with its tip at -0.75 h and its base at 0.25 h.
    /// </summary>
    private static Mesh Triangle(float w, float h) => Build(new List<Vector3>
    {
        new(0, -h * 0.75f), new(-w / 2, h * 0.25f), new(w / 2, h * 0.25f)
    }, new List<int> { 0, 1, 2, 0, 2, 1 });

    /// <summary>
    /// Five-point star: 11 rim vertices every 36 degrees alternating outer radius ro and inner
    /// radius ri, the last repeating the first, filled from the centre on both sides.
    /// </summary>
    private static Mesh Star(float ro, float ri)
    {
        var v = new List<Vector3> { Vector3.zero };
        for (int i = 0; i <= 10; i++)
            v.Add(Quaternion.Euler(0, 0, i * 36f) * Vector3.up * (i % 2 == 0 ? ro : ri));
        var tri = new List<int>();
        for (int i = 1; i <= 10; i++)
        {
            tri.Add(0); tri.Add(i); tri.Add(i + 1);
            tri.Add(0); tri.Add(i + 1); tri.Add(i);
        }
        return Build(v, tri);
    }

    /// <summary>
    /// Single submesh, with normals and bounds recalculated from the given vertices.
    /// </summary>
    private static Mesh Build(List<Vector3> v, List<int> tri)
    {
        var m = new Mesh();
        m.SetVertices(v);
        m.SetTriangles(tri, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
