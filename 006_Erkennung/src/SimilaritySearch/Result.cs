using System;

namespace SimilaritySearch
{
    public class Result : IComparable<Result>
    {
        public Result(IItem found, double dist)
        {
            Found = found;
            Dist = dist;
        }

        public IItem Found { get; }
        public double Dist { get; }
        /// <summary>
        /// Ascending order by distance means the closest hit comes first; null sorts before every
        /// result.
        /// </summary>
        public int CompareTo(Result other) => other == null ? 1 : Dist.CompareTo(other.Dist);
    }
}
