/*
 * Supplies small building blocks for the claim permission calculation. These are a deconstruction
 * extension for key-value pairs, a context record carrying a claim query's rows and the employee,
 * and a selector. The selector picks contracts by their SchadenBerechtigung flag and resolves them
 * through the contract lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Alnolin.DBSpecial.Helper
{
    // Helper-Typen für Dekonstruktion
    public static class KeyValuePairDeconstructBridge
    {
        /// <summary>
        /// Lets code write foreach (var (key, value) in dictionary), as AddToCache does.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(
            this KeyValuePair<TKey, TValue> kvp,
            out TKey key,
            out TValue value)
        {
            key = kvp.Key;
            value = kvp.Value;
        }
    }

    public partial class AgentaHelper
    {
        private static readonly TimeSpan _pruneInterval = TimeSpan.FromMinutes(5);
        private static DateTime _lastPrune = DateTime.MinValue;

        /// <summary>
        /// Filled by GetBerechtigungenSchaden with one (claim, contract, flag) tuple per claim row
        /// found.
        /// </summary>
        private struct SchadenKontext
        {
            public List<(decimal SchadenId, decimal VertragsId, int SchadenBerechtigung)> ContainerAlle;
            public decimal MitarbeiterID;
        }

        /// <summary>
        /// With NutzeMaxSchaden false it keeps rows whose flag is 1, and with true it keeps rows
        /// whose flag is 0. Distinct resolves each contract only once, even when several claims
        /// share it.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetVertragsBerechtigungen(bool NutzeMaxSchaden, ref SchadenKontext kontext)
        {
            // Hole VertragIDs basierend auf dem Flag NutzeMaxSchaden
            var vorIDs = kontext.ContainerAlle
                .Where(b => NutzeMaxSchaden ? AgentaHelper.IstOhneSchadenBerechtigung(b) : AgentaHelper.IstMitSchadenBerechtigung(b))
                .Select(c => c.VertragsId)
                .Distinct()
                .ToList();

            return GetBerechtigungenVertrag(vorIDs, kontext.MitarbeiterID);
        }

        private static bool IstMitSchadenBerechtigung((decimal SchadenId, decimal VertragsId, int SchadenBerechtigung) b)
        {
            return b.SchadenBerechtigung == 1;
        }

        private static bool IstOhneSchadenBerechtigung((decimal SchadenId, decimal VertragsId, int SchadenBerechtigung) b)
        {
            return b.SchadenBerechtigung == 0;
        }
    }
}
