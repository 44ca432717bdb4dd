// Stand-in de Il2CppInterop.Runtime (los envoltorios de objetos IL2CPP): solo lo que usa MatchTablets.
namespace Il2CppInterop.Runtime
{
    // Sin miembros: solo hace que exista el espacio de nombres que MatchReport importa.
    static class Il2CppNamespace { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // El objeto como T, o null si no lo es.
        public T TryCast<T>() where T : class { return this as T; }
    }
}
