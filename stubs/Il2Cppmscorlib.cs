// Stand-in de Il2Cppmscorlib (las colecciones de IL2CPP): solo lo que usa MatchTablets.
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }
}
