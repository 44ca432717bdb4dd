/*
 * Adds an "Exportar CSV" button to the game's match events card and, when it is clicked, reads the
 * events list, the score header, the team statistics and each player statistics tab from the UI
 * Toolkit tree, then writes them as CSV and JSON into a zip. The reading runs as a hand-made state
 * machine: Start picks a starting _state and _wait, and each external call to Tick counts _wait
 * down and then performs one step. States 10 and 12/13 open and scroll the events card, 11 hands
 * over to the tabs, and 3/4/5/6 press, scroll and collect each tab, ending in Write. Virtualised
 * lists only mount the rows near the viewport, so each pass scrolls a bit at a time and
 * accumulates what it sees. All state is static, so only one export runs at once, and Fin returns
 * the machine to idle and schedules the button label reset that Tick performs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace MatchTablets
{
    public static class MatchReport
    {
        /// <summary>
        /// Single log source for progress and diagnostics; the E-codes shown on the button are also
        /// logged here with their details.
        /// </summary>
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MLReport");
        /// <summary>
        /// Element name of the injected button; EnsureButton searches the card for this name, so
        /// repeated calls insert at most one button.
        /// </summary>
        const string BtnName = "ml-report-csv";

        // Pestañas del tile, en el orden en que las muestra el juego.
        static readonly string[] TabIds = { "KeyStatistics", "Passing", "Attacking", "Defending", "Goalkeeping", "SetPieces" };

        /// <summary>
        /// One captured player statistics tab; because Rows is a sorted dictionary keyed by content
        /// position, Write emits rows top to bottom whatever order they were captured in.
        /// </summary>
        class TabData
        {
            /// <summary>
            /// Id is the element name from TabIds used to find the tab button; Label is the first
            /// text inside that button, or Id when the button has no text.
            /// </summary>
            public string Id;
            public string Label;
            /// <summary>
            /// One entry per header cell, with an empty string for a header without text, so
            /// columns stay aligned with row cells.
            /// </summary>
            public List<string> Headers = new List<string>();
            // Las filas se guardan por su desplazamiento vertical absoluto y la lista virtual
            // reutiliza asientos al desplazarse: acumulamos y ordenamos al final.
            public SortedDictionary<int, List<string>> Rows = new SortedDictionary<int, List<string>>();
        }

        // Estado de la lectura (corrutina manual sobre Tick)
        static int _state;       // 0 idle
        /// <summary>
        /// Number of Tick calls to skip before the next step; because Tick post-decrements, a value
        /// of 8 makes the step run on the ninth call.
        /// </summary>
        static int _wait;
        /// <summary>
        /// Index into TabIds of the tab being read; NextTab moves past the last index into Write.
        /// </summary>
        static int _tabIdx;
        /// <summary>
        /// Scroll steps taken on the current tab; once past 100 the tab is finished regardless of
        /// position.
        /// </summary>
        static int _steps;
        /// <summary>
        /// First shown PlayerStatsExpanded element found by Start; when null, tab reading is
        /// skipped and only events and team data are written.
        /// </summary>
        static VisualElement _tile;
        /// <summary>
        /// Scroll view of the current tab; _origY holds its offset before reading so FinishTab can
        /// put it back.
        /// </summary>
        static ScrollView _sv;
        static float _origY;
        /// <summary>
        /// Compared against Time.unscaledTime while idle; zero means no label reset is pending.
        /// </summary>
        static float _reset;     // hasta cuando mostrar el mensaje de fin
        /// <summary>
        /// Button whose text shows progress and the final result; set by Start to the button that
        /// was clicked.
        /// </summary>
        static Button _btn;
        /// <summary>
        /// Tab currently being filled; CollectRows writes into its Rows.
        /// </summary>
        static TabData _cur;
        /// <summary>
        /// Also decides whether the events card is closed again once the events pass ends.
        /// </summary>
        static bool _opened;           // hemos tenido que pulsar "Encuentros" para abrir los eventos
        /// <summary>
        /// Checks made in state 10 while waiting for the events card to appear; the eleventh failed
        /// check gives E103.
        /// </summary>
        static int _tries;
        /// <summary>
        /// Scroll steps of the events pass, capped at 100.
        /// </summary>
        static int _evSteps;
        /// <summary>
        /// Scroll view inside the events card; null until the first events step looks for it, which
        /// is what triggers the initial scroll to the top.
        /// </summary>
        static ScrollView _esv;
        /// <summary>
        /// Pending error or warning code for this export; Write uses it in the no-data message and
        /// in the final button text.
        /// </summary>
        static string _errCode;

        /// <summary>
        /// Final event list written by Write; it comes from ScrapeEvents at Start or from the
        /// sorted copy of _evAcc after the events pass.
        /// </summary>
        static List<Ev> _events = new List<Ev>();
        static readonly List<TabData> _tabs = new List<TabData>();
        /// <summary>
        /// Distinct texts of shown primary-text elements with class thematic-md; passed to
        /// Exporter.ExportFor and written as "nombres".
        /// </summary>
        static List<string> _names = new List<string>();
        /// <summary>
        /// HasScore and FillScoreFallback expect the score at index 1.
        /// </summary>
        static List<string> _head = new List<string>();          // Local Marcador Visitante
        /// <summary>
        /// Anchored to exactly two numbers around one separator: "2 - 1" and "3:0" match, while
        /// "12-05-2020" does not.
        /// </summary>
        static readonly Regex ScoreRx = new Regex(@"^\s*\d+\s*[-–—:]\s*\d+\s*$"); // "2 - 1" (nunca fechas)
        /// <summary>
        /// Events gathered across scroll steps; _evSeen holds their keys Min|P1|Iconos, so a row
        /// that the virtual list shows again is added only once.
        /// </summary>
        static List<Ev> _evAcc = new List<Ev>();
        static HashSet<string> _evSeen = new HashSet<string>();
        /// <summary>
        /// Team statistics rows of exactly three strings: metric, home, away.
        /// </summary>
        static List<List<string>> _team = new List<List<string>>();

        /// <summary>
        /// Min is the minute text as shown, P1 and P2 the first and second player texts, Iconos the
        /// space-joined game-concepts- classes, and Lado "L", or "V" when the row has class
        /// row-direction-inverted.
        /// </summary>
        class Ev { public string Min, P1, P2, Iconos, Lado; }

        /// <summary>
        /// Returns the root of the first UIDocument named MainUIDocument whose root is not null;
        /// callers treat null as "screen not ready".
        /// </summary>
        static VisualElement Root()
        {
            foreach (var d in UnityEngine.Object.FindObjectsOfType<UIDocument>())
                if (d.rootVisualElement != null && d.name == "MainUIDocument") return d.rootVisualElement;
            return null;
        }

        /// <summary>
        /// Depth-first, pre-order; e itself is included when its name matches.
        /// </summary>
        static void FindAll(VisualElement e, string n, List<VisualElement> res)
        {
            if (e.name == n) res.Add(e);
            for (int i = 0; i < e.childCount; i++) FindAll(e[i], n, res);
        }

        /// <summary>
        /// Returns the first match in pre-order, and e itself can be that match.
        /// </summary>
        static VisualElement FindName(VisualElement e, string n)
        {
            if (e.name == n) return e;
            for (int i = 0; i < e.childCount; i++)
            {
                var f = FindName(e[i], n);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Hidden if e or any ancestor has display None; otherwise an element also needs a world
        /// size over 1 px on both axes, so collapsed or not yet laid out elements count as not
        /// shown.
        /// </summary>
        static bool Shown(VisualElement e)
        {
            for (var v = e; v != null; v = v.parent)
                if (v.resolvedStyle.display == DisplayStyle.None) return false;
            return e.worldBound.width > 1f && e.worldBound.height > 1f;
        }

        /// <summary>
        /// Text of the element when it casts to TextElement and its text is non-empty, else null; a
        /// failing cast is swallowed and also gives null.
        /// </summary>
        static string TextOf(VisualElement e)
        {
            try
            {
                var t = e.TryCast<TextElement>();
                if (t != null && !string.IsNullOrEmpty(t.text)) return t.text;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Strips rich-text tags and turns line breaks into spaces, e.g.
        /// "&lt;b&gt;Gol&lt;/b&gt;\n45'" becomes "Gol 45'"; this also keeps scraped values
        /// single-line in the CSV.
        /// </summary>
        static string Clean(string s)
        {
            s = Regex.Replace(s, "<[^>]*>", "");
            return s.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        // Textos visibles de un elemento y sus hijos.
        static void Texts(VisualElement e, List<string> res, bool skipHidden)
        {
            // With skipHidden a display:none element prunes its whole subtree; texts come in
            // pre-order, so a parent's text precedes its children's.
            if (skipHidden && e.resolvedStyle.display == DisplayStyle.None) return;
            var t = TextOf(e);
            if (t != null) { t = Clean(t); if (t.Length > 0) res.Add(t); }
            for (int i = 0; i < e.childCount; i++) Texts(e[i], res, skipHidden);
        }

        // Elementos con una clase concreta; con stopAtMatch no desciende (cabeceras, celdas).
        static void Collect(VisualElement e, string cls, List<VisualElement> res, bool stopAtMatch)
        {
            // Without stopAtMatch, matches nested inside other matches are collected too.
            if (e.ClassListContains(cls)) { res.Add(e); if (stopAtMatch) return; }
            for (int i = 0; i < e.childCount; i++) Collect(e[i], cls, res, stopAtMatch);
        }

        /// <summary>
        /// Only ScrollViews carrying virtualised-list__scroll-view count; other scroll views in the
        /// subtree are passed over, and the first match in pre-order wins.
        /// </summary>
        static ScrollView FindScroll(VisualElement e)
        {
            var s = e.TryCast<ScrollView>();
            if (s != null && e.ClassListContains("virtualised-list__scroll-view")) return s;
            for (int i = 0; i < e.childCount; i++)
            {
                var f = FindScroll(e[i]);
                if (f != null) return f;
            }
            return null;
        }

        // En este juego las pestañas/controles son SIButton: se pulsan con Submit().
        static void Press(VisualElement e)
        {
            // A non-SIButton is only logged; nothing is pressed, so the caller goes on reading
            // whatever the tile shows at that moment.
            var si = e.TryCast<SIButton>();
            if (si != null) { si.Submit(); return; }
            Log.LogWarning("no es SIButton: " + e.name);
        }

        // Botón propio del mod sobre el tile de eventos.
        public static void EnsureButton()
        {
            var root = Root();
            if (root == null) return;
            // Sobre el tile de eventos (cuadro MatchEventsCard): nada de pildoras
            // flotantes tapando el marcador durante el partido.
            var evCard = FindName(root, "MatchEventsCard");
            if (evCard == null || !Shown(evCard)) return;
            if (FindName(evCard, BtnName) != null) return;
            var b = new Button();
            b.name = BtnName;
            b.text = "Exportar CSV";
            b.AddToClassList("buttons-button-base-default");
            b.AddToClassList("button-size-medium");
            b.style.marginRight = 12;
            // centrado: sin esto el boton se estira al ancho/alto de su contenedor
            b.style.alignSelf = Align.Center;
            // The click passes this button instance, so progress and results are written onto it.
            b.clickable.clicked += () => Start(b);
            // a la izquierda, dentro de la cabecera del tile de eventos
            var hdr = FindName(evCard, "TitleHeader");
            // Inserted as the first child of TitleHeader when that exists, otherwise appended at
            // the end of the card.
            if (hdr != null) hdr.Insert(0, b);
            else evCard.Add(b);
            Log.LogInfo("Boton Exportar CSV insertado en Encuentros");
        }

        /// <summary>
        /// Chooses the first state: card already shown goes to state 12, a clickable "encuentros"
        /// title goes to state 10, no player tile writes at once, and otherwise state 3 starts the
        /// tabs; any exception ends the export with E101.
        /// </summary>
        static void Start(Button b)
        {
            // Ignored while a read is running.
            if (_state != 0) return;
            _btn = b;
            _errCode = null;
            try
            {
                var root = Root();
                var tiles = new List<VisualElement>();
                FindAll(root, "PlayerStatsExpanded", tiles);
                _tile = null;
                foreach (var t in tiles) if (Shown(t)) { _tile = t; break; }

                // Team statistics and names are read once here, before any navigation changes the
                // screen.
                ScrapeTeam(root);
                _opened = false;
                // Per-export accumulators are reset here; _tabs is cleared in each branch below.
                _head = new List<string>();
                _evAcc.Clear();
                _evSeen.Clear();
                _esv = null;
                _events = new List<Ev>();
                var evCard = FindName(root, "MatchEventsCard");
                if (evCard != null && Shown(evCard))
                {
                    // Encuentros ya está abierto (el juego lo recuerda): se lee de directo,
                    // sin tocar la navegación.
                    _tabs.Clear(); _tabIdx = 0; _sv = null;
                    // Two skipped ticks before the events pass begins.
                    _state = 12; _wait = 2; _tries = 0;
                    if (_btn != null) _btn.text = "Leyendo...";
                    return;
                }
                // Events are taken from whatever IncidentTime elements exist now; they stay as the
                // result when the events card never opens.
                _events = ScrapeEvents(root); // si no, solo lo que deje el historial
                // Eventos: los muestra un tile que solo existe tras pulsar "Encuentros".
                var tit = FindTitle(root, "encuentros");
                if (tit != null && ClickAny(tit))
                {
                    _tabs.Clear(); _tabIdx = 0; _sv = null; _opened = true;
                    // _wait of 20 gives the card time to open before state 10 starts checking.
                    _state = 10; _wait = 20; _tries = 0;
                    if (_btn != null) _btn.text = "Leyendo...";
                    return;
                }
                // With no player tile and no openable events title, the report is written straight
                // away from what Start gathered.
                if (_tile == null) { _tabs.Clear(); if (_btn != null) _btn.text = "Leyendo..."; Write(); return; } // sin jugador ni encuentros abiertos
                _tabs.Clear();
                _tabIdx = 0;
                _sv = null;
                _state = 3;
                _wait = 0;
                if (_btn != null) _btn.text = "Leyendo...";
            }
            catch (Exception e) { Err("E101", "al iniciar la lectura de Encuentros", e); }
        }

        /// <summary>
        /// Advances the export by at most one step per call; any exception ends it with E102.
        /// </summary>
        public static void Tick()
        {
            // While idle, the only work is restoring the button label once the time set by Fin has
            // passed.
            if (_state == 0)
            {
                if (_reset > 0f && Time.unscaledTime > _reset)
                {
                    _reset = 0f;
                    if (_btn != null) _btn.text = "Exportar CSV";
                }
                return;
            }
            try
            {
                // Post-decrement: the step runs on the call where _wait has already reached zero.
                if (_wait-- > 0) return;
                if (_state == 10)
                {
                    var r = Root();
                    var evCard = r != null ? FindName(r, "MatchEventsCard") : null;
                    // Once the card is shown the events pass starts after two ticks; otherwise the
                    // check repeats every eleven calls.
                    if (evCard != null && Shown(evCard)) { _state = 12; _wait = 2; _tries = 0; }
                    else if (++_tries > 10) { Log.LogWarning("[E103] Encuentros no se abrio"); _errCode = "E103"; _state = 11; _wait = 0; }
                    else _wait = 10;
                    return;
                }
                if (_state == 12 || _state == 13)
                {
                    var r = Root();
                    var evCard = r != null ? FindName(r, "MatchEventsCard") : null;
                    // If the card disappears mid-pass, reading moves on to the tabs without
                    // copying _evAcc into _events.
                    if (evCard == null || !Shown(evCard)) { _state = 11; _wait = 0; return; }
                    if (_esv == null)
                    {
                        // First visit of the pass: locate the scroll view, reset it to the top and
                        // wait four ticks.
                        _esv = FindScroll(evCard);
                        // desde arriba: la lista puede conservar el scroll del partido anterior
                        if (_esv != null) _esv.scrollOffset = new Vector2(_esv.scrollOffset.x, 0f);
                        _evSteps = 0;
                        _wait = 4;
                        // Without a scroll view the code falls through and reads the card once
                        // without scrolling.
                        if (_esv != null) return; // una pasada sin acumular: capta filas con tamaño real
                    }
                    // cabecera (Local Marcador Visitante): TeamsBlock se lee una sola vez
                    if (_head.Count == 0)
                    {
                        var tb = FindName(evCard, "TeamsBlock");
                        if (tb != null) Texts(tb, _head, true);
                    }
                    // Respaldo del marcador: si TeamsBlock no trajo un "2 - 1",
                    // se coge del nodo IsMatch o Score.
                    if (!HasScore()) FillScoreFallback();
                    // Se acumula por minuto+texto: la lista virtual reutiliza filas al
                    // desplazarse.
                    int ahora = _evAcc.Count;
                    var parcial = ScrapeList(evCard);
                    // When list items give nothing, the IncidentTime-based reader is tried on the
                    // same card.
                    if (parcial.Count == 0) parcial = ScrapeEvents(evCard);
                    foreach (var ev in parcial)
                    {
                        // P2 and Lado are not part of the key, so two rows with the same minute,
                        // first player and icons count as one event.
                        string key = ev.Min + "|" + ev.P1 + "|" + ev.Iconos;
                        if (_evSeen.Add(key)) _evAcc.Add(ev);
                    }
                    // True when this step found new events; in state 13 scrolling continues only
                    // while that holds.
                    bool traeEvento = _evAcc.Count > ahora;
                    bool hecha = true;
                    // El scroller virtual no reduce el alto de su contenido al alejarse:
                    // el máximo es una estimación y el fin solo se sabe con el área llena del todo.
                    if (_esv != null && (_state == 12 || (_state == 13 && traeEvento)))
                    {
                        // At most 100 steps; after that the pass finishes where it is.
                        if (++_evSteps < 100)
                        {
                            float hv = _esv.contentViewport.layout.height;
                            float ma = Math.Max(0f, _esv.contentContainer.layout.height - hv);
                            float ca = _esv.scrollOffset.y;
                            // Step size is max(40, 70% of the viewport), clamped to the maximum: a
                            // 500 px viewport at offset 0 with a 1200 px max moves to 350. At the
                            // bottom (within 1 px) the state becomes 13 and the offset is set 2000
                            // px past the current maximum.
                            if (ca < ma - 1f) { _esv.scrollOffset = new Vector2(_esv.scrollOffset.x, Math.Min(ma, ca + Math.Max(40f, hv * 0.7f))); _wait = 3; hecha = false; }
                            else { _state = 13; _esv.scrollOffset = new Vector2(_esv.scrollOffset.x, ma + 2000f); _wait = 5; hecha = false; }
                        }
                    }
                    if (!hecha) return; // la corrutina ya está posada sobre este Tick
                    // orden de juego (el tile trae cada equipo por su lado)
                    _evAcc.Sort((x, y) => ParseMin(x.Min).CompareTo(ParseMin(y.Min)));
                    _events = new List<Ev>(_evAcc);
                    Log.LogInfo("Encuentros leidos: " + _events.Count + " eventos");
                    // Scroll position goes back to the top; a failure here is ignored so it cannot
                    // cancel the results.
                    if (_esv != null) { try { _esv.scrollOffset = new Vector2(_esv.scrollOffset.x, 0); } catch { } }
                    // Si el juego no tenía Encuentros abierto, se cierra el modal para
                    // no dejarlo abierto.
                    if (_opened)
                    {
                        var closeBtn = FindName(evCard, "buttons-controls-pc-default");
                        if (closeBtn != null) Press(closeBtn);
                    }
                    // Fifteen ticks pass before the tabs are read.
                    _state = 11; _wait = 15;
                    return;
                }
                if (_state == 11)
                {
                    // With no player tile the report is written from events and team data alone.
                    if (_tile == null) { Write(); return; } // sin jugador: solo eventos y equipo
                    _tabs.Clear();
                    _tabIdx = 0;
                    _sv = null;
                    _state = 3;
                    _wait = 0;
                    return;
                }
                // Presses the tab button, records its label and waits eight ticks for the tab
                // content to switch.
                if (_state == 3)
                {
                    var btn = FindName(_tile, TabIds[_tabIdx]);
                    // A tab without a button is skipped; NextTab may then go straight to Write.
                    if (btn == null) { NextTab(); return; }
                    Press(btn);
                    _cur = new TabData { Id = TabIds[_tabIdx] };
                    var lab = new List<string>();
                    Texts(btn, lab, false);
                    _cur.Label = lab.Count > 0 ? lab[0] : TabIds[_tabIdx];
                    _state = 4;
                    _wait = 8;
                    return;
                }
                if (_state == 4)
                {
                    // The scroll view and headers are looked up after the switch, since they
                    // belong to the newly shown tab.
                    _sv = FindScroll(_tile);
                    _cur.Headers = ReadHeaders();
                    if (_sv != null)
                    {
                        // The original offset is saved before resetting to the top so FinishTab
                        // can restore it.
                        _origY = _sv.scrollOffset.y;
                        _sv.scrollOffset = new Vector2(_sv.scrollOffset.x, 0f);
                    }
                    _steps = 0;
                    _state = 5;
                    _wait = 4;
                    return;
                }
                if (_state == 5 || _state == 6)
                {
                    // Rows are collected before deciding to scroll, so every position reached,
                    // including the last, is read once.
                    CollectRows();
                    // el scroller virtual no reduce su máximo al alejarse:
                    // el fin de la pasada es tocar el fondo DOS veces seguidas
                    if (_sv == null) { FinishTab(); return; }
                    float vh = _sv.contentViewport.layout.height;
                    float ma = Math.Max(0f, _sv.contentContainer.layout.height - vh);
                    float ca = _sv.scrollOffset.y;
                    _steps++;
                    // State 6 means this call's CollectRows was the final read after the bottom
                    // overshoot; the 101st step also ends the tab.
                    if (_state == 6 || _steps > 100) { FinishTab(); return; }
                    if (ca >= ma - 1f)
                    {
                        _state = 6;
                        // Requests an offset 2000 px past the current maximum and reads once more
                        // in state 6 before finishing.
                        _sv.scrollOffset = new Vector2(_sv.scrollOffset.x, ma + 2000f);
                        _wait = 5;
                    }
                    else
                    {
                        // Same step rule as the events pass: max(40, 70% of viewport), clamped to
                        // the maximum.
                        _sv.scrollOffset = new Vector2(_sv.scrollOffset.x, Math.Min(ma, ca + Math.Max(40f, vh * 0.7f)));
                        _wait = 3;
                    }
                }
            }
            catch (Exception e) { Err("E102", "durante la lectura de Encuentros", e); }
        }

        /// <summary>
        /// Restores the scroll offset, keeps the tab only if it produced rows, and moves to the
        /// next tab.
        /// </summary>
        static void FinishTab()
        {
            if (_sv != null)
            {
                try { _sv.scrollOffset = new Vector2(_sv.scrollOffset.x, _origY); } catch { }
            }
            Log.LogInfo("pestaña " + _cur.Id + " (" + _cur.Label + "): "
                + _cur.Headers.Count + " cabeceras, " + _cur.Rows.Count + " filas");
            if (_cur.Rows.Count > 0) _tabs.Add(_cur);
            NextTab();
        }

        static void NextTab()
        {
            _tabIdx++;
            // Past the last tab the report is written and Write ends the machine through Fin or
            // Err.
            if (_tabIdx >= TabIds.Length) { Write(); return; }
            _state = 3;
            _wait = 0;
        }

        /// <summary>
        /// One entry per header element, using its first text in pre-order.
        /// </summary>
        static List<string> ReadHeaders()
        {
            var hs = new List<VisualElement>();
            Collect(_tile, "streamed-table__header", hs, true);
            var res = new List<string>();
            foreach (var h in hs)
            {
                var t = new List<string>();
                Texts(h, t, false);
                res.Add(t.Count > 0 ? t[0] : "");
            }
            return res;
        }

        // "View" contiene solo las filas montadas ahora (las libres quedan display:none).
        // La clave es la posición vertical dentro del contenido de la lista.
        static void CollectRows()
        {
            var view = FindName(_tile, "View");
            if (view == null) return;
            // Without a scroll view, offsets count as zero and the key is the raw world y.
            float vy = _sv != null ? _sv.contentViewport.worldBound.y : 0f;
            float so = _sv != null ? _sv.scrollOffset.y : 0f;
            for (int i = 0; i < view.childCount; i++)
            {
                var row = view[i];
                if (!row.ClassListContains("streamed-table__row")) continue;
                if (row.resolvedStyle.display == DisplayStyle.None) continue;
                var cells = new List<VisualElement>();
                Collect(row, "streamed-table__cell", cells, true);
                if (cells.Count == 0) continue;
                var vals = new List<string>();
                foreach (var c in cells)
                {
                    var t = new List<string>();
                    Texts(c, t, true);
                    vals.Add(string.Join(" ", t));
                }
                bool algo = false;
                foreach (var v in vals) if (v.Length > 0) { algo = true; break; }
                if (!algo) continue;
                // Key is the row's position within the list content: viewport top 200, row top
                // 260, offset 300 gives 360, and the same row seen later at offset 400 with top
                // 160 gives 160 - 200 + 400 = 360 again.
                int key = (int)Math.Round(row.worldBound.y - vy + so);
                _cur.Rows[key] = vals; // las filas captadas a medias se sustituyen por la misma clave
            }
        }

        // Eventos del partido de esta ficha: solo del tile visible ahora mismo.
        static void FindShown(VisualElement e, string n, List<VisualElement> res)
        {
            if (e.name == n && Shown(e)) res.Add(e);
            for (int i = 0; i < e.childCount; i++) FindShown(e[i], n, res);
        }

        /// <summary>
        /// Collects distinct game-concepts- classes over the whole subtree in pre-order; a failure
        /// reading one element's classes is ignored and its children are still visited.
        /// </summary>
        static void IconClasses(VisualElement e, List<string> res)
        {
            try
            {
                var cs = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
                for (int i = 0; i < cs.Count; i++)
                    if (cs[i].StartsWith("game-concepts-") && !res.Contains(cs[i])) res.Add(cs[i]);
            }
            catch { }
            for (int i = 0; i < e.childCount; i++) IconClasses(e[i], res);
        }

        // TeamStatClock sale como un evento falso: lleva los iconos
        // game-concepts-stadium_small / weather y no es un minuto.
        // Un evento real trae 1-5 iconos.
        static bool RealEv(Ev e)
        {
            if (e == null) return false;
            if (string.IsNullOrEmpty(e.Min) || e.Min.IndexOf('\'') < 0) return false;
            if (e.Iconos != null)
            {
                if (e.Iconos.Contains("stadium_small") || e.Iconos.Contains("weather")) return false;
                int n = 0, p = 0;
                while ((p = e.Iconos.IndexOf("game-concepts-", p, StringComparison.Ordinal)) >= 0) { n++; p += 14; }
                if (n > 5) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds events from IncidentTime clocks: each clock's nearest ancestor holding
        /// Player1Name is taken as its row, duplicates within this call are dropped, and the result
        /// is sorted by minute.
        /// </summary>
        static List<Ev> ScrapeEvents(VisualElement root)
        {
            var res = new List<Ev>();
            var vistos = new HashSet<string>();
            var times = new List<VisualElement>();
            FindShown(root, "IncidentTime", times);
            // Si ningún reloj tiene tamaño visible, se aceptan los que no cuelgan
            // de un elemento display:none.
            var todos = new List<VisualElement>();
            FindAll(root, "IncidentTime", todos);
            Log.LogInfo("ScrapeEvents: IncidentTime total=" + todos.Count + " visibles=" + times.Count);
            // Fallback when no clock has a visible size: accept clocks with no display:none
            // element on their ancestor chain.
            if (times.Count == 0) foreach (var td in todos)
            {
                bool ok = true;
                for (var v = td; v != null; v = v.parent)
                    if (v.resolvedStyle.display == DisplayStyle.None) { ok = false; break; }
                if (ok) times.Add(td);
            }
            foreach (var td in times)
            {
                // el Wrapper es antecesor del reloj: sube hasta que lo contenga
                VisualElement w = td.parent;
                // The climb stops at the first ancestor whose subtree contains Player1Name; clocks
                // without one are skipped.
                for (; w != null && FindName(w, "Player1Name") == null; w = w.parent) { }
                if (w == null) continue;
                var tnames = new List<string>();
                Texts(td, tnames, false);
                string min = tnames.Count > 0 ? tnames[0] : "";
                var n1 = FindName(w, "Player1Name");
                var n2 = FindName(w, "Player2Name");
                var p1 = new List<string>();
                if (n1 != null) Texts(n1, p1, false);
                var p2 = new List<string>();
                // Player2Name is used only when shown, while Player1Name is read even when hidden.
                if (n2 != null && Shown(n2)) Texts(n2, p2, false);
                var icons = new List<string>();
                IconClasses(w, icons);
                // Side comes from the clock's direct parent only.
                string lado = (td.parent != null && td.parent.ClassListContains("row-direction-inverted")) ? "V" : "L";
                var ev = new Ev {
                    Min = min,
                    P1 = p1.Count > 0 ? p1[0] : "",
                    P2 = p2.Count > 0 ? p2[0] : "",
                    Iconos = string.Join(" ", icons),
                    Lado = lado
                };
                if (!RealEv(ev)) continue;
                string key = ev.Min + "|" + ev.P1 + "|" + ev.Iconos;
                if (vistos.Add(key)) res.Add(ev);
            }
            // orden de juego (el de los tiles sigue por equipos)
            res.Sort((x, y) => ParseMin(x.Min).CompareTo(ParseMin(y.Min)));
            return res;
        }

        // Texto en minúsculas, sin tildes ni signos.
        internal static string Norm(string x)
        {
            string d = (x ?? "").Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char c in d)
                if (char.IsLetterOrDigit(c) && char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        static bool HasScore()
        {
            // Needs at least two header texts, with the second shaped like a score.
            return _head.Count >= 2 && ScoreRx.IsMatch(_head[1] ?? "");
        }

        // Respaldo del marcador "2 - 1" cuando TeamsBlock no lo trae: primero
        // IsMatch, después Score.
        static void FillScoreFallback()
        {
            try
            {
                var r = Root();
                if (r == null) return;
                string sc = null;
                var isMatch = FindName(r, "IsMatch");
                if (isMatch != null)
                {
                    var t = TextOf(isMatch);
                    if (t != null) { t = Clean(t); if (ScoreRx.IsMatch(t)) sc = t; }
                }
                if (sc == null)
                {
                    var score = FindName(r, "Score");
                    if (score != null)
                    {
                        var t = TextOf(score);
                        if (t != null) { t = Clean(t); if (ScoreRx.IsMatch(t)) sc = t; }
                    }
                }
                if (sc == null) return;
                // With three or more entries, the middle is replaced; otherwise the header is
                // rebuilt around the score: ["A","B"] becomes ["A","2 - 1","B"], ["A"] becomes
                // ["A","2 - 1",""], and an empty list becomes ["","2 - 1",""].
                if (_head.Count >= 3) _head[1] = sc;
                else _head = new List<string> { _head.Count > 0 ? _head[0] : "", sc, _head.Count > 1 ? _head[1] : "" };
                Log.LogInfo("marcador (respaldo): " + sc);
            }
            catch (Exception ex) { Log.LogError("marcador: " + ex.Message); }
        }

        // Título de tile visible cuyo texto contiene la palabra dada.
        static VisualElement FindTitle(VisualElement e, string word)
        {
            if (Shown(e) && e.ClassListContains("tile-title-color"))
            {
                var t = new List<string>();
                Texts(e, t, false);
                foreach (var s in t)
                    if (s.ToLowerInvariant().Contains(word)) return e;
            }
            for (int i = 0; i < e.childCount; i++)
            {
                var f = FindTitle(e[i], word);
                if (f != null) return f;
            }
            return null;
        }

        // Pulsa el primer SIButton que contenga al elemento; si no hay, le envía un click.
        static bool ClickAny(VisualElement e)
        {
            for (var v = e; v != null; v = v.parent)
            {
                var si = v.TryCast<SIButton>();
                if (si != null) { si.Submit(); return true; }
            }
            try
            {
                var ce = ClickEvent.GetPooled();
                ce.target = e.TryCast<IEventHandler>();
                e.SendEvent(ce);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex.Message);
                return false;
            }
        }

        // El equipo de la ficha: los nombres del cabecero y las filas de estadísticas
        // (tres columnas: métrica, local, visitante).
        static void ScrapeTeam(VisualElement root)
        {
            _team.Clear();
            _names.Clear();
            var pns = new List<VisualElement>();
            FindAll(root, "primary-text", pns);
            foreach (var f in pns)
            {
                if (!f.ClassListContains("thematic-md") || !Shown(f)) continue;
                var t = new List<string>();
                Texts(f, t, true);
                if (t.Count > 0 && !_names.Contains(t[0])) _names.Add(t[0]);
            }

            var statRows = new List<VisualElement>();
            Collect(root, "tile-states-stats_row", statRows, true);
            var vistos = new HashSet<string>();
            foreach (var row in statRows)
            {
                if (!Shown(row)) continue;
                var t = new List<string>();
                Texts(row, t, true);
                if (t.Count < 3) continue;
                // Rows are deduplicated by metric name; the first shown occurrence wins.
                if (!vistos.Add(t[0])) continue; // el juego repite la tabla más arriba del tile
                _team.Add(t.GetRange(0, 3));
            }
        }

        /// <summary>
        /// True when e or any descendant carries the class.
        /// </summary>
        static bool HasClassDeep(VisualElement e, string c)
        {
            if (e.ClassListContains(c)) return true;
            for (int i = 0; i < e.childCount; i++) if (HasClassDeep(e[i], c)) return true;
            return false;
        }

        // Eventos de la lista del tile de Encuentros (streamed-object-list-item).
        static List<Ev> ScrapeList(VisualElement mec)
        {
            var res = new List<Ev>();
            var rows = new List<VisualElement>();
            Collect(mec, "streamed-object-list-item", rows, true);
            Log.LogInfo("ScrapeList: filas=" + rows.Count);
            foreach (var row in rows)
            {
                if (!Shown(row)) continue;
                var all = new List<string>(); Texts(row, all, true);
                Log.LogInfo("fila: [" + string.Join(" | ", all) + "]");
                // El minuto es el primer texto con forma de minuto; el resto son
                // los jugadores, en el orden en que aparecen.
                string minuto = null;
                var lista = new List<string>();
                foreach (var t in all) {
                    // The first text of digits followed by up to four non-letters is the minute,
                    // so "90+3'" matches and "Gol" does not; any later text is treated as a player
                    // name.
                    if (minuto == null && Regex.IsMatch(t, "^[0-9]+[^a-zA-Z]{0,4}$")) minuto = t;
                    else lista.Add(t);
                }
                // Rows need both a minute and at least one other text.
                if (minuto == null || lista.Count == 0) continue;
                var icons = new List<string>();
                IconClasses(row, icons);
                var ev = new Ev {
                    Min = minuto, P1 = lista[0], P2 = lista.Count > 1 ? lista[1] : "",
                    Iconos = string.Join(" ", icons),
                    Lado = HasClassDeep(row, "row-direction-inverted") ? "V" : "L"
                };
                if (RealEv(ev)) res.Add(ev);
            }
            return res;
        }

        /// <summary>
        /// First run of digits as an integer: "90+3'" gives 90, while null or no digits give 0.
        /// </summary>
        static int ParseMin(string m)
        {
            var mt = Regex.Match(m ?? "", "[0-9]+");
            return mt.Success ? int.Parse(mt.Value) : 0;
        }

        /// <summary>
        /// Quotes for a ';'-separated CSV only when the value contains ';' or '"', doubling quotes:
        /// a;"b becomes "a;""b".
        /// </summary>
        static string Esc(string s)
        {
            if (s == null) s = "";
            return (s.IndexOf(';') < 0 && s.IndexOf('"') < 0) ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Wraps as a JSON string, escaping backslash before quote: a"b\c becomes "a\"b\\c".
        /// </summary>
        static string J(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        // El CSV solo se usa para comprobar el fichero a mano; la web lee stats.json.
        static void Write()
        {
            try
            {
                // Nothing gathered at all: the pending code, or E104, is reported and no file is
                // written.
                if (_tabs.Count == 0 && _events.Count == 0 && _team.Count == 0)
                {
                    Err(_errCode ?? "E104", "sin datos leidos"); return;
                }
                var sb = new StringBuilder();
                // Each tab becomes a "# label" line, a header line and its rows in position order,
                // followed by a blank line.
                foreach (var t in _tabs)
                {
                    sb.AppendLine("# " + t.Label);
                    sb.AppendLine(string.Join(";", t.Headers.ConvertAll(Esc)));
                    foreach (var row in t.Rows.Values)
                        sb.AppendLine(string.Join(";", row.ConvertAll(Esc)));
                    sb.AppendLine();
                }
                if (_events.Count > 0)
                {
                    sb.AppendLine("# Eventos");
                    sb.AppendLine("Minuto;Lado;Jugador;Relacionado;Iconos");
                    foreach (var e in _events)
                        sb.AppendLine(string.Join(";", Esc(e.Min), e.Lado, Esc(e.P1), Esc(e.P2), Esc(e.Iconos)));
                    sb.AppendLine();
                }
                if (_team.Count > 0)
                {
                    sb.AppendLine("# Estadisticas de equipo");
                    sb.AppendLine("Estadistica;Local;Visitante");
                    foreach (var r in _team)
                        sb.AppendLine(string.Join(";", r.ConvertAll(Esc)));
                    sb.AppendLine();
                }
                string csv = sb.ToString();

                // stats.json: lo que lee la web (docs/app.js).
                var js = new StringBuilder();
                // The JSON is built by hand with keys version, exportado, pestanas, eventos,
                // nombres, cabecera and equipo; every string goes through J.
                js.Append("{\"version\":1,\"exportado\":").Append(J(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")))
                  .Append(",\"pestanas\":[");
                for (int i = 0; i < _tabs.Count; i++)
                {
                    var t = _tabs[i];
                    if (i > 0) js.Append(',');
                    js.Append("{\"id\":").Append(J(t.Id)).Append(",\"nombre\":").Append(J(t.Label))
                      .Append(",\"cabeceras\":[");
                    for (int k = 0; k < t.Headers.Count; k++) { if (k > 0) js.Append(','); js.Append(J(t.Headers[k])); }
                    js.Append("],\"filas\":[");
                    bool prim = true;
                    foreach (var row in t.Rows.Values)
                    {
                        if (!prim) js.Append(',');
                        prim = false;
                        js.Append('[');
                        for (int k = 0; k < row.Count; k++) { if (k > 0) js.Append(','); js.Append(J(row[k])); }
                        js.Append(']');
                    }
                    js.Append("]}");
                }
                js.Append("],\"eventos\":[");
                for (int i = 0; i < _events.Count; i++)
                {
                    var e = _events[i];
                    if (i > 0) js.Append(',');
                    js.Append("{\"min\":").Append(J(e.Min)).Append(",\"lado\":").Append(J(e.Lado))
                      .Append(",\"jugador\":").Append(J(e.P1)).Append(",\"rel\":").Append(J(e.P2))
                      .Append(",\"iconos\":").Append(J(e.Iconos)).Append('}');
                }
                js.Append("],\"nombres\":[");
                for (int i = 0; i < _names.Count; i++) { if (i > 0) js.Append(','); js.Append(J(_names[i])); }
                js.Append("],\"cabecera\":[");
                for (int i = 0; i < _head.Count; i++) { if (i > 0) js.Append(','); js.Append(J(_head[i])); }
                js.Append("],\"equipo\":[");
                for (int i = 0; i < _team.Count; i++)
                {
                    if (i > 0) js.Append(',');
                    // Each team row has exactly three entries because ScrapeTeam keeps GetRange(0,
                    // 3).
                    js.Append('[').Append(J(_team[i][0])).Append(',').Append(J(_team[i][1])).Append(',').Append(J(_team[i][2])).Append(']');
                }
                js.Append("]}");
                string json = js.ToString();

                // Un zip por partido con stats.json e informe.csv; si no hay archivos
                // del partido se crea uno nuevo con info.txt.
                string info = "";
                string zip = null;
                try
                {
                    // When Exporter.ExportFor returns null, a new zip from Exporter.NextZip is
                    // created holding only info.txt, and E106 is recorded.
                    zip = Exporter.ExportFor(_names);
                    if (zip == null)
                    {
                        zip = Exporter.NextZip(); // partido sin archivos propios
                        using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
                        using (var w = new StreamWriter(za.CreateEntry("info.txt").Open()))
                        {
                            w.WriteLine("Master League MOD - informe sin archivos del partido");
                            w.WriteLine("exportado=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                        _errCode = "E106";
                        Log.LogWarning("[E106] sin archivos del partido para " + string.Join(" / ", _names));
                    }
                    if (zip != null)
                    {
                        // ReadWrite y reemplazo por entrada: no pisa los archivos del partido
                        using (var fs = new FileStream(zip, FileMode.Open, FileAccess.ReadWrite))
                        using (var za = new ZipArchive(fs, ZipArchiveMode.Update))
                        {
                            // Existing entries are deleted before creating new ones so each name
                            // appears once; stats.json is UTF-8 without BOM, informe.csv with BOM.
                            var viejo = za.GetEntry("stats.json");
                            if (viejo != null) viejo.Delete();
                            using (var w = new StreamWriter(za.CreateEntry("stats.json").Open(), new UTF8Encoding(false)))
                                w.Write(json);
                            var viejo2 = za.GetEntry("informe.csv");
                            if (viejo2 != null) viejo2.Delete();
                            using (var w = new StreamWriter(za.CreateEntry("informe.csv").Open(), new UTF8Encoding(true)))
                                w.Write(csv);
                        }
                        info = " + " + Path.GetFileName(zip);
                        // Opens Explorer with the zip selected; a failure to launch is ignored.
                        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + zip + "\"") { UseShellExecute = true }); }
                        catch { }
                    }
                }
                catch (Exception ze)
                {
                    // info stays empty, so the final button text becomes an error.
                    _errCode = "E105";
                    Log.LogWarning("[E105] no pude crear el zip: " + ze.Message);
                }

                Log.LogInfo("Informe escrito" + info);
                // A written zip shows the E106 warning or the success text; otherwise ERROR with
                // the pending code, or E105.
                Fin(info.Length > 0 ? (_errCode == "E106" ? "AVISO E106: zip sin archivos del partido" : "LISTO: sube el zip a la web") : ("ERROR " + (_errCode ?? "E105")));
            }
            catch (Exception e) { Err("E107", "al armar/guardar el informe", e); }
        }

        /// <summary>
        /// Logs the code, description and any exception, then ends the export with "ERROR code" on
        /// the button.
        /// </summary>
        static void Err(string code, string que, Exception e = null)
        {
            Log.LogError("[" + code + "] " + que + (e == null ? "" : ": " + e));
            Fin("ERROR " + code);
        }

        /// <summary>
        /// Returns to idle and shows the message; errors and warnings stay 25 s and other messages
        /// 5 s before Tick restores "Exportar CSV".
        /// </summary>
        static void Fin(string msg)
        {
            _state = 0;
            if (_btn != null) _btn.text = msg;
            _reset = Time.unscaledTime + (msg.StartsWith("ERROR") || msg.StartsWith("AVISO") ? 25f : 5f);
        }
    }
}
