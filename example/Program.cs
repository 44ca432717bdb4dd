using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace MatchTablets.Example
{
    // Hace de juego: carga el plug-in como BepInEx, muestra la pantalla del partido y pulsa
    // Exportar CSV como un usuario.
    public static class Juego
    {
        public static void Main(string[] args)
        {
            string uxml = args.Length > 0 ? args[0] : "example/partido.uxml";
            Cargar(args.Length > 1 ? args[1] : "BepInEx");
            var root = Mostrar(File.ReadAllText(uxml));
            string zip = Exporter.NextZip();
            var b = Exportar(root);
            if (b == null) { Console.WriteLine("sin boton: la pantalla no muestra MatchEventsCard"); return; }
            Console.WriteLine("Boton: " + b.text);
            if (!File.Exists(zip)) return;
            Console.WriteLine("Zip: " + zip);
            using (var za = ZipFile.OpenRead(zip))
            {
                foreach (var e in za.Entries) Console.WriteLine("  " + e.FullName);
                using (var r = new StreamReader(za.GetEntry("stats.json").Open())) Console.WriteLine(r.ReadToEnd());
            }
        }

        // Como el cargador de BepInEx: escena vacía, carpeta raíz y Load() del plug-in.
        public static void Cargar(string raiz)
        {
            foreach (var o in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
            Paths.BepInExRootPath = Path.GetFullPath(raiz);
            new Plugin().Load();
        }

        public static VisualElement Mostrar(string uxml)
        {
            var doc = new UIDocument { name = "MainUIDocument", visualTreeAsset = new VisualTreeAsset(uxml) };
            Pestanas(doc.rootVisualElement);
            return doc.rootVisualElement;
        }

        // Frames hasta que se cumpla la condición (o un máximo); devuelve cuántos.
        public static int Frames(Func<bool> hasta, int max = 10000)
        {
            int n = 0;
            for (; n < max && !hasta(); n++) Time.Frame();
            return n;
        }

        // Espera el botón, le envía un ClickEvent y espera a que acabe la lectura.
        public static Button Exportar(VisualElement root)
        {
            Button b = null;
            Frames(() => (b = root.Q<Button>("ml-report-csv")) != null, 600);
            if (b == null) return null;
            var ce = ClickEvent.GetPooled();
            ce.target = b;
            b.SendEvent(ce);
            Frames(() => b.text != "Leyendo...");
            return b;
        }

        // Lo que hace el juego al pulsar una pestaña: sus cabeceras y filas (Datos/<pestaña>)
        // pasan a la tabla del tile.
        static void Pestanas(VisualElement root)
        {
            var datos = root.Q("Datos");
            var tile = root.Q("PlayerStatsExpanded");
            if (datos == null || tile == null) return;
            for (int i = 0; i < datos.childCount; i++)
            {
                var d = datos[i];
                var cabs = new List<VisualElement>();
                var filas = new List<VisualElement>();
                for (int k = 0; k < d.childCount; k++) (d[k].ClassListContains("streamed-table__row") ? filas : cabs).Add(d[k]);
                tile.Q<SIButton>(d.name).clickable.clicked += () => { Poner(tile.Q("Cabeceras"), cabs); Poner(tile.Q("View"), filas); };
            }
        }

        static void Poner(VisualElement dst, List<VisualElement> es)
        {
            dst.Clear();
            foreach (var e in es) dst.Add(e);
        }
    }
}
