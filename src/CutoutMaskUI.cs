/*
 * Draws an Image only outside a parent Mask's shape and lets pointer clicks fall through chosen
 * hole areas. Rendering uses a cached copy of the base material whose stencil compare is NotEqual,
 * so it draws where the Mask's stencil does not match. Hit testing rejects points inside the
 * pass-through rects or, when none are set, inside the Mask's rect. While enabled it can turn off
 * the mask graphic's raycast target, and it restores the stored value on disable.
 */
using UnityEngine;
using UnityEngine.UI;

public class CutoutMaskUI : Image
{
    [Tooltip("Rects matching cutout/hole areas. Clicks inside are not consumed by this Image. Leave empty to use the parent Mask’s RectTransform.")]
    [SerializeField] private RectTransform[] raycastPassThroughRects;

    [Tooltip("The Image on the same object as Mask is usually the cutout shape and still receives raycasts. When this is on, that graphic’s Raycast Target is turned off while this component is enabled so the hole reaches UI behind the overlay.")]
    [SerializeField] private bool disableRaycastOnParentMaskGraphic = true;

    Mask cachedParentMask;
    Graphic cachedMaskGraphic;
    /// <summary>
    /// Original raycastTarget of the mask graphic; it only means something while
    /// storedMaskGraphicRaycastValid is true, which OnDisable checks before restoring it.
    /// </summary>
    bool storedMaskGraphicRaycast;
    bool storedMaskGraphicRaycastValid;
    /// <summary>
    /// The stencil-modified copy and the base material it was made from; a different base material
    /// forces a new copy.
    /// </summary>
    Material cutoutMaterial;
    Material cutoutMaterialSource;

    public override bool Raycast(Vector2 sp, Camera eventCamera)
    {
        // Hole blocking is implemented in IsRaycastLocationValid; always run Image’s raycast test.
        return base.Raycast(sp, eventCamera, true);
    }

    public override Material materialForRendering
    {
        get
        {
            var source = base.materialForRendering;
            // The copy is rebuilt only when none exists or the base material has changed, such as
            // after a material swap, so the stencil override is not reapplied on every call.
            if (cutoutMaterial == null || cutoutMaterialSource != source)
            {
                cutoutMaterialSource = source;
                cutoutMaterial = new Material(source);
                cutoutMaterial.SetInt( "_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual );
            }
            return cutoutMaterial;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (!disableRaycastOnParentMaskGraphic)
            return;

        // Only the nearest Mask up the hierarchy is used, and that search includes this object
        // itself.
        cachedParentMask = GetComponentInParent<Mask>();
        if (cachedParentMask == null)
            return;

        cachedMaskGraphic = cachedParentMask.graphic;
        // Skipping this object's own graphic keeps the component from switching off its own
        // raycasts.
        if (cachedMaskGraphic == null || cachedMaskGraphic == this)
            return;

        // The flag is set before the target changes so OnDisable knows there is a value to put
        // back.
        storedMaskGraphicRaycastValid = true;
        storedMaskGraphicRaycast = cachedMaskGraphic.raycastTarget;
        cachedMaskGraphic.raycastTarget = false;
    }

    protected override void OnDisable()
    {
        // Only a value this instance stored is restored; the cached references are then cleared so
        // the next OnEnable looks the Mask up again.
        if (storedMaskGraphicRaycastValid && cachedMaskGraphic != null)
        {
            cachedMaskGraphic.raycastTarget = storedMaskGraphicRaycast;
            storedMaskGraphicRaycastValid = false;
        }

        cachedMaskGraphic = null;
        cachedParentMask = null;
        base.OnDisable();
    }

    public override bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        // A point inside a hole reports invalid, so the raycaster skips this Image and hits
        // whatever lies behind it.
        if (IsInsidePassThroughHole(screenPoint, eventCamera))
            return false;

        return base.IsRaycastLocationValid(screenPoint, eventCamera);
    }

    private bool IsInsidePassThroughHole(Vector2 screenPoint, Camera eventCamera)
    {
        // Explicit rects replace the Mask fallback entirely, so a non-empty array holding only
        // null entries matches nothing.
        if (raycastPassThroughRects != null && raycastPassThroughRects.Length > 0)
        {
            for (int i = 0; i < raycastPassThroughRects.Length; i++)
            {
                var r = raycastPassThroughRects[i];
                if (r != null && RectTransformUtility.RectangleContainsScreenPoint(r, screenPoint, eventCamera))
                    return true;
            }
            return false;
        }

        // A fresh lookup is used when OnEnable cached nothing, for example when
        // disableRaycastOnParentMaskGraphic is off.
        var mask = cachedParentMask != null ? cachedParentMask : GetComponentInParent<Mask>();
        if (mask != null && mask.rectTransform != null
            && RectTransformUtility.RectangleContainsScreenPoint(mask.rectTransform, screenPoint, eventCamera))
        {
            return true;
        }

        return false;
    }
}
