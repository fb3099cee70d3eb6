using UnityEngine;

namespace TrioMod;

/// <summary>
/// Base commune des objets TrioMod : retient l'objet actuellement tenu
/// par le joueur local.
/// </summary>
public abstract class TrioItemBase : MonoBehaviour
{
    internal static TrioItemBase HeldLocal;
    protected PhysGrabObject grab;

    /// <summary>Texte d'état de l'objet (mode, charge).</summary>
    internal abstract string HudText();

    protected virtual void Start() => grab = GetComponent<PhysGrabObject>();

    protected bool HeldByMe =>
        grab != null && grab.heldByLocalPlayer
        && PlayerController.instance != null
        && PlayerAvatar.instance != null && !PlayerAvatar.instance.isDisabled;

    protected virtual void Update()
    {
        if (HeldByMe) HeldLocal = this;
        else if (HeldLocal == this) HeldLocal = null;
    }
}
