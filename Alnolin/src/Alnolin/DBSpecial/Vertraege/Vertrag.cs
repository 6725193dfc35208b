using System;
using System.Collections;
using System.Reflection;
using NORDEREN.Reflection;

namespace Alnolin.DBSpecial.Vertraege;

/// <summary>
/// Eine Zusammenfassung von wichtigen Vertragsdaten.
/// LVs müssen austauschbar sein gegen Versicherungen, daher alles in diesem Objekt gespeichert.
/// </summary>
public class Vertrag
{
    ///<summary>Enthält die eindeutige ID für diesen Vertrag in der Datenbank.</summary>
    public decimal ID { get; set; } = decimal.MinValue;

    /// <summary>
    /// Ermittelt, ob die ID leer (decimal.MinValue) ist.
    /// </summary>
    public bool IDEmpty => ID == decimal.MinValue;

    ///<summary>Enthält die Nummer des Mandanten, zu dem dieser Vertrag beim Antragsdatum in der Datenbank gehörte; wirkt nur in Kombination mit "MandantSelektiv".</summary>
    public decimal Mandant { get; set; } = decimal.MinValue;

    ///<summary>Aktiviert bzw. deaktiviert automatische Ermittlung des Mandanten (standardmäßig deaktiviert).</summary>
    public bool MandantSelektiv { get; set; } = false;

    ///<summary>Enthält die Nummer des Büros, zu dem laut Mitarbeiter-Datensatz dieser Vertrag gehört.</summary>
    public decimal Buero { get; set; } = decimal.MinValue;

    ///<summary>Enthält die Mitarbeiternummer des Beraters.</summary>
    public decimal Mitarbeiter { get; set; } = decimal.MinValue;

    ///<summary>Enthält die Gesellschaftsnummer des Versicherers.</summary>
    public decimal Gesellschaft { get; set; } = decimal.MinValue;

    ///<summary>Enthält die Produktnummer.</summary>
    public decimal Produkt { get; set; } = decimal.MinValue;

    ///<summary>Enthält die Produktnummer als Text.</summary>
    public string ProduktNummer { get; set; }

    ///<summary>Enthält die Antragsnummer.</summary>
    public string Antragsnummer { get; set; }

    ///<summary>Enthält den Status des Vertrags.</summary>
    public string Status { get; set; }

    ///<summary>Enthält das Datum der letzten Statusänderung.</summary>
    public DateTime StatusSeit { get; set; } = DateTime.Now;

    ///<summary>Enthält das Antragsdatum.</summary>
    public DateTime Antragsdatum { get; set; } = DateTime.Now;

    ///<summary>Enthält den Belegungsbeginn.</summary>
    public DateTime Erfassungsdatum { get; set; } = DateTime.Now;

    ///<summary>Enthält die Vertragslaufzeit.</summary>
    public int Laufzeit => (Endedatum.Year - Beginndatum.Year) * 12 + (Endedatum.Month - Beginndatum.Month);

    ///<summary>Enthält den Versicherungsbeginn.</summary>
    public DateTime Beginndatum { get; set; } = DateTime.Now;

    ///<summary>Enthält das voraussichtliche Vertragsende.</summary>
    public DateTime Endedatum { get; set; } = DateTime.Now;

    ///<summary>Enthält die Versicherungsnummer (Policennummer) dieses Vertrags.</summary>
    public string PoliceNummer { get; set; }

    ///<summary>Enthält den Zahlungshythmus (jährlich, monatlich, vierteljährlich etc.) des Vertrags.</summary>
    public string Zahlweise { get; set; }

    ///<summary>Enthält die Währung.</summary>
    public string Waehrung { get; set; }

    ///<summary>Enthält das erste voraussichtliche Leistungsdatum.</summary>
    public DateTime Hauptfaelligkeit { get; set; } = DateTime.Now;

    ///<summary>Enthält die Wertungssumme (nur bei Sach- und Schadenversicherungen).</summary>
    public decimal Wertungssumme { get; set; } = decimal.MinValue;

    ///<summary>Enthält weitere Angaben, wie Vermittlerart, Risikobezeichnung (z. B. Kfz-Kennzeichen), Internet-Login für Onlinesysteme etc.</summary>
    public string Bemerkung { get; set; }

    ///<summary>Enthält den Beitrag bzw. erste Prämie des Vertrags.</summary>
    public decimal Beitrag { get; set; } = decimal.MinValue;

    ///<summary>Enthält den/die Versicherungsnehmer(in), deren Nachname auch in Agentura angezeigt wird, und den Betreuer.</summary>
    public Person Versicherungsnehmer { get; set; } = new();
    
    /// <summary>
    /// Enthält die Agenturnummer, sofern der Vertrag der Antragsdatenbank entstammt.
    /// </summary>
    public string Agenturnummer { get; set; }

    /// <summary>
    /// Enthält das Datum des letzten Beratungsprozesses, sollte NULL (nicht 01.01.2001) sein, wenn noch nie eine Beratung stattgefunden hat.
    /// </summary>
    public DateTime SPAbDatum { get; set; } = DateTime.Now;

    /// <summary>
    /// Leaves every field at its default, so decimal.MinValue marks "not set" and the dates start
    /// at the current time.
    /// </summary>
    public Vertrag() { }

    /// <summary>
    /// Fills only those data members whose names appear as keys in the dictionary; any other key is
    /// ignored and unmatched members keep their defaults.
    /// </summary>
    public Vertrag(IDictionary values)
    {
        // A null dictionary is rejected up front rather than leaving a partly built object.
        if (values == null)
            throw new ArgumentNullException("values");

        // Members are matched by exact member name, so renaming a property changes which
        // dictionary key feeds it.
        MemberInfo[] members = Reflection.GetDataMembers(GetType());
        foreach (MemberInfo m in members)
            if (values.Contains(m.Name))
                Reflection.SetDataMember(this, m, values[m.Name]);

        // The dictionary may have set Versicherungsnehmer to null; restoring an empty Person keeps
        // the property non-null for callers.
        Versicherungsnehmer ??= new();
    }

    /// <summary>
    /// Unset numeric fields print as decimal.MinValue here, since nothing maps them to blank.
    /// </summary>
    public override string ToString()
    {
        return $"ID: {ID}, Mandant: {Mandant}, Mitarbeiter: {Mitarbeiter}, Produkt: {Produkt}, PNr: {PoliceNummer}, ZW: {Zahlweise}, Beitrag: {Beitrag}, Status: {Status}, Beginn: {Beginndatum}, Ende: {Endedatum}";
    }
}
