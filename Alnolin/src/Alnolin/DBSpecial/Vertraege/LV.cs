using System;

namespace Alnolin.DBSpecial.Vertraege;

/// <summary>
/// Ein Vertragsobjekt, das zusätzlich zur Aufstellung eines Vertrags (s. LVKnoten) auch Informationen über die Berechnung von Ablaufleistung etc. enthält.
/// </summary>
public class LV : Vertrag
{
    ///<summary>Enthält die Versicherungssumme als Geldwert.</summary>
    public decimal Versicherungssumme = decimal.MinValue;

    ///<summary>Enthält die Ablaufleistung als Geldwert.</summary>
    public decimal Ablaufleistung = decimal.MinValue;

    ///<summary>Enthält die Ueberschussverwendung.</summary>
    public string Ueberschussverwendung;

    ///<summary>Enthält die angestiegene Beitragshöhe in Prozent, wobei davon ausgegangen wird, dass die Dynamik jährlich erfolgt.</summary>
    public float Beitragsdynamik = 0f;

    ///<summary>Enthält die vereinbarte Rentenhöhe.</summary>
    public decimal GarantierteRente = decimal.MinValue;

    ///<summary>Enthält die angestiegene Rentenhöhe in Prozent, wobei davon ausgegangen wird, dass die Dynamik jährlich erfolgt.</summary>
    public float Rentendynamik = 0f;

    ///<summary>Enthält die tatsächliche Endrente aus der Überschussbeteiligung (Gesamtrente).</summary>
    public decimal GesamteRente = decimal.MinValue;

    ///<summary>Enthält den (voraussichtlichen) Rentenbeginn der Versorgungsleistung.</summary>
    public DateTime Rentenbeginn = DateTime.MinValue;

    ///<summary>Enthält die versicherte Person.</summary>
    public Person VersichertePerson = new();

    ///<summary>Enthält die Rendite.</summary>
    public float Rendite = 0;

    ///<summary>Enthält den Zeitraum, für den unbedingt die Rente garantiert wird.</summary>
    public int Rentengarantiezeit = 0;

    /// <summary>
    /// Unlike Vertrag, LV has no dictionary constructor; its public fields keep their initial
    /// values, with decimal.MinValue meaning not set and 0 for the rates.
    /// </summary>
    public LV()
    { }
}
