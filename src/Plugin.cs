using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace MatchTablets
{
    // Lo que carga BepInEx: engancha MatchReport al bucle del juego.
    [BepInPlugin("matchtablets", "MatchTablets", "1.0.0")]
    public class Plugin : BasePlugin
    {
        public override void Load()
        {
            AddComponent<Runner>();
        }
    }

    // Cada frame: botón en Encuentros y un paso de la lectura.
    public class Runner : MonoBehaviour
    {
        public Runner(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            MatchReport.EnsureButton();
            MatchReport.Tick();
        }
    }
}
