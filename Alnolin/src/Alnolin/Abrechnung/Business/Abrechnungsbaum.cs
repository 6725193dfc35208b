/*
 * Builds a settlement tree: a MandantenAbrechnung root holds one VertragsAbrechnung per contract,
 * and a NormalAbrechnung owns part settlements (incoming, team, override, flat rate) that point
 * back to it as Parent. Messages passed to Melden climb the Parent chain, so each ancestor keeps a
 * copy of what its descendants reported. A NormalAbrechnung is filled by calling DoEingang,
 * DoTeams, DoOverride and DoPauschal, and its Buchungen concatenate the results of those parts.
 * StornoAbrechnung holds reversal entries scaled by a negative factor, and FehlerAbrechnung
 * carries only an exception. The root flattens bookings, incoming and outgoing entries and errors
 * across all contracts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnolin.Abrechnung.Business
{
    public abstract class BaseAbrechnung
    {
        /// <summary>
        /// Null at the root; otherwise the node every message is forwarded to.
        /// </summary>
        protected internal readonly BaseAbrechnung Parent;

        protected BaseAbrechnung(BaseAbrechnung parent = null) => Parent = parent;

        private readonly List<string> Meldungen = new List<string>();
        /// <summary>
        /// Returns a copy, so callers cannot change the stored messages.
        /// </summary>
        public List<string> GetMeldungen() => new List<string>(Meldungen);
        /// <summary>
        /// Integer messages are not accepted at this level; any call throws unless a subclass
        /// overrides it.
        /// </summary>
        internal virtual void Melden(int Meldung) => throw new NotImplementedException("Melden(int) aus Abrechnungsdaten darf nicht direkt aufgerufen werden!");
        /// <summary>
        /// Records the message locally, then recurses up the Parent chain; e.g. a team message
        /// lands in the team, its NormalAbrechnung and, if that was created with the root as
        /// parent, in the MandantenAbrechnung.
        /// </summary>
        internal virtual void Melden(string Meldung)
        {
            Meldungen.Add(Meldung);
            Parent?.Melden(Meldung);
        }
    }

    public class MandantenAbrechnung : BaseAbrechnung
    {
        public readonly List<VertragsAbrechnung> Vertraege = new List<VertragsAbrechnung>();
        /// <summary>
        /// The root has no parent, so forwarding in Melden stops here.
        /// </summary>
        public MandantenAbrechnung() : base(null) { }

        public void Add(VertragsAbrechnung va) => Vertraege.Add(va);
        /// <summary>
        /// Each contract settlement keys the dictionary by its release; of several errors of one
        /// release the last one is kept (all of them are in its GetFehler).
        /// </summary>
        public Dictionary<Freigabe, (Vertrag, Exception, string)> Fehler
        {
            get
            {
                // Rebuilt on every access from the current contracts.
                var liste = new Dictionary<Freigabe, (Vertrag, Exception, string)>();
                foreach (var va in Vertraege)
                {
                    foreach (var item in va.GetFehler())
                        liste[va.freigabe] = (va.vertrag, item.Item1, item.Item2);
                }
                return liste;
            }
        }
        /// <summary>
        /// Each access rebuilds the list from all contracts in insertion order; a FehlerAbrechnung
        /// contributes nothing.
        /// </summary>
        public List<ProvInfo> Buchungen => 
            Vertraege.SelectMany(va => va.Buchungen).ToList();

        public List<Eingang> Eingaenge => 
            Vertraege.SelectMany(va => va.Eingaenge).ToList();

        public List<Ausgang> Ausgaenge => 
            Vertraege.SelectMany(va => va.Ausgaenge).ToList();
    }

    public abstract class VertragsAbrechnung : BaseAbrechnung
    {
        public readonly Vertrag vertrag;
        public readonly Freigabe freigabe;
        public string Username { get; }
        /// <summary>
        /// Without a user name, "Abrechnung" is used.
        /// </summary>
        public VertragsAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung Parent = null) : this(vertrag, freigabe, Parent, "Abrechnung") { }

        public VertragsAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung Parent, string Username) : base(Parent)
        {
            this.vertrag = vertrag;
            this.freigabe = freigabe;
            this.Username = Username;
        }
        /// <summary>
        /// False for a FehlerAbrechnung even with no recorded errors, and for any other settlement
        /// as soon as AddFehler was called once.
        /// </summary>
        internal bool IstErfolgreich => this is not FehlerAbrechnung && Fehler.Count == 0;

        private List<ValueTuple<Exception, string>> Fehler = new List<ValueTuple<Exception, string>>();
        public void AddFehler(Exception ex, string Meldung) => Fehler.Add(new ValueTuple<Exception, string>(ex, Meldung));
        /// <summary>
        /// Returns a copy, so callers cannot change the stored errors.
        /// </summary>
        public List<ValueTuple<Exception, string>> GetFehler() => new List<ValueTuple<Exception, string>>(Fehler);

        public List<ProvInfo> Buchungen
        {
            get
            {
                var liste = new List<ProvInfo>();
                // Only Storno and Normal settlements produce bookings; a FehlerAbrechnung yields
                // an empty list.
                switch (this)
                {
                    case StornoAbrechnung sto:
                        liste.AddRange(sto.Ergebnis);
                        break;
                    case NormalAbrechnung norm:
                        liste.AddRange(norm.Einnahmen);
                        liste.AddRange(norm.Ausgaben);
                        break;
                }
                return liste;
            }
        }
        /// <summary>
        /// Filters a freshly built Buchungen list by runtime type, so each call first rebuilds the
        /// full list.
        /// </summary>
        public List<Eingang> Eingaenge => Buchungen.OfType<Eingang>().ToList();
        public List<Ausgang> Ausgaenge => Buchungen.OfType<Ausgang>().ToList();
    }

    public class NormalAbrechnung : VertragsAbrechnung
    {
        /// <summary>
        /// These part settlements stay null until the matching Do method creates them; Einnahmen
        /// and Ausgaben treat null as empty.
        /// </summary>
        private EingangsAbrechnung Eingang;
        private OverrideAbrechnung Override;
        private PauschalAbrechnung Pauschal;
        /// <summary>
        /// Keyed by team number 1 or 2 and filled by DoTeam.
        /// </summary>
        private readonly Dictionary<int, TeamAbrechnung> Teams = new Dictionary<int, TeamAbrechnung>();

        /// <summary>
        /// Must be set before DoEingang or DoTeams run, since both dereference it.
        /// </summary>
        public Provisionsformel provisionsformel;
        /// <summary>
        /// SummeDirektProvision and Verwaltungsprovision are subtracted in DoEingang, so they must
        /// be assigned before it runs.
        /// </summary>
        public decimal
            Erfolgsprovision,
            Verwaltungsprovision,
            SummeDirektProvision;

        public NormalAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung Parent = null) : base(vertrag, freigabe, Parent) { }
        public NormalAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung Parent, string Username) : base(vertrag, freigabe, Parent, Username) { }

        public List<Eingangsbuchung> Einnahmen =>
            Eingang != null ? new List<Eingangsbuchung>(Eingang.Ergebnis) : new List<Eingangsbuchung>();

        public List<Ausgangsbuchung> Ausgaben
        {
            get
            {
                var liste = new List<Ausgangsbuchung>();
                // Order: teams in dictionary enumeration order, then override, then flat rate.
                foreach (var team in Teams.Values)
                    AddAndSkipNull(liste, team?.Ergebnis);
                AddAndSkipNull(liste, Override?.Ergebnis);
                AddAndSkipNull(liste, Pauschal?.Ergebnis);
                return liste;

                static void AddAndSkipNull(List<Ausgangsbuchung> ziel, IEnumerable<Ausgangsbuchung> Buchungen)
                {
                    if (Buchungen != null)
                        ziel.AddRange(Buchungen);
                }
            }
        }

        internal void DoEingang(decimal holdingMandant, Vertrag v, decimal Gesellschaft)
        {
            // Only EAP releases are distributed; otherwise Eingang stays null and Einnahmen is
            // empty.
            if (!freigabe.IsEAP)
            {
                Melden("Da die Provisionsart nicht EAP ist, wird der Eingang nicht verteilt (AB-45)");
                return;
            }

            Melden("Der Eingang wird nun verteilt");
            Eingang = new EingangsAbrechnung(this);
            // Splits only when the holding client differs from the settling client and the formula
            // is not normal; otherwise everything goes into one entry.
            bool separierteVertraege = holdingMandant != freigabe.Abrechnungsmandant && !provisionsformel.IsNormal;

            if (separierteVertraege)
            {
                // Vertrag aufsplitten auf Abrechnungsmandant und GF bzw Holding

                var e1 = new Eingangsbuchung(v, freigabe, provisionsformel.Geldeingangsmandant,
                    freigabe.Team1Betrag + freigabe.Team2Betrag - SummeDirektProvision - Verwaltungsprovision,
                    Gesellschaft, Username);
                // Both branches book the same total Override + Team1 + Team2 −
                // SummeDirektProvision; e.g. Team1 100, Team2 50, Direkt 20, Verwaltung 10,
                // Override 30 gives 120 here and 40 below, or a single 160 in the else branch.
                Eingang.Add(e1);

                // This entry also passes holdingMandant and carries override plus administration
                // commission.
                var e2 = new Eingangsbuchung(v, freigabe, provisionsformel.Geldeingangsmandant,
                    freigabe.Override + Verwaltungsprovision, Gesellschaft, holdingMandant, Username);
                Eingang.Add(e2);

                Eingang.Melden("Der Holdingmandant unterscheidet sich vom Abrechnungsmandanten oder die Verteilungsart ist nicht \"Normal\"; " +
                    "daher wird der Override auf Abrechnungs- und Holdingmandanten aufgeteilt.");
            }
            else
            {
                // kein Vorgesetzter oder Abrechnungsmandant ist HoldingMandant oder Verteilungsart ist "Normal"
                // Override + Team1 + Team2 gehen also auf den Geldeingangsmandant

                var e = new Eingangsbuchung(v, freigabe, provisionsformel.Geldeingangsmandant,
                    freigabe.Override + freigabe.Team1Betrag + freigabe.Team2Betrag - SummeDirektProvision,
                    Gesellschaft, Username);
                
                Eingang.Add(e);
                
                Eingang.Melden("Der Abrechnungsmandant entspricht dem Holdingmandant oder die Verteilungsart ist \"Normal\"; " +
                    "daher wurde der gesamte Eingang auf den Abrechnungsmandanten gebucht.");
            }
        }

        internal void DoTeams()
        {
            Melden("Team 1 wird nun verteilt");
            DoTeam(1);

            // Team 2 is skipped when its amount is zero, so Teams then holds only key 1.
            if (freigabe.Team2Betrag != 0)
            {
                Melden("Team 2 wird nun verteilt");
                DoTeam(2);
            }
        }
        private void DoTeam(int TeamNr)
        {
            var team = new TeamAbrechnung(this);
            // Registered before Setup so whatever it books still appears in Ausgaben if
            // distribution stops early; calling DoTeams twice throws because Dictionary.Add
            // rejects a duplicate key.
            Teams.Add(TeamNr, team);
            team.Setup(TeamNr);

            // Walks the supervisors in list order, with one fresh settlement each.
            for (int k = 0; k < team.Vorgesetzte.Count; k++)
            {
                var fdlAb = team.GetEineNeueLeereFdlAbrechnung(TeamNr);

                // A failed setup ends the whole team distribution, skipping the remaining
                // supervisors and the check after the loop.
                if (!fdlAb.Setup(team.Vorgesetzte[k]))
                    return;

                // Supervisors whose amounts are all zero are skipped without checks or booking.
                if (fdlAb.IsAllesNull())
                {
                    continue;
                }

                fdlAb.CheckErfolgskonto();
                fdlAb.CheckAusgeschieden();
                fdlAb.CheckDv();
                team.Buche(fdlAb, TeamNr);

                // Check: Verteilungsart = nur_av -> nur AV-Monat einbuchen und fertig (AB-268)
                team.CheckZufuehrer(fdlAb, TeamNr);

                // With a nur-AV formula, only the first supervisor that reaches this point is
                // booked.
                if (!provisionsformel.IsNurAV)
                    continue;
                
                team.Melden("Wegen der Verteilungsart \"" + provisionsformel.Verteilungsart + "\" endet die Verteilung hier.");
                break;
            }

            team.AssertBankNotGesprengt();
        }

        internal void DoOverride()
        {
            // With no override, Override stays null and contributes nothing to Ausgaben.
            if (freigabe.Override == 0)
                return;

            Melden("Override wird nun verteilt");
            Override = new OverrideAbrechnung(this);
            Override.Add();
        }
        internal void DoPauschal()
        {
            // Runs unconditionally, unlike the override step.
            Pauschal = new PauschalAbrechnung(this);
            Pauschal.Setup();
            Pauschal.BucheProvision();
        }
    }

    public class FehlerAbrechnung : VertragsAbrechnung
    {
        public Exception ex;
        public FehlerAbrechnung(Vertrag vertrag, Freigabe freigabe, Exception ex, string Meldung = null) : this(vertrag, freigabe, ex, Meldung, "Abrechnung") { }

        public FehlerAbrechnung(Vertrag vertrag, Freigabe freigabe, Exception ex, string Meldung, string Username) : base(vertrag, freigabe, null, Username)
        {
            this.ex = ex;
            // Without a message the exception is kept in ex only, so GetFehler stays empty and the
            // root's Fehler omits this contract.
            if (Meldung != null)
                AddFehler(ex, Meldung);
        }
    }

    public class StornoAbrechnung : VertragsAbrechnung
    {
        public List<ProvInfo> Ergebnis { get; private set; } = new List<ProvInfo>();
        private decimal Faktor;

        public StornoAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung Parent = null) : this(vertrag, freigabe, Parent, "Abrechnung") { }

        /// <summary>
        /// Faktor is the negated percentage as a fraction: Stornoprozente 25 gives −0.25, and a
        /// missing value gives 0.
        /// </summary>
        public StornoAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung Parent, string Username) : base(vertrag, freigabe, Parent, Username) => 
            Faktor = -freigabe.Stornoprozente.GetValueOrDefault() / 100;

        public void Add(Eingangsstorno s) => Ergebnis.Add(s);
        public void Add(Ausgangsstorno s) => Ergebnis.Add(s);

        /// <summary>
        /// Each reversal references the old booking and takes contract, release and user from this
        /// settlement.
        /// </summary>
        public void AddStorniert(Eingang AltProvision) => Add(new Eingangsstorno(vertrag, freigabe, AltProvision, Faktor, Username));
        public void AddStorniert(Ausgang AltProvision) => Add(new Ausgangsstorno(vertrag, freigabe, AltProvision, Faktor, Username));
    }

    public abstract class VertragsTeilAbrechnung : BaseAbrechnung
    {
        /// <summary>
        /// Parent must be a NormalAbrechnung; otherwise Abrechnung is null and v, f and g throw
        /// NullReferenceException.
        /// </summary>
        protected internal NormalAbrechnung Abrechnung => Parent as NormalAbrechnung;
        protected internal Vertrag v => Abrechnung.vertrag;
        protected internal Freigabe f => Abrechnung.freigabe;
        protected internal Provisionsformel g => Abrechnung.provisionsformel;

        public VertragsTeilAbrechnung(BaseAbrechnung Parent) : base(Parent) { }
    }
}
