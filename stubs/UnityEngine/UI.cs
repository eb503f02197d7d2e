// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events): rect transforms, canvases, UI graphics, text, buttons, layout settings and mesh effects. Not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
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
        public Vector3 position, normal; public Vector4 tangent; public Color32 color; public Vector4 uv0;
    }

    // Keeps vertices and triangle indices as a graphic and its mesh effects build them.
    public class VertexHelper
    {
        readonly List<UIVertex> verts = new List<UIVertex>(); readonly List<int> indices = new List<int>();
        public int currentVertCount => verts.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f) });
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void AddUIVertexTriangleStream(List<UIVertex> stream) { int start = verts.Count; verts.AddRange(stream); for (int i = 0; i < stream.Count; i++) indices.Add(start + i); }
        // One vertex per triangle corner, in triangle order.
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (int i in indices) stream.Add(verts[i]); }
    }
    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        // What the canvas does before drawing: the graphic's own geometry, then each mesh modifier on the object in
        // component order. Returns the resulting triangle stream (one vertex per corner).
        public List<UIVertex> BuildMesh()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var modifier in GetComponents<IMeshModifier>()) modifier.ModifyMesh(vh);
            var stream = new List<UIVertex>(); vh.GetUIVertexStream(stream);
            return stream;
        }
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); Quad(vh, rectTransform.rect, color, new Rect(0f, 0f, 1f, 1f)); }
        protected static void Quad(VertexHelper vh, Rect r, Color32 c, Rect uv)
        {
            int s = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(uv.xMin, uv.yMin, 0f, 0f)); vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(uv.xMin, uv.yMax, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(uv.xMax, uv.yMax, 0f, 0f)); vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(uv.xMax, uv.yMin, 0f, 0f));
            vh.AddTriangle(s, s + 1, s + 2); vh.AddTriangle(s + 2, s + 3, s);
        }
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled = 3 }
        public enum FillMethod { Horizontal, Vertical }
        public enum OriginVertical { Bottom, Top }
        float fill = 1f, ppuMultiplier = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public float pixelsPerUnitMultiplier { get => ppuMultiplier; set => ppuMultiplier = Mathf.Max(0.01f, value); }
        // Sprite pixels per UI unit, against the canvas' 100 reference pixels per unit.
        public float pixelsPerUnit => (sprite ? sprite.pixelsPerUnit : 100f) / 100f * ppuMultiplier;
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (!sprite) { base.OnPopulateMesh(vh); return; }
            vh.Clear();
            Rect r = rectTransform.rect, sr = sprite.rect; Texture2D tex = sprite.texture;
            Rect uv = new Rect(sr.x / tex.width, sr.y / tex.height, sr.width / tex.width, sr.height / tex.height);
            if (preserveAspect && type != Type.Sliced)
            {
                float want = sr.width / sr.height, pw = rectTransform.pivot.x, ph = rectTransform.pivot.y;
                if (r.width / r.height > want) { float w = r.height * want; r.x += (r.width - w) * pw; r.width = w; }
                else { float h = r.width / want; r.y += (r.height - h) * ph; r.height = h; }
            }
            if (type == Type.Sliced && sprite.border != Vector4.zero) { Sliced(vh, r, uv, tex); return; }
            if (type == Type.Filled)
            {
                if (fill <= 0f) return;
                if (fillMethod == FillMethod.Horizontal)
                {
                    if (fillOrigin == 1) { r.xMin = r.xMax - r.width * fill; uv.xMin = uv.xMax - uv.width * fill; }
                    else { r.width *= fill; uv.width *= fill; }
                }
                else if (fillOrigin == (int)OriginVertical.Top) { r.yMin = r.yMax - r.height * fill; uv.yMin = uv.yMax - uv.height * fill; }
                else { r.height *= fill; uv.height *= fill; }
            }
            Quad(vh, r, color, uv);
        }
        // Nine cells: corners keep their size (border pixels / pixelsPerUnit, shrunk together if the rect is too small).
        void Sliced(VertexHelper vh, Rect r, Rect uv, Texture2D tex)
        {
            Vector4 b = sprite.border; float k = 1f / pixelsPerUnit, l = b.x * k, bo = b.y * k, ri = b.z * k, t = b.w * k;
            float sx = l + ri > r.width ? r.width / (l + ri) : 1f, sy = bo + t > r.height ? r.height / (bo + t) : 1f;
            float[] xs = { r.xMin, r.xMin + l * sx, r.xMax - ri * sx, r.xMax }, ys = { r.yMin, r.yMin + bo * sy, r.yMax - t * sy, r.yMax };
            float[] us = { uv.xMin, uv.xMin + sprite.border.x / tex.width, uv.xMax - sprite.border.z / tex.width, uv.xMax };
            float[] vs = { uv.yMin, uv.yMin + sprite.border.y / tex.height, uv.yMax - sprite.border.w / tex.height, uv.yMax };
            for (int x = 0; x < 3; x++) for (int y = 0; y < 3; y++)
                if (xs[x + 1] > xs[x] && ys[y + 1] > ys[y])
                    Quad(vh, new Rect(xs[x], ys[y], xs[x + 1] - xs[x], ys[y + 1] - ys[y]), color, new Rect(us[x], vs[y], us[x + 1] - us[x], vs[y + 1] - vs[y]));
        }
    }

    // Text is laid out with a fixed-pitch stand-in metric: every character advances half the font size and a line is
    // fontSize × lineSpacing high. Each visible character becomes one quad; rich-text tags are not drawn.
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
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            string s = supportRichText ? Regex.Replace(value, "</?(color|b|i|size|material)(=[^>]*)?>", "") : value;
            int size = fontSize;
            if (resizeTextForBestFit)
                for (size = resizeTextMaxSize; size > resizeTextMinSize && !Fits(Lines(s, size, r.width), size, r); size--) { }
            List<string> lines = Lines(s, size, r.width);
            float advance = size * 0.5f, lineHeight = size * lineSpacing;
            if (verticalOverflow == VerticalWrapMode.Truncate) lines = lines.Take(Mathf.FloorToInt((r.height + 0.001f) / lineHeight)).ToList();
            int col = (int)alignment % 3, row = (int)alignment / 3;
            float top = row == 0 ? r.yMax : row == 1 ? r.center.y + lines.Count * lineHeight / 2f : r.yMin + lines.Count * lineHeight;
            for (int i = 0; i < lines.Count; i++)
            {
                float w = lines[i].Length * advance, x = col == 0 ? r.xMin : col == 1 ? r.center.x - w / 2f : r.xMax - w, y = top - (i + 1) * lineHeight;
                for (int j = 0; j < lines[i].Length; j++)
                    if (!char.IsWhiteSpace(lines[i][j])) Quad(vh, new Rect(x + j * advance, y, advance, size), color, new Rect(0f, 0f, 1f, 1f));
            }
        }
        // Lines after word wrap (at ordinary spaces only) when wrapping is on.
        List<string> Lines(string s, int size, float width)
        {
            var lines = new List<string>();
            foreach (var paragraph in s.Split('\n'))
            {
                if (horizontalOverflow == HorizontalWrapMode.Overflow) { lines.Add(paragraph); continue; }
                string line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    string longer = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && longer.Length * size * 0.5f > width) { lines.Add(line); line = word; } else line = longer;
                }
                lines.Add(line);
            }
            return lines;
        }
        bool Fits(List<string> lines, int size, Rect r) => lines.Count * size * lineSpacing <= r.height && lines.All(l => l.Length * size * 0.5f <= r.width);
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }
    // Copies of the stream, shifted and in the effect colour, go first so the original draws over them.
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        protected virtual Vector2[] Offsets => new[] { effectDistance };
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var source = new List<UIVertex>(); vh.GetUIVertexStream(source);
            var output = new List<UIVertex>();
            foreach (var offset in Offsets)
                foreach (var original in source)
                {
                    var v = original; v.position += new Vector3(offset.x, offset.y, 0f);
                    Color32 c = effectColor; if (useGraphicAlpha) c.a = (byte)(c.a * original.color.a / 255);
                    v.color = c; output.Add(v);
                }
            output.AddRange(source);
            vh.Clear(); vh.AddUIVertexTriangleStream(output);
        }
    }
    public class Outline : Shadow
    {
        protected override Vector2[] Offsets { get { var d = effectDistance; return new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d }; } }
    }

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
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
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
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
    }
}
