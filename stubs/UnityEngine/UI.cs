// Stand-in for Unity's UI: canvases, rect transforms, graphics, the selectables, layout groups
// and mesh effects hold their state (nothing is laid out or drawn); the EventSystem keeps the
// selection and sends select, deselect and pointer events; the input system's UI module moves
// the selection with the keyboard and takes the clicks that ScreenReader hands it.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Mul(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Mul(offset, pivot);
            }
        }

        // The parent's rect (the screen for a canvas) spanned by the anchors, plus sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p && GetComponent<Canvas>() == null
                    ? p.rect.size : new Vector2(Screen.width, Screen.height);
                Vector2 size = Mul(parentSize, anchorMax - anchorMin) + sizeDelta;
                if (GetComponent<Canvas>() != null) size = new Vector2(Screen.width, Screen.height);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
        public Vector4 uv0;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveListener(UnityAction a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => listeners.Add(a);
        public void RemoveListener(UnityAction<T0> a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg) { foreach (var l in listeners.ToArray()) l(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class BaseEventData
    {
        public EventSystem currentInputModule { get; }
        public GameObject selectedObject { get; set; }
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem currentValue;
        public static EventSystem current { get => currentValue; set => currentValue = value; }
        public GameObject currentSelectedGameObject { get; private set; }

        // Sends OnDeselect to the old selection and OnSelect to the new one.
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            var data = new BaseEventData(this) { selectedObject = selected };
            if (old != null) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
            if (selected != null) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(data);
        }

        void OnEnable() => current = this;
        void OnDisable() { if (current == this) current = null; }
        void Update() { var module = GetComponent<BaseInputModule>(); if (module != null && module.isActiveAndEnabled) module.Process(); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// This does nothing here, whereas Unity's Graphic marks its mesh for rebuilding before the
        /// next canvas update.
        /// </summary>
        public virtual void SetVerticesDirty() { }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;

        // No font is rasterised here: glyphs are taken as 0.55 of the font size wide.
        public float preferredWidth
        {
            get
            {
                float widest = 0;
                foreach (var line in (text ?? "").Split('\n')) widest = Math.Max(widest, line.Length * fontSize * 0.55f);
                return widest;
            }
        }
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// The transition is stored only: no state change tints or swaps targetGraphic here, as
        /// Unity's Selectable does.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        // Interactable, and no CanvasGroup above forbids it.
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) break;
                }
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        float current;

        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }

        // A left or right move steps a tenth of the range (one for whole numbers).
        internal void Step(int sign) => value += sign * (wholeNumbers ? 1f : (maxValue - minValue) * 0.1f);
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        string value = "";

        /// <summary>
        /// This setter fires onValueChanged even when the text is unchanged and applies neither
        /// characterLimit nor contentType. Unity's InputField returns early on equal text and trims
        /// to the character limit.
        /// </summary>
        public string text
        {
            get => value;
            set
            {
                this.value = value ?? "";
                if (textComponent != null) textComponent.text = this.value;
                onValueChanged.Invoke(this.value);
            }
        }

        // Typing: the characters the content type accepts, within the character limit.
        internal void Type(string typed)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in typed ?? "")
            {
                if (characterLimit > 0 && sb.Length >= characterLimit) break;
                if (contentType == ContentType.IntegerNumber && !(char.IsDigit(c) || (c == '-' && sb.Length == 0))) continue;
                sb.Append(c);
            }
            text = sb.ToString();
            onEndEdit.Invoke(text);
        }
    }

    /// <summary>
    /// This holds padding and alignment only, and children are never arranged. Unity's layout
    /// groups position and size their child RectTransforms.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    /// <summary>
    /// The scale mode and reference resolution are stored, but no canvas is rescaled, unlike with
    /// Unity's CanvasScaler.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>
    /// No graphics are raycast here, while Unity's GraphicRaycaster finds the graphics under the
    /// pointer; clicks reach controls only through pendingClick.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour { }

    public class VertexHelper
    {
        readonly List<UIVertex> stream = new List<UIVertex>();
        public int currentVertCount => stream.Count;
        public void GetUIVertexStream(List<UIVertex> output) { output.Clear(); output.AddRange(stream); }
        public void Clear() => stream.Clear();
        public void AddUIVertexTriangleStream(List<UIVertex> verts) => stream.AddRange(verts);
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// This leaves the mesh unchanged, where Unity's Shadow adds an offset, tinted copy of the
        /// vertices. Outline inherits this empty body, so it draws nothing either, unlike Unity's
        /// outline of four copies.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    // The input system's UI module: arrows and WASD move the selection, Enter and Space submit,
    // and a click handed in by ScreenReader points at, selects (navigation allowing) and presses its control.
    public class InputSystemUIInputModule : BaseInputModule
    {
        internal static GameObject pendingClick;
        GameObject hovered;

        public override void Process()
        {
            var es = GetComponent<EventSystem>();
            if (pendingClick != null)
            {
                var target = pendingClick;
                pendingClick = null;
                if (target != null && target.activeInHierarchy) Click(es, target);
            }

            var kb = Keyboard.current;
            var selected = es.currentSelectedGameObject;
            if (selected == null || !selected.activeInHierarchy) return;
            var sel = selected.GetComponent<Selectable>();
            if (sel == null || !sel.IsInteractable()) return;
            bool typing = sel is InputField;
            int v = kb.upArrowKey.wasPressedThisFrame || (!typing && kb.wKey.wasPressedThisFrame) ? -1
                  : kb.downArrowKey.wasPressedThisFrame || (!typing && kb.sKey.wasPressedThisFrame) ? 1 : 0;
            int h = kb.leftArrowKey.wasPressedThisFrame || (!typing && kb.aKey.wasPressedThisFrame) ? -1
                  : kb.rightArrowKey.wasPressedThisFrame || (!typing && kb.dKey.wasPressedThisFrame) ? 1 : 0;
            if (sel is Slider slider && h != 0) { slider.Step(h); return; }
            var mode = sel.navigation.mode;
            if (v != 0 && (mode & Navigation.Mode.Vertical) != 0) Move(es, sel, v);
            else if (h != 0 && (mode & Navigation.Mode.Horizontal) != 0) Move(es, sel, h);
            else if ((kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || (!typing && kb.spaceKey.wasPressedThisFrame))
                     && sel is Button button)
                button.Press();
        }

        // To the neighbouring selectable in draw order, past those that can't take the selection.
        static void Move(EventSystem es, Selectable from, int step)
        {
            // Neighbours come from list order, not from Unity's search for the nearest selectable
            // in the move direction. So up and left both go back one place, and down and right
            // both go forward one.
            var order = ScreenReader.Selectables();
            int i = order.IndexOf(from);
            if (i < 0) return;
            for (int j = i + step; j >= 0 && j < order.Count; j += step)
            {
                var s = order[j];
                if (s.navigation.mode == Navigation.Mode.None || !s.IsInteractable()) continue;
                es.SetSelectedGameObject(s.gameObject);
                return;
            }
        }

        void Click(EventSystem es, GameObject target)
        {
            if (hovered != target)
            {
                var data = new PointerEventData(es) { pointerEnter = target };
                if (hovered != null && hovered.activeInHierarchy)
                    for (var t = hovered.transform; t != null; t = t.parent)
                        foreach (var x in t.gameObject.GetComponents<IPointerExitHandler>()) x.OnPointerExit(data);
                hovered = target;
                for (var t = target.transform; t != null; t = t.parent)
                    foreach (var x in t.gameObject.GetComponents<IPointerEnterHandler>()) x.OnPointerEnter(data);
            }
            var sel = target.GetComponentInParent<Selectable>();
            if (sel == null || !sel.IsActive() || !sel.IsInteractable()) { es.SetSelectedGameObject(null); return; }
            // A press elsewhere clears the selection; only a control that navigation reaches takes it.
            if (sel.gameObject != es.currentSelectedGameObject)
                es.SetSelectedGameObject(sel.navigation.mode == Navigation.Mode.None ? null : sel.gameObject);
            if (sel is Button b) b.Press();
        }
    }
}
