// Stand-in de BepInEx.Unity.IL2CPP (la base de los plug-ins IL2CPP): solo lo que usa MatchTablets.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();

        // Como en el juego: el tipo inyectado se crea por su constructor (IntPtr) y queda vivo.
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            return (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
        }
    }
}
