/*
 * Immutable key of MitarbeiterID, Entitaet and EntitaetID; identical triples compare and hash
 * equal.
 */
namespace Alnolin.DBSpecial.Helper;

public readonly record struct CacheKey(decimal MitarbeiterID, string Entitaet, decimal EntitaetID){}
