/*
 * Bundles Stand, MitarbeiterID, Entitaet, EntitaetID and Berechtigungen into one immutable value,
 * compared field by field.
 */
using System;

namespace Alnolin.DBSpecial.Helper;

public readonly record struct OldCacheEntry(DateTime Stand, decimal MitarbeiterID, string Entitaet, decimal EntitaetID, Berechtigungen Berechtigungen);
