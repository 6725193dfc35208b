/*
 * Declares a predicate delegate that tests one string.
 */
namespace NORDEREN.Text {
    public delegate bool delegateCheckWrap(string str);
}
