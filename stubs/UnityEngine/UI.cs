// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events): rect transforms, canvases, UI graphics, text, buttons, layout settings and mesh effects. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }
}
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter, MiddleRight, LowerCenter = 7, LowerRight }
    public enum FontStyle { Normal, Bold }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    [Serializable] public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    // The rect is laid out from the anchors (fractions of the parent's rect), the pivot and the offsets; the pivot's
    // place in the parent is written to localPosition, so the Transform's world math (corners, TransformPoint) follows.
    // A localPosition set from outside (e.g. SetParent keeping the world position) is read back as anchoredPosition.
    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), ap, sd = new Vector2(100f, 100f), pv = new Vector2(0.5f, 0.5f), pushed;
        public Vector2 anchorMin { get => aMin; set { Sync(); aMin = value; Changed(); } }
        public Vector2 anchorMax { get => aMax; set { Sync(); aMax = value; Changed(); } }
        public Vector2 pivot { get => pv; set { Sync(); pv = value; Changed(); } }
        public Vector2 sizeDelta { get => sd; set { Sync(); sd = value; Changed(); } }
        public Vector2 anchoredPosition { get { Sync(); return ap; } set { Sync(); ap = value; Changed(); } }
        public Vector2 offsetMin
        {
            get { Sync(); return ap - Vector2.Scale(sd, pv); }
            set { Sync(); var d = value - (ap - Vector2.Scale(sd, pv)); sd -= d; ap += Vector2.Scale(d, Vector2.one - pv); Changed(); }
        }
        public Vector2 offsetMax
        {
            get { Sync(); return ap + Vector2.Scale(sd, Vector2.one - pv); }
            set { Sync(); var d = value - (ap + Vector2.Scale(sd, Vector2.one - pv)); sd += d; ap += Vector2.Scale(d, pv); Changed(); }
        }
        public Rect rect { get { Sync(); return Local(ParentRect()); } }
        // Corners in world space: bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f)); fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f)); fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
        Rect ParentRect() => parentT is RectTransform p ? p.Local(p.ParentRect()) : default;
        // A root canvas covers the screen.
        Rect Local(Rect parent)
        {
            if (parentT == null && go && go.GetComponent<Canvas>()) return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
            var size = Vector2.Scale(parent.size, aMax - aMin) + sd; return new Rect(-Vector2.Scale(pv, size), size);
        }
        Vector2 AnchorPoint(Rect parent) => parent.min + Vector2.Scale(aMin + Vector2.Scale(aMax - aMin, pv), parent.size);
        void Sync() { if (parentT is RectTransform p) p.Sync(); Adopt(ParentRect()); }
        void Adopt(Rect parent) { Vector2 now = localPosition; if (now != pushed) ap = now - AnchorPoint(parent); Push(parent); }
        void Push(Rect parent) { pushed = AnchorPoint(parent) + ap; localPosition = new Vector3(pushed.x, pushed.y, localPosition.z); }
        void Changed() { Push(ParentRect()); Down(); }
        void Down() { var me = Local(ParentRect()); foreach (var c in children) if (c is RectTransform r) { r.Adopt(me); r.Down(); } }
    }

    public sealed class Canvas : Behaviour
    {
        static Material defaultMaterial;
        public static Material GetDefaultCanvasMaterial() => defaultMaterial ? defaultMaterial : defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
    }
    public sealed class CanvasGroup : Behaviour
    {
        float a = 1f;
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        public bool blocksRaycasts { get; set; } = true;
    }
}
namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position; public Color32 color;
    }

    // Keeps the triangle stream (one vertex per corner) mesh effects read and write.
    public class VertexHelper
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        public void Clear() => verts.Clear();
        public void AddUIVertexTriangleStream(List<UIVertex> stream) => verts.AddRange(stream);
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); stream.AddRange(verts); }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Sliced = 1, Filled = 3 }
        public enum FillMethod { Vertical = 1 }
        public enum OriginVertical { Bottom }
        float fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
    public class Text : MaskableGraphic
    {
        string value = "";
        public Font font { get; set; }
        public string text { get => value; set => this.value = value ?? ""; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
    }
    public abstract class BaseMeshEffect : UIBehaviour
    {
        public virtual void ModifyMesh(VertexHelper vh) { }
    }
    /// <summary>
    /// Shadow and Outline only hold their settings here and inherit the empty ModifyMesh, so they
    /// never change the vertex stream; in Unity, Shadow adds a copy of the vertices offset by
    /// effectDistance in effectColor, and Outline adds four such copies.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };
    }
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { internal Button owner; }
        ButtonClickedEvent click;
        // Listeners belong to this button: a copy made by Instantiate starts without them, as runtime listeners do in Unity.
        public ButtonClickedEvent onClick { get { if (click == null || click.owner != this) click = new ButtonClickedEvent { owner = this }; return click; } }
    }
    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop = 2 }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped = 2 }
        public enum ScrollbarVisibility { AutoHideAndExpandViewport = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
    }
    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : UIBehaviour { }
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }
    /// <summary>
    /// Layout groups only store their settings in this stub, and nothing positions or resizes the
    /// children; in Unity the layout system arranges the children by padding, spacing, alignment
    /// and the child control flags.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    /// <summary>
    /// No resizing happens here, so the rect keeps its sizeDelta; in Unity, PreferredSize sets the
    /// height from the preferred size of the layout content.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { PreferredSize = 2 }
        public FitMode verticalFit { get; set; }
    }
}
