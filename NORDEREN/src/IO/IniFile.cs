/*
 * Declares a delegate that maps one string to another.
 */
namespace NORDEREN.IO {
    using System.Security.Cryptography;

    public delegate string GetStringDelegate(string Input);
}
