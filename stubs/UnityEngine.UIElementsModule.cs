// Stand-in de UnityEngine.UIElementsModule (UI Toolkit del juego): solo lo que usa MatchTablets.
// La disposición es sencilla y se calcula al pedirla: todo se apila de arriba abajo al ancho
// del padre. VisualTreeAsset lee UXML en lugar del importador de Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }

    public enum Align { Auto, Center }

    public class Style
    {
        public DisplayStyle display;
        public float marginRight;
        public Align alignSelf;
        public float? height;
    }

    public interface IEventHandler { }

    public class EventBase
    {
        public IEventHandler target { get; set; }
    }

    public class ClickEvent : EventBase
    {
        /// <summary>
        /// This stub builds a new event on each call, where Unity hands out a pooled instance.
        /// </summary>
        public static ClickEvent GetPooled() { return new ClickEvent(); }
    }

    public class VisualElement : Il2CppObjectBase, IEventHandler
    {
        const float Ancho = 1920f;                                         // ancho de la pantalla
        readonly List<VisualElement> _hijos = new List<VisualElement>();   // la jerarquía real
        readonly List<string> _clases = new List<string>();

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public Style style { get; } = new Style();
        /// <summary>
        /// Here resolvedStyle is the same object as style, so it shows set values at once; in Unity
        /// it holds the values computed by layout and style resolution.
        /// </summary>
        public Style resolvedStyle { get { return style; } }
        public virtual VisualElement contentContainer { get { return this; } }
        public int childCount { get { return contentContainer._hijos.Count; } }
        public VisualElement this[int i] { get { return contentContainer._hijos[i]; } }

        public void Add(VisualElement e) { contentContainer.Poner(contentContainer._hijos.Count, e); }
        public void Insert(int i, VisualElement e) { contentContainer.Poner(i, e); }

        public void Clear()
        {
            foreach (var h in contentContainer._hijos) h.parent = null;
            contentContainer._hijos.Clear();
        }

        internal void Poner(int i, VisualElement e)
        {
            e.parent?._hijos.Remove(e);
            e.parent = this;
            _hijos.Insert(Math.Min(i, _hijos.Count), e);
        }

        public void AddToClassList(string c) { if (!_clases.Contains(c)) _clases.Add(c); }
        public bool ClassListContains(string c) { return _clases.Contains(c); }
        public IEnumerable<string> GetClasses() { return _clases; }

        // Un ClickEvent enviado a un botón es un clic.
        public void SendEvent(EventBase e) { if (e is ClickEvent && this is Button b) b.clickable.Click(); }

        // Alto propio; el contentViewport mide lo que su ScrollView.
        internal virtual float Alto()
        {
            if (style.display == DisplayStyle.None) return 0f;
            if (parent is ScrollView sv) return sv.Alto();
            return style.height ?? contentContainer._hijos.Sum(h => h.Alto());
        }

        // Caja en pantalla: 0 bajo un display:none; el contenido de un ScrollView sube scrollOffset.y.
        public Rect worldBound
        {
            get
            {
                for (var v = this; v != null; v = v.parent)
                    if (v.style.display == DisplayStyle.None) return new Rect();
                if (parent == null) return new Rect(0f, 0f, Ancho, Alto());
                var p = parent.worldBound;
                float y = p.y;
                foreach (var h in parent._hijos) { if (h == this) break; y += h.Alto(); }
                if (parent.parent is ScrollView sv) y -= sv.scrollOffset.y;
                return new Rect(p.x, y, p.width, Alto());
            }
        }

        // Caja dentro del padre.
        public Rect layout
        {
            get
            {
                var w = worldBound;
                var p = parent == null ? new Rect() : parent.worldBound;
                return new Rect(w.x - p.x, w.y - p.y, w.width, w.height);
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }

        // Una línea de texto.
        internal override float Alto() { return style.display == DisplayStyle.None ? 0f : 20f; }
    }

    public class Clickable
    {
        public event Action clicked;
        internal void Click() { clicked?.Invoke(); }
    }

    public class Button : TextElement
    {
        public Clickable clickable { get; } = new Clickable();
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement _cont = new VisualElement();
        Vector2 _off;

        public ScrollView()
        {
            contentViewport.Poner(0, _cont);
            Poner(0, contentViewport);
        }

        public VisualElement contentViewport { get; } = new VisualElement();
        public override VisualElement contentContainer { get { return _cont; } }

        // Entre 0 y lo que el contenido sobrepasa al visor.
        public Vector2 scrollOffset
        {
            get { return _off; }
            set { _off = new Vector2(value.x, Math.Max(0f, Math.Min(value.y, _cont.Alto() - Alto()))); }
        }
    }

    public class UIDocument : MonoBehaviour
    {
        public UIDocument() : base(IntPtr.Zero) { }

        public VisualElement rootVisualElement { get; private set; }
        /// <summary>
        /// Setting the asset clones its tree into rootVisualElement right away in this stub, where
        /// Unity's UIDocument builds the tree when it is enabled on a panel.
        /// </summary>
        public VisualTreeAsset visualTreeAsset { set { rootVisualElement = value.CloneTree(); } }
    }

    // Plantilla UXML; CloneTree da un árbol nuevo con sus elementos.
    public class VisualTreeAsset
    {
        readonly XElement _uxml;

        public VisualTreeAsset(string uxml) { _uxml = XElement.Parse(uxml); }

        public VisualElement CloneTree() { return Hacer(_uxml); }

        static VisualElement Hacer(XElement x)
        {
            VisualElement e;
            switch (x.Name.LocalName)
            {
                case "UXML": case "VisualElement": e = new VisualElement(); break;
                case "Label": case "TextElement": e = new TextElement(); break;
                case "Button": e = new Button(); break;
                case "ScrollView": e = new ScrollView(); break;
                case "SIButton": e = new SIButton(); break;
                default: throw new NotSupportedException("UXML: " + x.Name.LocalName);
            }
            e.name = (string)x.Attribute("name");
            foreach (var c in ((string)x.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if (e is TextElement t) t.text = (string)x.Attribute("text");
            foreach (var d in ((string)x.Attribute("style") ?? "").Split(';'))
            {
                var kv = d.Split(':');
                if (kv.Length != 2) continue;
                string k = kv[0].Trim(), v = kv[1].Trim();
                if (k == "display" && v == "none") e.style.display = DisplayStyle.None;
                if (k == "height") e.style.height = float.Parse(v.Replace("px", ""), CultureInfo.InvariantCulture);
            }
            foreach (var h in x.Elements()) e.Add(Hacer(h));
            return e;
        }
    }

    public static class UQueryExtensions
    {
        // El primero de tipo T (con ese nombre, si se da) en el elemento y sus hijos.
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name)) return t;
            for (int i = 0; i < e.childCount; i++)
            {
                var f = e[i].Q<T>(name);
                if (f != null) return f;
            }
            return null;
        }

        public static VisualElement Q(this VisualElement e, string name) { return e.Q<VisualElement>(name); }
    }
}
