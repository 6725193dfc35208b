/*
 * Defines the booking records built from a release (Freigabe) and its contract (Vertrag): ProvInfo
 * holds the shared keys, Eingang adds an income amount with its company, and Ausgang an employee's
 * gross and net payout. The Buchung subclasses book new amounts, optionally overriding client or
 * units, while the Storno subclasses copy an existing record scaled by a factor. Constructors that
 * take a Vertrag and a Freigabe compute Umsatzsteuer through Abrechnung.UmsatzsteuerBerechnen; the
 * ones taking raw values restore a stored record as given. AbrechnungsException separates business
 * errors (IstFachlich) from technical ones.
 */
using System;
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Business
{
    public class ProvInfo
    {
        /// <summary>
        /// Set only by the raw-value constructor or the setter; the release-based constructors
        /// leave it 0.
        /// </summary>
        public decimal ID { set; get; }

        public decimal FreigabeID { get; protected set; }

        public DateTime? Abrechnungsdatum { get; protected set; }

        public decimal MandantenID { get; protected set; }

        public decimal GeldeingangsmandantenID { get; protected set; }

        public string Provisionsart { get; protected set; }

        public decimal Umsatzsteuer { get; protected set; }

        public decimal VertragsID { get; protected set; }

        public string Username { get; protected set; }

        /// <summary>
        /// An unsaved release yields FreigabeID -1; Umsatzsteuer stays 0 here and is set by the
        /// derived constructors.
        /// </summary>
        public ProvInfo(Vertrag v, Freigabe f, decimal GEMID, string UserName)
        {
            FreigabeID = f.ID ?? -1;
            Abrechnungsdatum = f.Abrechnungsdatum;
            MandantenID = f.Abrechnungsmandant;
            GeldeingangsmandantenID = GEMID;
            Provisionsart = f.Provisionsart;
            VertragsID = v.ID;
            Username = UserName;
        }

        public ProvInfo(decimal iD, decimal freigabeID, DateTime? abrechnungsdatum, decimal mandantenID, decimal geldeingangsmandantenID, string provisionsart, decimal umsatzsteuer, decimal vertragsID, string UserName)
        {
            ID = iD;
            FreigabeID = freigabeID;
            Abrechnungsdatum = abrechnungsdatum;
            MandantenID = mandantenID;
            GeldeingangsmandantenID = geldeingangsmandantenID;
            Provisionsart = provisionsart;
            Umsatzsteuer = umsatzsteuer;
            VertragsID = vertragsID;
            Username = UserName;
        }

        public ProvInfo()
        {
        }
    }

    public class Eingang : ProvInfo
    {
        public decimal Betrag { get; protected set; }

        public decimal GesellschaftenID { get; protected set; }

        /// <summary>
        /// Umsatzsteuer is computed last because UmsatzsteuerBerechnen receives this object and
        /// needs Betrag and GesellschaftenID already set.
        /// </summary>
        public Eingang(Vertrag v, Freigabe f, decimal GEMID, decimal Betrag, decimal GesID, string UserName)
            : base(v, f, GEMID, UserName)
        {
            this.Betrag = Betrag;
            GesellschaftenID = GesID;
            Umsatzsteuer = Abrechnung.UmsatzsteuerBerechnen(this, v);
        }

        public Eingang(decimal iD, decimal freigabeID, DateTime? abrechnungsdatum, decimal mandantenID, decimal geldeingangsmandantenID, string provisionsart, decimal umsatzsteuer, decimal vertragsID, decimal betrag, decimal gesellschaftenID, string UserName)
            : base(iD, freigabeID, abrechnungsdatum, mandantenID, geldeingangsmandantenID, provisionsart, umsatzsteuer, vertragsID, UserName)

        {
            Betrag = betrag;
            GesellschaftenID = gesellschaftenID;
        }

        public Eingang()
        {
        }
    }

    public class Eingangsbuchung : Eingang
    {
        public Eingangsbuchung(Vertrag v, Freigabe f, decimal GEMID, decimal Betrag, decimal GesID, string UserName)
            : base(v, f, GEMID, Betrag, GesID, UserName)
        {
        }

        /// <summary>
        /// MandantenID is replaced after the base constructor has already computed Umsatzsteuer
        /// with the release's client.
        /// </summary>
        public Eingangsbuchung(Vertrag v, Freigabe f, decimal GEMID, decimal Betrag, decimal GesID, decimal MandantenID, string UserName)
            : base(v, f, GEMID, Betrag, GesID, UserName)
        {
            this.MandantenID = MandantenID;
        }

        public Eingangsbuchung()
        {
        }
    }

    public class Eingangsstorno : Eingang
    {
        /// <summary>
        /// Books under the user name "Abrechnung".
        /// </summary>
        public Eingangsstorno(Vertrag v, Freigabe f, Eingang AltProvision, decimal Faktor)
            : this(v, f, AltProvision, Faktor, "Abrechnung")
        {
        }

        /// <summary>
        /// Scales the old amount and tax by Faktor and keeps the old client, income client and
        /// company; the tax computed by the base constructor is overwritten. Example: Betrag 200
        /// with tax 38 at Faktor 0.5 gives 100 and 19.
        /// </summary>
        public Eingangsstorno(Vertrag v, Freigabe f, Eingang AltProvision, decimal Faktor, string UserName) :
            base(v, f, AltProvision.GeldeingangsmandantenID, AltProvision.Betrag * Faktor, AltProvision.GesellschaftenID, UserName)
        {
            MandantenID = AltProvision.MandantenID;
            Umsatzsteuer = AltProvision.Umsatzsteuer * Faktor;
        }

        public Eingangsstorno()
        {
        }
    }

    public class Ausgang : ProvInfo
    {
        public decimal MitarbeiterID { get; protected set; }

        public decimal Bruttoprovision { get; protected set; }

        public decimal Nettoprovision { get; protected set; }

        public decimal Stornoreserve { get; protected set; }

        public decimal Einheiten { get; protected set; }

        public decimal? Direktprovision { get; protected set; }

        public Beteiligungsarten Beteiligungsart { get; protected set; }

        public decimal? Quelle { get; protected set; }

        public Provisionsrollen? Rolle { get; protected set; }

        /// <summary>
        /// Stornoreserve is gross minus net, e.g. 100 and 90 give 10, and units come from the
        /// release. Umsatzsteuer is computed from the fields set before it, while Direktprovision
        /// is assigned afterwards, so reordering these lines changes what the calculation sees.
        /// </summary>
        public Ausgang(Vertrag v, Freigabe f, decimal GEMID, decimal MitarbeiterID, decimal Brutto, decimal Netto, Beteiligungsarten b, decimal? Quelle,
            Provisionsrollen? Rolle, decimal? Direktprovision, string UserName)
                : base(v, f, GEMID, UserName)
        {
            this.MitarbeiterID = MitarbeiterID;
            Bruttoprovision = Brutto;
            Nettoprovision = Netto;
            Stornoreserve = Bruttoprovision - Nettoprovision;
            Einheiten = f.Einheiten;
            Beteiligungsart = b;
            this.Quelle = Quelle;
            this.Rolle = Rolle;
            Umsatzsteuer = Abrechnung.UmsatzsteuerBerechnen(this, v, f);
            this.Direktprovision = Direktprovision;
        }

        /// <summary>
        /// Restores a stored record: Stornoreserve and units are taken as given and Direktprovision
        /// stays null.
        /// </summary>
        public Ausgang(decimal iD, decimal freigabeID, DateTime? abrechnungsdatum, decimal mandantenID, decimal geldeingangsmandantenID, string provisionsart, decimal umsatzsteuer, decimal vertragsID, decimal mitarbeiterID, decimal Brutto, decimal Netto, decimal stornoreserve, decimal einheiten, Beteiligungsarten beteiligungsart, decimal? quelle, Provisionsrollen? rolle, string UserName) :
            base(iD, freigabeID, abrechnungsdatum, mandantenID, geldeingangsmandantenID, provisionsart, umsatzsteuer, vertragsID, UserName)
        {
            MitarbeiterID = mitarbeiterID;
            Bruttoprovision = Brutto;
            Nettoprovision = Netto;
            Stornoreserve = stornoreserve;
            Einheiten = einheiten;
            Beteiligungsart = beteiligungsart;
            Quelle = quelle;
            Rolle = rolle;
        }

        public Ausgang()
        {
        }
    }

    public class Ausgangsbuchung : Ausgang
    {
        public Ausgangsbuchung(Vertrag v, Freigabe f, decimal GEMID, decimal MitarbeiterID, decimal Brutto, decimal Netto, Beteiligungsarten b, decimal? Quelle, Provisionsrollen? Rolle, decimal? Direktprovision = null, string UserName = "")
            : base(v, f, GEMID, MitarbeiterID, Brutto, Netto, b, Quelle, Rolle, Direktprovision, UserName)
        {
        }

        /// <summary>
        /// Units and client replace the release's values only after the base constructors have
        /// computed Umsatzsteuer.
        /// </summary>
        public Ausgangsbuchung(Vertrag v, Freigabe f, decimal GEMID, decimal MitarbeiterID, decimal Brutto, decimal Netto,
            decimal Einheiten, decimal MandantenID, Beteiligungsarten b, decimal? Quelle, Provisionsrollen? Rolle, decimal? Direktprovision = null, string UserName = "")
            : this(v, f, GEMID, MitarbeiterID, Brutto, Netto, b, Quelle, Rolle, Direktprovision, UserName)
        {
            this.Einheiten = Einheiten;
            this.MandantenID = MandantenID;
        }

        public Ausgangsbuchung()
        {
        }
    }

    public class Ausgangsstorno : Ausgang
    {
        public string StornierteProvisionsart { set; get; }

        /// <summary>
        /// Scales gross and net by Faktor, so the reserve scales too (100 and 90 at 0.5 give 50 and
        /// 45, reserve 5); Direktprovision is null. Unlike Eingangsstorno, the tax is recomputed by
        /// the base constructor, using the release's units and client before the lines below
        /// replace them.
        /// </summary>
        public Ausgangsstorno(Vertrag v, Freigabe f, Ausgang AltProvision, decimal Faktor, string UserName)
            : base(v, f, AltProvision.GeldeingangsmandantenID, AltProvision.MitarbeiterID, AltProvision.Bruttoprovision * Faktor, AltProvision.Nettoprovision * Faktor, AltProvision.Beteiligungsart, AltProvision.Quelle, AltProvision.Rolle, null, UserName)
        {
            // Provisionsart comes from the new release; this keeps the Art of the cancelled
            // record.
            StornierteProvisionsart = AltProvision.Provisionsart;
            Einheiten = AltProvision.Einheiten * Faktor;
            MandantenID = AltProvision.MandantenID;
        }

        public Ausgangsstorno()
        {
        }
    }

    [Serializable]
    public class AbrechnungsException : Exception
    {
        /// <summary>
        /// True only for exceptions built by the Fachlich factories or VertragNotFoundException;
        /// the public constructors leave it false.
        /// </summary>
        public bool IstFachlich { get; }

        public static AbrechnungsException Fachlich(string Message) => new AbrechnungsException(Message, true);

        public static AbrechnungsException Fachlich(string Message, Exception InnerException) => new AbrechnungsException(Message, InnerException, true);

        private AbrechnungsException(string Message, Exception InnerException, bool istFachlich) : base(Message, InnerException) => IstFachlich = istFachlich;

        protected AbrechnungsException(string Message, bool istFachlich) : base(Message) => IstFachlich = istFachlich;

        /// <summary>
        /// Set only by the three-argument constructor; Freigabe.Speichern passes the release ID
        /// there.
        /// </summary>
        public string ANr = null;

        public AbrechnungsException(string Message) : base(Message)
        {
        }

        public AbrechnungsException(string Message, string ANr, Exception InnerException) : base(Message, InnerException)
        {
            this.ANr = ANr;
        }
    }

    [Serializable]
    public class VertragNotFoundException : AbrechnungsException
    {
        public VertragNotFoundException(string Message) : base(Message, true) { }
    }

    /// <summary>
    /// Holds a contract's string constants together with a timestamp.
    /// </summary>
    internal class CacheElement
    {
        public decimal VID { get; set; }

        public DateTime Update { get; set; }

        public Dictionary<string, string> VKonstanten { get; set; }
    }
}
