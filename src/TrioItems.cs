/*
 * Two held items move the local player by applying force every frame while the Use input is
 * active. Each Update runs after base.Update. Each item reads its tuning from Plugin config and
 * supplies its own HUD line. The grapple turns one Use press into a timed pull toward a ray-cast
 * point and shows a lazily created rope. The jetpack spends a fuel budget measured in seconds of
 * thrust and refills it only while Use is released.
 */
using System.Linq;
using UnityEngine;

namespace TrioMod;

/// <summary>Grappin : vise et appuie une fois, l'objet se relie à l'endroit
/// visé et tu te fais tirer vers lui jusqu'à ce que tu l'atteignes. Une corde
/// s'affiche entre toi et le point.</summary>
public class GrappleBehaviour : TrioItemBase
{
    /// <summary>
    /// The hook state: TryHook sets all three fields together, while Release clears only the flag
    /// and hides the rope.
    /// </summary>
    bool hooked;
    Vector3 point;
    float hookTime;
    LineRenderer line;

    protected override void Update()
    {
        base.Update();
        // Dropping the item, or it being held by someone else, ends any hook and hides the rope
        // before input is read.
        if (!HeldByMe) { Release(); return; }

        // Use works as a toggle: a press while hooked lets go instead of casting again.
        if (SemiFunc.InputDown(InputKey.Use))
        {
            if (hooked) Release();
            else TryHook();
        }

        if (hooked)
        {
            PlayerController player = PlayerController.instance;
            Vector3 pull = point - player.transform.position;
            // The hook ends once the player is within 1.6 units of the point or 4 seconds have
            // passed; a hook made at time 10.0 is released on the first frame after 14.0.
            if (pull.magnitude < 1.6f || Time.time - hookTime > 4f) { Release(); return; }

            player.AntiGravity(0.25f);
            // The direction is recomputed from the current position every frame, so the pull keeps
            // aiming at the point as the player moves.
            player.MoveForce(pull.normalized, Plugin.GrappleSpeed.Value, 0.12f);

            // The rope is built on the first hooked frame and reused afterwards; Release only
            // disables it.
            if (line == null) CreateLine();
            line.enabled = true;
            // Both ends are rewritten each frame in world space, from the item to the fixed hook
            // point.
            line.SetPosition(0, transform.position);
            line.SetPosition(1, point);
        }
    }

    void TryHook()
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        // The mask ~0 tests every layer and triggers are skipped; RaycastAll returns hits in no
        // set order, so they are sorted below.
        RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward,
                                               Plugin.GrappleRange.Value, ~0, QueryTriggerInteraction.Ignore);
        Transform me = PlayerAvatar.instance != null ? PlayerAvatar.instance.transform : null;
        foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
        {
            // The item itself, the local avatar and any player are skipped, so the nearest
            // remaining hit becomes the hook point; if nothing is left, the grapple stays
            // unhooked.
            if (hit.collider.transform.IsChildOf(transform)) continue;
            if (me != null && hit.collider.transform.IsChildOf(me)) continue;
            if (hit.collider.GetComponentInParent<PlayerController>() != null
                || hit.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
            hooked = true;
            point = hit.point;
            hookTime = Time.time;
            return;
        }
    }

    void Release()
    {
        hooked = false;
        if (line != null) line.enabled = false;
    }

    void CreateLine()
    {
        GameObject go = new GameObject("Grappin Corde");
        go.transform.SetParent(transform, false);
        line = go.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.startWidth = 0.025f;
        line.endWidth = 0.015f;
        line.useWorldSpace = true;
        // The first shader found is used; if neither is found, the renderer keeps its default
        // material.
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (shader != null) line.material = new Material(shader);
        line.startColor = line.endColor = new Color(0.3f, 0.95f, 1f);
    }

    internal override string HudText() =>
        hooked ? "Grappin : accroché ! ([Utiliser] pour lâcher)" : "Grappin : vise et appuie sur [Utiliser]";

    void OnDisable() => Release();
}

/// <summary>Souffleur-Fusée : maintiens pour t'envoler dans la direction du
/// regard. Le carburant se recharge quand on ne s'en sert pas.</summary>
public class JetpackBehaviour : TrioItemBase
{
    /// <summary>
    /// -1 marks fuel as unset, so the first Update fills it to the configured maximum.
    /// </summary>
    float fuel = -1f;
    bool flying;
    ParticleSystem[] particles;

    protected override void Start()
    {
        base.Start();
        particles = GetComponentsInChildren<ParticleSystem>(true);
    }

    protected override void Update()
    {
        base.Update();
        float max = Plugin.JetpackFuel.Value;
        if (fuel < 0f) fuel = max;

        bool holding = HeldByMe && SemiFunc.InputHold(InputKey.Use);
        // Holding Use with an empty tank neither fires nor refills; refilling needs the button
        // released.
        bool firing = holding && fuel > 0f;
        if (firing)
        {
            PlayerController player = PlayerController.instance;
            Camera cam = Camera.main;
            // The look direction weighted 0.8 is mixed with up weighted 0.9; looking level, that
            // gives a climb of about 48 degrees.
            Vector3 dir = ((cam != null ? cam.transform.forward : player.transform.forward) * 0.8f
                          + Vector3.up * 0.9f).normalized;
            player.AntiGravity(0.3f);
            player.MoveForce(dir, Plugin.JetpackSpeed.Value, 0.1f);
            // Fuel drains one unit per second of thrust.
            fuel = Mathf.Max(0f, fuel - Time.deltaTime);
        }
        else if (!holding)
        {
            // The refill rate is max/4 per second, so an empty tank always refills in 4 seconds,
            // whatever the maximum.
            fuel = Mathf.Min(max, fuel + Time.deltaTime * max / 4f);
        }

        // Particles change only when the state flips, so Play is not restarted every frame.
        if (firing != flying)
        {
            flying = firing;
            if (particles != null)
                foreach (ParticleSystem ps in particles)
                    if (ps != null) { if (firing) ps.Play(); else ps.Stop(); }
        }
    }

    internal override string HudText()
    {
        float max = Plugin.JetpackFuel.Value;
        // The fill ratio is scaled to ten bars: 2 fuel out of 5 gives 4 bars and 6 dots.
        int bars = Mathf.RoundToInt(Mathf.Clamp01(fuel / max) * 10);
        return "Souffleur-Fusée [" + new string('|', bars) + new string('.', 10 - bars) + "]  maintiens [Utiliser]";
    }
}
