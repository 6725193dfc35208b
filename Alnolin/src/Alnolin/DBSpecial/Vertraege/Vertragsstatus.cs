/*
 * Records one status entry for a contract: which contract, the status text, from when it applies,
 * who set it and a remark; the details variant also keeps the units, premium and valuation sum
 * from before the change.
 */
using System;

namespace Alnolin.DBSpecial.Vertraege;

/// <summary>
/// Beschreibt den Vertragsstatus mitsamt Nutzer und Bemerkung.
/// </summary>
public class Vertragsstatus
{
    public decimal VertragID { get; set; }
    public string Status { get; set; }
    public DateTime GueltigAb { get; set; }
    public string Username { get; set; }
    public string Bemerkung { get; set; }

    /// <summary>
    /// GueltigAb is stamped with DateTime.Now, the local time at construction.
    /// </summary>
    public Vertragsstatus(decimal VertragID, string Status, string Username = null, string Bemerkung = null) : this(VertragID, Status, DateTime.Now, Username, Bemerkung)
    {
    }

    public Vertragsstatus(decimal VertragID, string Status, DateTime GueltigAb, string Username = null, string Bemerkung = null)
    {
        // The parameters share the property names, so the this. prefix is what makes these lines
        // assign the properties.
        this.VertragID = VertragID;
        this.Status = Status;
        this.GueltigAb = GueltigAb;
        this.Username = Username;
        this.Bemerkung = Bemerkung;
    }
}

/// <summary>
/// Beschreibt den Vertragsstatus mitsamt Nutzer und Bemerkung sowie alten Einheiten, Beitrag und Wertungssumme.
/// </summary>
public class VertragsstatusMitDetails : Vertragsstatus
{
    public decimal AlteEinheiten { get; set; }
    public decimal AlterBeitrag { get; set; }
    public decimal AlteWertungssumme { get; set; }

    /// <summary>
    /// Chains to the base overload that stamps DateTime.Now; old values that are left out stay
    /// decimal.MinValue, the empty marker that Vertrag also uses.
    /// </summary>
    public VertragsstatusMitDetails(decimal VertragID, string Status, string Username = null, string Bemerkung = null, decimal AlteEinheiten = decimal.MinValue, decimal AlterBeitrag = decimal.MinValue, decimal AlteWertungssumme = decimal.MinValue)
        : base(VertragID, Status, Username, Bemerkung)
    {
        this.AlteEinheiten = AlteEinheiten;
        this.AlterBeitrag = AlterBeitrag;
        this.AlteWertungssumme = AlteWertungssumme;
    }


}
