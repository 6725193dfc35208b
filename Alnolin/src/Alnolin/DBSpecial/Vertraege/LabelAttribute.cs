/*
 * Gives an enum member a display text that Label returns and ReadValue matches.
 */
using System;

namespace Alnolin.DBSpecial.Vertraege;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public sealed class LabelAttribute : Attribute
{
    public LabelAttribute(string text) => Text = text;
    public string Text { get; }
}
