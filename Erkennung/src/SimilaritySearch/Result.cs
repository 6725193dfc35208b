/*
 * Pairs a found item with its distance, both serialized as data contract members, so results can
 * be ranked.
 */
using System;
using System.Runtime.Serialization;

namespace SimilaritySearch
{
    [DataContract]
    public class Result : IComparable<Result>
    {
        public Result(IItem found, double dist)
        {
            Found = found;
            Dist = dist;
        }

        [DataMember]
        public IItem Found { get; private set; }
        [DataMember]
        public double Dist { get; private set; }
        /// <summary>
        /// Orders by ascending distance; a null comparand yields 1, so nulls sort before every
        /// result.
        /// </summary>
        public int CompareTo(Result other) => other == null ? 1 : Dist.CompareTo(other.Dist);
    }
}
