/*
 * Drives the plug-in the way the example program does: each test loads it into its own temporary
 * BepInEx root, builds a screen from UXML strings, runs frames and sends a ClickEvent to the
 * export button, then checks the button text and the zip written under MLReport. Juego.Cargar
 * destroys every live object first, so Runner components from earlier tests stop receiving Update
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using MatchTablets.Example;
using UnityEngine.UIElements;
using Xunit;

namespace MatchTablets.Tests
{
    // Como el ejemplo: Plugin.Load(), frames y un ClickEvent sobre pantallas UXML.
    // MatchReport es estático: las pruebas de esta clase van en serie.
    public class MatchReportTests : IDisposable
    {
        /// <summary>
        /// Each name serves as the SIButton's name and text and as the name of its Datos block,
        /// which is how Pestanas pairs a button with its table; stats.json is expected to use it as
        /// both id and nombre.
        /// </summary>
        static readonly string[] Tabs = { "KeyStatistics", "Passing", "Attacking", "Defending", "Goalkeeping", "SetPieces" };
        /// <summary>
        /// xUnit makes a new instance per test, so each test has a fresh root, and Dispose deletes
        /// it with everything in it.
        /// </summary>
        readonly string _raiz = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Exporter writes here once Juego.Cargar has set BepInExRootPath to _raiz.
        /// </summary>
        string Dir => Path.Combine(_raiz, "MLReport");

        public void Dispose() { Directory.Delete(_raiz, true); }

        /// <summary>
        /// With cls "" the class attribute is empty, and the UXML reader adds no class, since it
        /// drops empty entries.
        /// </summary>
        static string Labels(string cls, params string[] ts) => string.Concat(ts.Select(t => "<Label class=\"" + cls + "\" text=\"" + t + "\"/>"));
        static string Bloque(string name, string cls, params string[] ts) => "<VisualElement name=\"" + name + "\" class=\"" + cls + "\">" + Labels("", ts) + "</VisualElement>";
        /// <summary>
        /// A row is two 20-pixel labels plus a childless icon element of height 0, so it measures
        /// 40 in the stub layout; cls "row-direction-inverted" marks the rows the tests expect on
        /// side V.
        /// </summary>
        static string Ev(string cls, string min, string jug, string icono) =>
            "<VisualElement class=\"streamed-object-list-item " + cls + "\">" + Labels("", min, jug) + "<VisualElement class=\"game-concepts-" + icono + "\"/></VisualElement>";
        /// <summary>
        /// At 60 pixels the list is shorter than its content; the seven events in
        /// ExportaElPartidoEnUnZip take 280.
        /// </summary>
        static string Lista(string filas) => "<ScrollView class=\"virtualised-list__scroll-view\" style=\"height: 60px\">" + filas + "</ScrollView>";

        // La tarjeta de Encuentros con `card` dentro y `resto` fuera.
        static string Pantalla(string card, string resto = "", string estilo = "") =>
            "<UXML><VisualElement name=\"MatchEventsCard\" style=\"" + estilo + "\"><VisualElement name=\"TitleHeader\"><Label text=\"Encuentros\"/></VisualElement>"
            + card + "</VisualElement>" + resto + "</UXML>";

        // Tile con las seis pestañas; la tabla de cada una (2 cabeceras, 5 filas) en Datos.
        static string Tile()
        {
            // For KeyStatistics this gives headers KeyStatistics1 and KeyStatistics2, and rows
            // from [KeyStatistics-1, 1] to [KeyStatistics-5, 5].
            string botones = "", datos = "";
            foreach (var t in Tabs)
            {
                botones += "<SIButton name=\"" + t + "\" text=\"" + t + "\"/>";
                datos += "<VisualElement name=\"" + t + "\">" + Labels("streamed-table__header", t + "1", t + "2");
                for (int k = 1; k <= 5; k++) datos += "<VisualElement class=\"streamed-table__row\">" + Labels("streamed-table__cell", t + "-" + k, "" + k) + "</VisualElement>";
                datos += "</VisualElement>";
            }
            // Datos is hidden, and its blocks reach Cabeceras and View only when the matching tab
            // button is clicked.
            return "<VisualElement name=\"PlayerStatsExpanded\">" + botones + "<VisualElement name=\"Cabeceras\"/>" + Lista("<VisualElement name=\"View\"/>")
                + "</VisualElement><VisualElement name=\"Datos\" style=\"display: none\">" + datos + "</VisualElement>";
        }

        /// <summary>
        /// Returns null when the button does not appear within 600 frames.
        /// </summary>
        Button Exportar(string uxml)
        {
            Juego.Cargar(_raiz);
            return Juego.Exportar(Juego.Mostrar(uxml));
        }

        Dictionary<string, string> Zip()
        {
            // Single() fails the test unless exactly one zip exists.
            using (var za = ZipFile.OpenRead(Directory.GetFiles(Dir, "*.zip").Single()))
                return za.Entries.ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd());
        }

        [Fact]
        public void BotonUnaVezEnLaCabeceraConLaTarjetaVisible()
        {
            Juego.Cargar(_raiz);
            var root = Juego.Mostrar(Pantalla("", "", "display: none"));
            // While the card has display:none, 30 frames must not add the button.
            Juego.Frames(() => false, 30);
            Assert.Null(root.Q<Button>("ml-report-csv"));
            root.Q("MatchEventsCard").style.display = DisplayStyle.Flex;
            Juego.Frames(() => false, 30);
            var hdr = root.Q("TitleHeader");
            // After 30 more frames the header holds its label and one button, inserted in front of
            // it, so repeated Update calls add it only once.
            Assert.Equal(2, hdr.childCount);
            Assert.Equal("ml-report-csv", hdr[0].name);
        }

        [Fact]
        public void ExportaElPartidoEnUnZip()
        {
            Directory.CreateDirectory(Dir);
            // This file name refers to both teams, so it is expected in the zip.
            File.WriteAllText(Path.Combine(Dir, "local_fc-visita_cf.txt"), "x");
            // The expected list leaves out the stadium row at 0', the "90" row without an
            // apostrophe and the repeated 12' goal, and sorts the rest by minute.
            var b = Exportar(Pantalla(
                Bloque("TeamsBlock", "", "Local FC", "2 - 1", "Visita CF")
                + Lista(Ev("", "0'", "Estadio", "stadium_small") + Ev("", "60'", "A", "goal") + Ev("", "45'", "B", "yellow_card")
                    + Ev("row-direction-inverted", "12'", "C", "goal") + Ev("row-direction-inverted", "45+2'", "D", "yellow_card")
                    + Ev("row-direction-inverted", "12'", "C", "goal") + Ev("", "90", "E", "goal")),
                "<Label name=\"primary-text\" class=\"thematic-md\" text=\"Local FC\"/><Label name=\"primary-text\" class=\"thematic-md\" text=\"Visita CF\"/>"
                + Bloque("", "tile-states-stats_row", "Tiros", "5", "3") + Bloque("", "tile-states-stats_row", "Posesión", "60%", "40%") + Tile()));

            // This is the text once the label stops reading "Leyendo...".
            Assert.Equal("LISTO: sube el zip a la web", b.text);
            // The label returns to its idle text after about 300 frames, which is 5 seconds at
            // 1/60 s per frame.
            Assert.InRange(Juego.Frames(() => b.text == "Exportar CSV"), 295, 305);
            var z = Zip();
            Assert.Equal(new[] { "local_fc-visita_cf.txt", "stats.json", "informe.csv" }, z.Keys);
            string js = z["stats.json"];
            // A full table for each of the six tabs shows that every tab was opened and its rows
            // were read.
            foreach (var t in Tabs)
                Assert.Contains("{\"id\":\"" + t + "\",\"nombre\":\"" + t + "\",\"cabeceras\":[\"" + t + "1\",\"" + t + "2\"],\"filas\":[[\""
                    + string.Join("],[\"", Enumerable.Range(1, 5).Select(k => t + "-" + k + "\",\"" + k + "\"")) + "]]}", js);
            Assert.Equal(new[] { "12'|V|C", "45'|L|B", "45+2'|V|D", "60'|L|A" },
                Regex.Matches(js, "\"min\":\"([^\"]*)\",\"lado\":\"(.)\",\"jugador\":\"([^\"]*)\"").Select(m => m.Groups[1] + "|" + m.Groups[2] + "|" + m.Groups[3]));
            // The names come from the primary-text labels, the header from TeamsBlock and the team
            // rows from the tile-states-stats_row blocks.
            Assert.Contains("\"nombres\":[\"Local FC\",\"Visita CF\"],\"cabecera\":[\"Local FC\",\"2 - 1\",\"Visita CF\"],"
                + "\"equipo\":[[\"Tiros\",\"5\",\"3\"],[\"Posesión\",\"60%\",\"40%\"]]", js);
        }

        [Fact]
        public void SinDatosEsErrorYSinArchivosDelPartidoEsAviso()
        {
            // An empty card gives an error, and MLReport is never created, because Exporter.Dir
            // would have created it.
            Assert.Equal("ERROR E104", Exportar(Pantalla("")).text);
            Assert.False(Directory.Exists(Dir));

            // Un archivo que nombra solo a uno de los equipos no es del partido.
            Directory.CreateDirectory(Dir);
            // This file names only one team, so it is left out and the zip carries info.txt in its
            // place.
            File.WriteAllText(Path.Combine(Dir, "local_fc.txt"), "x");
            var b = Exportar(Pantalla(Lista(Ev("", "12'", "C", "goal")),
                "<Label name=\"primary-text\" class=\"thematic-md\" text=\"Local FC\"/><Label name=\"primary-text\" class=\"thematic-md\" text=\"Visita CF\"/>"));
            Assert.Equal("AVISO E106: zip sin archivos del partido", b.text);
            Assert.Equal(new[] { "info.txt", "stats.json", "informe.csv" }, Zip().Keys);
        }

        [Fact]
        public void MarcadorDeIsMatchYCsvEntreComillas()
        {
            // TeamsBlock has no score here, so the IsMatch label is expected to supply it; &quot;
            // reaches the label as a double quote.
            var b = Exportar(Pantalla(Bloque("TeamsBlock", "", "Local FC", "Visita CF") + Lista(Ev("", "12'", "Pérez; &quot;Chico&quot;", "goal")),
                "<Label name=\"IsMatch\" text=\"3 - 0\"/>"));
            Assert.StartsWith("AVISO E106", b.text);
            var z = Zip();
            Assert.Contains("\"cabecera\":[\"Local FC\",\"3 - 0\",\"Visita CF\"]", z["stats.json"]);
            // The CSV uses ';' as separator, so the player field is wrapped in quotes and its
            // inner quotes are doubled.
            Assert.Contains("12';L;\"Pérez; \"\"Chico\"\"\";;game-concepts-goal", z["informe.csv"]);
        }
    }
}
