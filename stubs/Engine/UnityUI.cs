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
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 a) { foreach (var c in _calls.ToArray()) c(a); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float scaleFactor = 1f;
        public Canvas() { }
        public Canvas(IntPtr pointer) : base(pointer) { }
        public Canvas rootCanvas { get { Canvas c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        public bool isRootCanvas => rootCanvas == this;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public CanvasGroup() { }
        public CanvasGroup(IntPtr pointer) : base(pointer) { }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public static class RectTransformUtility
    {
        /// <summary>True when the mouse is at screenPoint and points at rect or something inside it.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => StandIn.PointerIn(rect, screenPoint);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => StandIn.PointerIn(rect, screenPoint);

        /// <summary>With no layout, a point over rect maps to the centre of its rectangle.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect != null ? rect.rect.center : Vector2.zero;
            return rect != null;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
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
        public GameObject currentSelectedGameObject { get; private set; }
        public EventSystem() { }
        public EventSystem(IntPtr pointer) : base(pointer) { }
        void Awake() { if (current == null) current = this; }
        public void SetSelectedGameObject(GameObject go) => currentSelectedGameObject = go;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem es) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position;
        public PointerEventData(EventSystem es) : base(es) { }
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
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
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic() { }
        protected MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin360 { Bottom, Right, Top, Left }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public Image() { }
        public Image(IntPtr pointer) : base(pointer) { }
        public Texture mainTexture => sprite?.texture;
        public void SetNativeSize() { if (sprite != null) rectTransform.sizeDelta = sprite.rect.size; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new(0, 0, 1, 1);
        public RawImage() { }
        public RawImage(IntPtr pointer) : base(pointer) { }
        public void SetNativeSize() { if (texture != null) rectTransform.sizeDelta = new Vector2(texture.width, texture.height); }
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public float lineSpacing = 1f;
        public Text() { }
        public Text(IntPtr pointer) : base(pointer) { }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Navigation navigation;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Selectable() { }
        public Selectable(IntPtr pointer) : base(pointer) { }
        public void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public Button() { }
        public Button(IntPtr pointer) : base(pointer) { }
        /// <summary>A left click on an active, interactable button runs its listeners.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !interactable) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        private float _value;
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged { get; set; } = new();
        public Slider() { }
        public Slider(IntPtr pointer) : base(pointer) { }
        public float value { get => _value; set { float v = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue); if (v == _value) return; _value = v; onValueChanged.Invoke(v); } }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public bool inertia = true;
        public Vector2 velocity;
        public ScrollRect() { }
        public ScrollRect(IntPtr pointer) : base(pointer) { }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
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
        public bool childScaleWidth, childScaleHeight;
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

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new(100, 100);
        public Vector2 spacing;
        public GridLayoutGroup() { }
        public GridLayoutGroup(IntPtr pointer) : base(pointer) { }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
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

    public class Mask : UIBehaviour
    {
        public Mask() { }
        public Mask(IntPtr pointer) : base(pointer) { }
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
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800, 600);
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;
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
        public static void ForceRebuildLayoutImmediate(RectTransform rt) { }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize = 16;
    }
}
