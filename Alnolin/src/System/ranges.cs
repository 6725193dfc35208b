/*
 * Defines Index and Range value types in namespace System; the C# ^ and .. syntax binds to types
 * with these names. Index stores a from-end position as the bitwise complement of its value, and
 * Range resolves both ends against a length.
 */
using System.Runtime.CompilerServices;

namespace System
{
    public readonly struct Index
    {
        private readonly int _value;

        public Index(int value, bool fromEnd = false)
        {

            // fromEnd with 3 stores ~3 = -4, which Value turns back into 3. A negative value with
            // fromEnd false also reads as from-end.
            _value = fromEnd ? ~value : value;
        }

        public int Value
        {
            get
            {
                if (_value < 0)
                    return ~_value;
                else
                    return _value;
            }
        }

        public bool IsFromEnd => _value < 0;

        /// <summary>
        /// For length 10, ^3 gives 7 and 3 gives 3; no bounds are checked.
        /// </summary>
        public int GetOffset(int length)
        {
            return IsFromEnd ? length - Value : Value;
        }

        public static Index Start => new Index(0);
        public static Index End => new Index(0, fromEnd: true);

        public static implicit operator Index(int value) => new Index(value);
    }
}
namespace System
{
    public readonly struct Range
    {
        public Range(Index start, Index end)
        {
            Start = start;
            End = end;
        }
        public Index Start { get; }

        public Index End { get; }
        public static Range StartAt(Index start) => new Range(start, Index.End);

        public static Range EndAt(Index end) => new Range(Index.Start, end);

        public static Range All => new Range(Index.Start, Index.End);
        /// <summary>
        /// For length 10, 2..^3 gives offset 2 and length 5; an end before the start yields a
        /// negative length.
        /// </summary>
        public (int Offset, int Length) GetOffsetAndLength(int length)
        {
            int start = Start.GetOffset(length);
            int end = End.GetOffset(length);
            return (start, end - start);
        }
    }
}
