/*
 * Pairs Berechtigungen with their Stand timestamp; MAXSTUNDEN holds the constant 4.
 */
using System;

namespace Alnolin.DBSpecial.Helper;

public readonly record struct BerechtigungsCacheEntry(DateTime Stand, Berechtigungen Berechtigungen)
{
    public const int MAXSTUNDEN = 4;
}
