// Stand-in de UnityEngine.CoreModule (el motor del juego): solo lo que usa MatchTablets,
// más un frame a mano (Time.Frame) en lugar del bucle del motor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        static readonly List<Object> _vivos = new List<Object>();

        public Object() { _vivos.Add(this); }

        public string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Object { return _vivos.OfType<T>().ToArray(); }

        public static void Destroy(Object o) { _vivos.Remove(o); }
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr ptr) { }
    }

    public static class Time
    {
        static int _frames;

        public static float unscaledTime { get { return _frames / 60f; } }

        // Un frame: Update() de cada componente vivo y el reloj 1/60 s más adelante.
        public static void Frame()
        {
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
            _frames++;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
