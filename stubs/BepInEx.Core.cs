// Stand-in de BepInEx.Core (el cargador de plug-ins del juego): solo lo que usa MatchTablets.
using System;

namespace BepInEx
{
    // Carpeta raíz de BepInEx; la fija el cargador (aquí, el ejemplo o los tests).
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) { return new ManualLogSource(name); }
    }

    // Una línea por mensaje en la consola, con el nivel y la fuente.
    public class ManualLogSource
    {
        readonly string _src;
        public ManualLogSource(string src) { _src = src; }
        void Log(string lvl, object m) { Console.WriteLine("[" + lvl + ": " + _src + "] " + m); }
        public void LogInfo(object m) { Log("Info", m); }
        public void LogWarning(object m) { Log("Warning", m); }
        public void LogError(object m) { Log("Error", m); }
    }
}
