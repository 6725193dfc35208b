/*
 * Every overload forwards to the parameterless GetConnection, which always throws
 * NotImplementedException, so no call here returns a connection.
 */
using System;
using System.Data.Common;

namespace Allgemein.Verbindung
{
    public class BaseConnectionManager
    {
        public static DbConnection GetConnection()
        {
            throw new NotImplementedException("Diese Basisklasse darf nciht implementiert werden, sie ist nur für Tests gedacht!");
        }
        /// <summary>
        /// Connectionname and FallbackToLegacy are never read; both overloads just forward to the
        /// throwing method.
        /// </summary>
        public static DbConnection GetConnection(string Connectionname)
        {
            return GetConnection();
        }
        public static DbConnection GetConnection2(bool FallbackToLegacy = true)
        {
            return GetConnection();
        }
    }
}
