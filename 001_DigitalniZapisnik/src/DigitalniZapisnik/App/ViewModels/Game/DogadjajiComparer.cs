/*
 * Sort order of the events view: period ascending, then clock time descending (the clock counts
 * down), then the time of entry. It is the order in which RekalkulisiRezultate counts the score.
 */
using System.Collections;

namespace DigitalniZapisnik.App.ViewModels.Game
{
    public sealed class DogadjajiComparer : IComparer
    {
        public int Compare(object? x, object? y)
        {
            if (x is not DogadjajViewModel a || y is not DogadjajViewModel b)
                return 0;

            int rezultat = a.Period.CompareTo(b.Period);
            if (rezultat == 0)
                rezultat = b.VremeSekundi.CompareTo(a.VremeSekundi);
            if (rezultat == 0)
                rezultat = a.CreatedAt.CompareTo(b.CreatedAt);
            return rezultat;
        }
    }
}
