// Stand-in del SI.Bindable del juego (sus botones): solo lo que usa MatchTablets.
using UnityEngine.UIElements;

namespace SI.Bindable
{
    public class SIButton : Button
    {
        // Lo mismo que un clic sobre el botón.
        public void Submit() { clickable.Click(); }
    }
}
