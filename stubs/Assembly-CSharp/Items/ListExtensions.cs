// Stand-in for the game's list helpers: Shuffle puts a list in random order (the cosmetic draws use it).
using System.Collections.Generic;

public static class ListExtensions
{
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = SemiFunc.StandInRandom.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
