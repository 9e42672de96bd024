// Stand-in for the Unity engine's UI (UnityEngine.UI, UnityEngine.EventSystems, Canvas, CanvasGroup,
// RectTransformUtility): components keep what is set on them; no layout or drawing runs. Screen geometry
// is "what the pointer is over" (see StandIn.Tap).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Canvas() { }
        public Canvas(IntPtr pointer) : base(pointer) { }
        public bool isRootCanvas { get { for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false; return true; } }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public CanvasGroup() { }
        public CanvasGroup(IntPtr pointer) : base(pointer) { }
    }

    public static class RectTransformUtility
    {
        /// <summary>True when the mouse is at screenPoint and points at rect or something inside it.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => StandIn.PointerIn(rect, screenPoint);

        /// <summary>With no layout, a point over rect maps to the centre of its rectangle.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // screenPoint and cam are ignored here, so every call with a rect gives that rect's
            // centre. Unity instead maps the actual screen point into the rect's local space.
            localPoint = rect != null ? rect.rect.center : Vector2.zero;
            return rect != null;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }
        protected UIBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        public static EventSystem current { get => _current != null ? _current : null; set => _current = value; }
        public GameObject currentSelectedGameObject;
        public EventSystem() { }
        public EventSystem(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Here only Awake registers the system, and only when none is current. Unity's EventSystem
        /// registers itself in OnEnable and drops out again in OnDisable.
        /// </summary>
        void Awake() { if (current == null) current = this; }
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public PointerEventData(EventSystem es) { }
    }

}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        public virtual Color color { get => _color; set => _color = value; }
        public virtual Material material { get; set; }
        public bool raycastTarget = true;
        protected Graphic() { }
        protected Graphic(IntPtr pointer) : base(pointer) { }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic() { }
        protected MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public Image() { }
        public Image(IntPtr pointer) : base(pointer) { }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new(0, 0, 1, 1);
        public RawImage() { }
        public RawImage(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// This stub sets the size to the full texture size. Unity's RawImage scales it by uvRect's
        /// width and height and also sets anchorMax to anchorMin.
        /// </summary>
        public void SetNativeSize() { if (texture != null) rectTransform.sizeDelta = new Vector2(texture.width, texture.height); }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Selectable() { }
        public Selectable(IntPtr pointer) : base(pointer) { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public Button() { }
        public Button(IntPtr pointer) : base(pointer) { }
        /// <summary>A left click on an active, interactable button runs its listeners.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Only this Selectable's own interactable flag is checked here. Unity also treats the
            // button as not interactable when a parent CanvasGroup has interactable turned off.
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !interactable) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        /// <summary>
        /// This is a plain field, so nothing clamps it and no change event fires. Unity's Slider
        /// clamps the value to its range and raises onValueChanged.
        /// </summary>
        public float value;
        public Slider() { }
        public Slider(IntPtr pointer) : base(pointer) { }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public bool inertia = true;
        public ScrollRect() { }
        public ScrollRect(IntPtr pointer) : base(pointer) { }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1;
        public LayoutElement() { }
        public LayoutElement(IntPtr pointer) : base(pointer) { }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new();
        public TextAnchor childAlignment;
        protected LayoutGroup() { }
        protected LayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;
        protected HorizontalOrVerticalLayoutGroup() { }
        protected HorizontalOrVerticalLayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public HorizontalLayoutGroup() { }
        public HorizontalLayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public VerticalLayoutGroup() { }
        public VerticalLayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
        public ContentSizeFitter() { }
        public ContentSizeFitter(IntPtr pointer) : base(pointer) { }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode;
        public float aspectRatio = 1f;
        public AspectRatioFitter() { }
        public AspectRatioFitter(IntPtr pointer) : base(pointer) { }
    }

    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding;
        public RectMask2D() { }
        public RectMask2D(IntPtr pointer) : base(pointer) { }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected BaseMeshEffect() { }
        protected BaseMeshEffect(IntPtr pointer) : base(pointer) { }
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new(0, 0, 0, 0.5f);
        public Vector2 effectDistance = new(1, -1);
        public Shadow() { }
        public Shadow(IntPtr pointer) : base(pointer) { }
    }

    public class Outline : Shadow
    {
        public Outline() { }
        public Outline(IntPtr pointer) : base(pointer) { }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800, 600);
        public float matchWidthOrHeight;
        public CanvasScaler() { }
        public CanvasScaler(IntPtr pointer) : base(pointer) { }
    }

    public class GraphicRaycaster : UIBehaviour
    {
        public GraphicRaycaster() { }
        public GraphicRaycaster(IntPtr pointer) : base(pointer) { }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// The empty body rebuilds nothing here. Unity recalculates the layout of rt and its
        /// children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform rt) { }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
