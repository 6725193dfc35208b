namespace SimilaritySearch
{
    /// <summary>
    /// Minimal contract for a searchable item.
    /// </summary>
    public interface IItem
    {
        /// <summary>
        /// The distance to another item; smaller means more similar.
        /// </summary>
        double Distance(IItem other);
    }
}
