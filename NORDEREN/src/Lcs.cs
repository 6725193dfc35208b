/*
 * Finds the longest common substring of two strings stored together in text. It builds a suffix
 * tree over the whole array one position at a time, then marks each internal node by whether the
 * leaves below it start before size1 or at or after it. The caller fills text and sets size1, then
 * calls buildSuffixTree before getLongestCommonSubstring. Construction keeps its position in the
 * shared fields activeNode, activeEdge, activeLength and remainingSuffixCount across calls to
 * extendSuffixTree. The traversal stores its markers in suffixIndex of internal nodes.
 */
using System;

public class Lcs
{
    /// <summary>
    /// Filled by the caller. The build indexes every element of the array. Each char must be below
    /// MAX_CHAR because it indexes a children array.
    /// </summary>
    public char[] text = new char[100];

    const int MAX_CHAR = 256;
    private SuffixTreeNode root = null;
    /// <summary>
    /// Internal node made by a split in the current phase that still waits for its suffix link; it
    /// is reset at the start of each phase.
    /// </summary>
    private SuffixTreeNode lastNewNode = null;
    private SuffixTreeNode activeNode = null;
    /// <summary>
    /// activeNode, activeEdge and activeLength name the point reached in the tree: the child chosen
    /// by text[activeEdge], and activeLength chars along its edge. remainingSuffixCount counts
    /// suffixes of the current prefix not yet inserted explicitly.
    /// </summary>
    private int activeEdge = -1, activeLength = 0, remainingSuffixCount = 0, rootEnd, splitEnd;
    /// <summary>
    /// One box shared by every leaf, so all leaves grow with each phase (the C original's int *end).
    /// </summary>
    private int[] leafEnd;
    private int size = -1;
    /// <summary>
    /// A leaf suffix starting before this index counts as the first string's; one at or after it
    /// counts as the second's.
    /// </summary>
    public int size1 = 0;


    private class SuffixTreeNode
    {
        /// <summary>
        /// One slot per char value; null means no edge starts with that char.
        /// </summary>
        internal SuffixTreeNode[] children = new SuffixTreeNode[MAX_CHAR];
        internal SuffixTreeNode suffixLink;
        internal int start;
        private int[] endBox;
        /// <summary>
        /// Setting it gives the node its own box, so a cut leaf no longer moves with the others.
        /// </summary>
        internal int end { get => endBox[0]; set => endBox = new[] { value }; }
        /// <summary>
        /// Start position of the suffix a leaf spells, set after the build. It is -1 on every node
        /// until then, and doTraversal reuses it as a marker on internal nodes.
        /// </summary>
        internal int suffixIndex;

        /// <summary>
        /// Shares the end array passed in, so leaves built with leafEnd keep growing until their
        /// end is set.
        /// </summary>
        public SuffixTreeNode(int start, int[] end, SuffixTreeNode root)
        {
            Array.Clear(children, 0, children.Length);
            this.start = start;
            this.endBox = end;
            this.suffixLink = root;
            this.suffixIndex = -1;
        }
    }

    /// <summary>
    /// The root has no edge, so its length is 0. Any other edge covers text[start..end] inclusive,
    /// e.g. start 4 and end 6 give 3.
    /// </summary>
    int edgeLength(SuffixTreeNode n)
    {
        if (n == root)
            return 0;
        return (n.end - n.start + 1);
    }

    /// <summary>
    /// If the active point lies past the end of currNode's edge, moves beyond that edge. Example:
    /// edge length 3 and activeLength 5 give activeEdge plus 3, activeLength 2 and activeNode
    /// currNode. Returning true makes the caller look again from there.
    /// </summary>
    bool walkDown(SuffixTreeNode currNode)
    {
        if (activeLength >= edgeLength(currNode))
        {
            activeEdge += edgeLength(currNode);
            activeLength -= edgeLength(currNode);
            activeNode = currNode;
            return true;
        }
        return false;
    }

    void extendSuffixTree(int pos)
    {
        // Raising the shared end lengthens every existing leaf by the new char in one step.
        leafEnd[0] = pos;
        remainingSuffixCount++;
        lastNewNode = null;

        while (remainingSuffixCount > 0)
        {

            // With nothing matched yet, the edge to look up is the one starting with the new char.
            if (activeLength == 0)
                activeEdge = pos;

            if (activeNode.children[text[activeEdge]] == null)
            {
                activeNode.children[text[activeEdge]] =
                                        new SuffixTreeNode(pos, leafEnd, root);
                // The node split earlier in this phase links to the node where this insertion
                // happened.
                if (lastNewNode != null)
                {
                    lastNewNode.suffixLink = activeNode;
                    lastNewNode = null;
                }
            }
            else {
                SuffixTreeNode next = activeNode.children[text[activeEdge]];
                if (walkDown(next))
                    continue;

                // The new char already follows the active point, so this suffix is present
                // implicitly. The phase ends with the point one char further along, and
                // remainingSuffixCount is carried into later phases.
                if (text[next.start + activeLength] == text[pos])
                {
                    if (lastNewNode != null && activeNode != root)
                    {
                        lastNewNode.suffixLink = activeNode;
                        lastNewNode = null;
                    }

                    activeLength++;
                    break;
                }

                // Example: next covers 4..9 and activeLength is 2, so split covers 4..5, next
                // moves to 6..9 below it, and the new leaf starts at pos.
                splitEnd = next.start + activeLength - 1;

                SuffixTreeNode split =
                    new SuffixTreeNode(next.start, new[] { splitEnd }, root);
                activeNode.children[text[activeEdge]] = split;

                split.children[text[pos]] =
                            new SuffixTreeNode(pos, leafEnd, root);    
                next.start += activeLength;
                // Keyed by the char at next's new start, which differs from text[pos] because the
                // match failed there.
                split.children[text[next.start]] = next;

                // Chains the previous split to this one; this split then waits for its own link.
                if (lastNewNode != null)
                    lastNewNode.suffixLink = split;
                lastNewNode = split;
            }

            // A new leaf, on its own or below a split, inserts one suffix explicitly.
            remainingSuffixCount--;
            // From the root, the next shorter suffix is reached by dropping one char: activeLength
            // shrinks by one and activeEdge moves to where that suffix's match resumes. From any
            // other node the suffix link jumps there directly.
            if (activeNode == root && activeLength > 0)
            {
                activeLength--;
                activeEdge = pos - remainingSuffixCount + 1;
            }
            else if (activeNode != root)
                activeNode = activeNode.suffixLink;
        }
    }

    /// <summary>
    /// labelHeight is the length of the path from the root to the end of n's edge. A leaf gets
    /// suffixIndex = size - labelHeight, e.g. size 100 and height 7 give 93. The height is taken
    /// before the leaf's edge is cut, so the index counts the full suffix.
    /// </summary>
    void setSuffixIndexByDFS(SuffixTreeNode n, int labelHeight)
    {
        if (n == null) return;
        int leaf = 1;
        for (int i = 0; i < MAX_CHAR; i++)
        {
            if (n.children[i] != null)
            {
                leaf = 0;
                setSuffixIndexByDFS(n.children[i], labelHeight + edgeLength(n.children[i]));
            }
        }
        if (leaf == 1) {
            // Cuts a leaf's edge at the first '#' in it: after the first match end equals k, and
            // the loop stops.
            for (int k = n.start; k <= n.end; k++)
                if (text[k] == '#')
                    n.end = k;
            n.suffixIndex = size - labelHeight;
        }
    }

    public void buildSuffixTree()
    {
        // Uses the whole array length, not only the chars the caller filled.
        size = text.Length;
        rootEnd = -1;
        leafEnd = new[] { -1 };
        // The root gets a null suffix link; every later node starts out linked to the root.
        root = new SuffixTreeNode(-1, new[] { rootEnd }, null);
        activeNode = root;
        for (int i = 0; i < size; i++)
            extendSuffixTree(i);
        int labelHeight = 0;
        // Suffix indices are set only after the last phase, when the leaf ends are final.
        setSuffixIndexByDFS(root, labelHeight);
    }

    /// <summary>
    /// Returns -2 for a leaf of the first string and -3 for one of the second. For an internal node
    /// it returns the marker left in suffixIndex: -2 or -3 when all leaves below come from one
    /// side, -4 when both do.
    /// </summary>
    int doTraversal(SuffixTreeNode n, int labelHeight, ref int maxHeight, ref int substringStartIndex)
    {
        if (n == null)
        {
            return 0;
        }
        int ret = -1;
        if (n.suffixIndex < 0) //marker for internal nodes
        {
            for (int i = 0; i < MAX_CHAR; i++)
            {
                if (n.children[i] != null)
                {
                    ret = doTraversal(n.children[i], labelHeight + edgeLength(n.children[i]), ref maxHeight, ref substringStartIndex);

                    // The first child visited sets the starting marker; a later child from the
                    // other side turns it into -4.
                    if (n.suffixIndex == -1)
                        n.suffixIndex = ret;
                    else if ((n.suffixIndex == -2 && ret == -3) || (n.suffixIndex == -3 && ret == -2) || n.suffixIndex == -4)
                    {
                        n.suffixIndex = -4;//Mark node as XY
                                           //keep track of deepest node
                        if (maxHeight < labelHeight)
                        {
                            maxHeight = labelHeight;
                            // The node's label ends at n.end and is labelHeight long. Example: end
                            // 12 and height 4 give start 9, covering text[9..12].
                            substringStartIndex = n.end - labelHeight + 1;
                        }
                    }
                }
            }
        }
        else if (n.suffixIndex > -1 && n.suffixIndex < size1)//suffix of X 
            return -2;//Mark node as X
        else if (n.suffixIndex >= size1)//suffix of Y
            return -3;//Mark node as Y
        return n.suffixIndex;
    }

    /// <returns>The longest common substring, "" when there is none</returns>
    public string getLongestCommonSubstring()
    {
        int maxHeight = 0;
        int substringStartIndex = 0;
        doTraversal(root, 0, ref maxHeight, ref substringStartIndex);
        // Copies maxHeight chars of text, beginning at substringStartIndex.
        return new string(text, substringStartIndex, maxHeight);
    }
}
