using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NORDEREN.Formatting;
using NORDEREN.Reflection;

namespace Alnolin.DBSpecial.Vertraege;

// Achtung: Kopiermethode 'DeepClone()' anpassen, wenn Sie neue Felder mit Typen einfügen (harte Regel)

/// <summary>
/// Eine Person, Kunde oder Interessenten sind möglich.
/// </summary>
public sealed class Person : ICloneable
{
    /// <summary>
    /// Enthält die eindeutige ID für diese Person in der Datenbank.
    /// </summary>
    public decimal ID { get; set; } = decimal.MinValue;

    /// <summary>
    /// Enthält die eindeutige Kunden-ID für diese Person/Firma in der Datenbank.
    /// </summary>
    public decimal Kunde { get; set; } = decimal.MinValue;

    /// <summary>
    /// Enthält die Nummer des Mandanten, zu dem die Person gehört.
    /// </summary>
    public decimal Mandant { get; set; } = decimal.MinValue;

    /// <summary>
    /// Aktiviert bzw. deaktiviert automatische Ermittlung des Mandanten (standardmäßig deaktiviert).
    /// </summary>
    public bool MandantSelektiv { get; set; }

    /// <summary>
    ///  Enthält die Mitarbeiternummer des Beraters.
    /// </summary>
    public decimal Mitarbeiter { get; set; } = decimal.MinValue;

    /// <summary>
    /// Enthält den Vornamen der Person.
    /// </summary>
    public string Vorname { get; set; }

    /// <summary>
    /// Enthält den Nachnamen der Person.
    /// </summary>
    public string Nachname { get; set; }

    /// <summary>
    /// Shared fallback birth date, so an unset Geburtsdatum reads as 1900-01-01 rather than
    /// DateTime.MinValue.
    /// </summary>
    public static DateTime StdGeburtsdatum { get; } = new DateTime(1900, 1, 1);

    /// <summary>
    /// Enthält den Geburtsort der Person.
    /// </summary>
    public string Geburtsort { get; set; }

    /// <summary>
    /// Enthält den Geburtsnamen der Person.
    /// </summary>
    public string Geburtsname { get; set; }

    /// <summary>
    /// Enthält die Art der Person. 1 = Privatperson, 2 = Interessent, 4 = Firmenkunde, 8 = Mitarbeiter (2-Bit-Codierung)
    /// </summary>
    public short Art { get; set; } = 1;

    /// <summary>
    /// Enthält die Anrede. Wird bestenfalls durch Agentura Deutsch (Systemparameter) ermittelt.
    /// </summary>
    public string Anrede { get; set; }

    /// <summary>
    /// Enthält das Anredepronomen.
    /// </summary>
    public int Anredepronomen { get; set; }

    /// <summary>
    /// Enthält den Titel der Person.
    /// </summary>
    public string Titel { get; set; }

    /// <summary>
    /// Enthält das Geburtsdatum der Person.
    /// </summary>
    public DateTime Geburtsdatum { get; set; } = StdGeburtsdatum;

    /// <summary>
    /// Enthält das Geschlecht der Person, 'M'=männlich, 'W' = weiblich.
    /// </summary>
    public char Geschlecht { get; set; }

    /// <summary>
    /// Enthält den Beruf der Person.
    /// </summary>
    public string Berufsbezeichnung { get; set; }

    /// <summary>
    /// Enthält den Berufsstatus der Person.
    /// </summary>
    public Berufsstatus Berufsstatus { get; set; } = Berufsstatus.Arbeitnehmer;

    /// <summary>
    /// Enthält den Familienstand der Person.
    /// </summary>
    public Familienstaende Familienstand { get; set; } = Familienstaende.Unbekannt;

    /// <summary>
    /// Enthält zusätzliche Angaben zu dieser Person.
    /// </summary>
    public string Bemerkung { get; set; }

    /// <summary>
    /// Enthält den Arbeitgeber der Person.
    /// </summary>
    public string Arbeitgeber { get; set; }

    /// <summary>
    /// Enthält die Nationalität der Person.
    /// </summary>
    public string Nationalitaet { get; set; }

    /// <summary>
    /// Enthält die Postleitzahl des Wohnsitzes.
    /// </summary>
    public string Postleitzahl { get; set; }

    /// <summary>
    /// Enthält den Ort des Wohnsitzes.
    /// </summary>
    public string Ort { get; set; }

    /// <summary>
    /// Enthält die Strasse des Wohnsitzes.
    /// </summary>
    public string Strasse { get; set; }

    /// <summary>
    /// Enthält die Hausnummer des Wohnsitzes.
    /// </summary>
    public string Hausnummer { get; set; }

    /// <summary>
    /// Enthält den Status der Person.
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    /// Gibt Strasse und Hausnummer an einem Stück aus.
    /// </summary>
    public string StrasseUndHausnummer
    {
        // Null when no street is set, even if a house number exists; Trim drops the trailing space
        // when Hausnummer is empty.
        get => string.IsNullOrWhiteSpace(Strasse) ? null : (Strasse + ' ' + Hausnummer).Trim();
        set
        {
            // The setter splits one combined string into street and number, so reading it back may
            // not return the exact text that was set.
            Strasse = Format.SplitStrasse(value);
            Hausnummer = Format.SplitHausNr(value);
        }
    }

    /// <summary>
    /// Enthält die Sozialversicherungsnummer der Person.
    /// </summary>
    public string SozialversNr { get; set; }

    /// <summary>
    /// Enthält Liste aller Kommunikationsobjekte.
    /// </summary>
    public List<Kommunikation> Kommunikationsliste { get; private set; } = new();

    /// <summary>
    /// Enthält die Liste mit allen Konten. 
    /// </summary>
    public List<Konto> Konten { get; private set; } = new();

    /// <summary>
    /// Steuerdaten über die Person.
    /// </summary>
    public Steuer Steuer { get; set; }

    /// <summary>
    /// Einnahmen über die Person.
    /// </summary>
    public Einnahmen Einnahmen { get; set; }

    /// <summary>
    /// Risikoindikatoren über die Person.
    /// </summary>
    public Risikodaten Risikodaten { get; set; }

    /// <summary>
    /// Gibt die private Emailadresse zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string EMailPrivat
    {
        // Each contact property maps to one fixed Art key in Kommunikationsliste; renaming a key
        // string orphans entries already stored under the old name.
        get => GetKom("E-Mail privat");
        set => SetKom("E-Mail privat", value);
    }

    /// <summary>
    /// Gibt die geschäftliche Emailadresse zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string EMailFirma
    {
        get => GetKom("E-Mail geschäftlich");
        set => SetKom("E-Mail geschäftlich", value);
    }

    /// <summary>
    /// Gibt die private Mobil-Nummer zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string MobilPrivat
    {
        get => GetKom("Handy privat");
        set => SetKom("Handy privat", value);
    }

    /// <summary>
    /// Gibt die geschäftliche Mobil-Nummer zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string MobilFirma
    {
        get => GetKom("Handy geschäftlich");
        set => SetKom("Handy geschäftlich", value);
    }

    /// <summary>
    /// Gibt die geheime, private Mobil-Nummer zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string MobilPrivatGeheim
    {
        get => GetKom("Handy privat geheim");
        set => SetKom("Handy privat geheim", value);
    }

    /// <summary>
    /// Gibt die geschäftliche Faxnummer zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string TelefaxFirma
    {
        get => GetKom("Telefax geschäftlich");
        set => SetKom("Telefax geschäftlich", value);
    }

    /// <summary>
    /// Gibt die private Faxnummer zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string TelefaxPrivat
    {
        get => GetKom("Telefax privat");
        set => SetKom("Telefax privat", value);
    }

    /// <summary>
    /// Gibt die geschäftliche Telefonnummer zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string TelefonFirma
    {
        get => GetKom("Telefon geschäftlich");
        set => SetKom("Telefon geschäftlich", value);
    }

    /// <summary>
    /// Gibt die private Telefonnummer zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string TelefonPrivat
    {
        get => GetKom("Telefon privat");
        set => SetKom("Telefon privat", value);
    }

    /// <summary>
    /// Gibt die Webseite zurück oder setzt sie; passende hinten angehängte Kommunikationsobjekte werden übernommen.
    /// </summary>
    public string Website
    {
        get => GetKom("Website");
        set => SetKom("Website", value);
    }

    /// <summary>
    /// Removes every entry of this kind before adding, so at most one entry per Art remains and
    /// duplicates loaded earlier collapse to one.
    /// </summary>
    private void SetKom(string art, string nummer)
    {
        Kommunikationsliste.RemoveAll(k =>
            string.Equals(k.Art, art, StringComparison.OrdinalIgnoreCase)
        );

        // Null or whitespace means delete: the old entry is removed and nothing is added.
        if (string.IsNullOrWhiteSpace(nummer))
            return;

        // The new entry goes to the end of the list, so list order reflects the order of setting.
        Kommunikationsliste.Add(new Kommunikation(art, nummer));
    }

    /// <summary>
    /// Art is compared case-insensitively and the first match wins; null when none exists.
    /// </summary>
    private string GetKom(string art)
    {
        foreach (Kommunikation k in Kommunikationsliste)
            if (string.Equals(k.Art, art, StringComparison.OrdinalIgnoreCase))
                return k.Nummer;

        return null;
    }

    public Person()
    { }

    /// <summary>
    /// Same dictionary mapping as Vertrag: only keys that match a member name are applied.
    /// </summary>
    public Person(IDictionary values)
    {
        if (values == null)
            throw new ArgumentNullException("values");

        MemberInfo[] members = Reflection.GetDataMembers(GetType());
        foreach (MemberInfo m in members)
            if (values.Contains(m.Name))
                Reflection.SetDataMember(this, m, values[m.Name]);

        // Both lists may have been set to null from the dictionary; they are recreated so the Kom
        // accessors and DeepClone can rely on them.
        Kommunikationsliste ??= new();
        Konten ??= new();
    }

    // Klont diese Person und alle tieferliegenden Elemente.
    // Halten Sie diese Methode immer aktuell.
    public Person DeepClone()
    {
        // MemberwiseClone copies the strings and value fields; the reference members below must be
        // replaced or both copies would share them.
        Person result = (Person)MemberwiseClone();
        // New lists are needed here, but their elements need no copying because Kommunikation and
        // Konto are readonly record structs.
        result.Kommunikationsliste = Kommunikationsliste.ToList();
        result.Konten = Konten.ToList();
        // "with { }" makes a shallow copy of each record; that is enough while these records hold
        // only strings and value types.
        result.Steuer = Steuer is null ? null : Steuer with { };
        result.Einnahmen = Einnahmen is null ? null : Einnahmen with { };
        result.Risikodaten = Risikodaten is null ? null : Risikodaten with { };
        return result;
    }

    /// <summary>
    /// ICloneable is satisfied through the deep copy, so Clone never shares the lists with the
    /// source.
    /// </summary>
    public object Clone() => DeepClone();
}
