/*
 * Distributes one team's share of a contract's commission along a recipient's structure and
 * collects the resulting outgoing bookings. Setup picks the team amount, resets Verbraucht,
 * chooses the own-commission employee and role, and loads the Vorgesetzte chain. FdlAbrechnung
 * objects made through GetEineNeueLeereFdlAbrechnung read these fields and add their Brutto to
 * Verbraucht, so Setup has to run first. Buche turns a finished level into an entry,
 * CheckZufuehrer adds a credit and an equal debit for each Zufuehrer, and AssertBankNotGesprengt
 * checks the distributed total against the team amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnolin.DBSpecial.Helper;
using NORDEREN.Sys;

namespace Alnolin.Abrechnung.Business
{
	/// <summary>
	/// <para>Diese Klasse behandelt eine Provisionsstaffel-Tabellen-Gruppe,
	/// die mit Team 1 oder Team 2 überschrieben ist.</para>
	/// </summary>
	public class TeamAbrechnung : VertragsTeilAbrechnung
	{
		private const int MSG_AV_HAT_DV = 1;
		private const int MSG_IST_BETREUERJOB = 2;
		private const int MSG_TRANSAKTIONSHELFER = 3;
		private const int MSG_MASTER = 4;
		private const int MSG_ZUFUEHRER_AUSGESCHIEDEN = 5;
		private const int MSG_ZUFUEHRER_NICHT_VORGESETZT = 6;
		private const int MSG_BEZOGENER_AUSGESCHIEDEN = 7;

		/// <summary>Diese Klasse behandelt eine Provisionsstaffel-Tabellen-Gruppe,
		/// die mit Team 1 oder Team 2 überschrieben ist.</summary>
		public TeamAbrechnung(NormalAbrechnung Abrechnung) : base(Abrechnung) { }

		#region Eigenschaften

		public List<Ausgangsbuchung> Ergebnis { get; private set; } = new List<Ausgangsbuchung>();
		/// <summary>
		/// AV1 or AV2 depending on the team. It is replaced by the Betreuer for matching team 1
		/// jobs and by the Hauptkonto when billing goes to another Mandant.
		/// </summary>
		public decimal Eigenprovisionsmitarbeiter;
		public Provisionsrollen Rolle;
		public decimal Verteilungsbetrag;
		/// <summary>
		/// Running sum of the Brutto taken by this team's FdlAbrechnung objects; Setup resets it to
		/// 0.
		/// </summary>
		public decimal Verbraucht;
		/// <summary>
		/// Set by Setup and read by FdlAbrechnung.CheckDv.
		/// </summary>
		public bool UnterDVdesAV1eingereicht;
		/// <summary>
		/// Structure entries of Eigenprovisionsmitarbeiter at the comparison date; Setup throws if
		/// there are none.
		/// </summary>
		public List<MitarbeiterStrukt> Vorgesetzte;

		#endregion Eigenschaften

		#region Konstruktor

		public void Add(Ausgangsbuchung b) => Ergebnis.Add(b);

		#endregion Konstruktor

		#region Metadaten

		/// <summary>
		/// Each call creates a new level object bound to this team.
		/// </summary>
		public FdlAbrechnung GetEineNeueLeereFdlAbrechnung(int TeamNr) => new FdlAbrechnung(this, TeamNr);

		#endregion Metadaten

		#region Methoden

		internal override void Melden(int Meldung)
		{
			switch(Meldung)
			{
				case MSG_AV_HAT_DV:
					Melden("Der Abschlussvermittler hat bei der Gesellschaft einen aktiven Direktvertrag für die Spartengruppe!");
					break;

				case MSG_IST_BETREUERJOB:
					Melden("Der E-Mitarbeiter wird auf den zuständigen Betreuer gesetzt, denn die Provisionsart ist " + f.Provisionsart + ", der AV hat keinen DV, es wird an Team 1 verteilt und die Verteilungsart ist nicht \"NUR AV\")");
					break;

				case MSG_TRANSAKTIONSHELFER:
					Melden($"Da der Abrechnungsmandant sich vom Vertragsmandanten unterscheidet, wird der E-Mitarbeiter auf das Hauptkonto {v.dm.Mitarbeiter[v.Hauptkonto].Nummer} gesetzt.");
					break;

				case MSG_MASTER:
					Melden($"Wegen der Verteilungsart \"{g.Verteilungsart}\" wird der Mandant für die Verwaltungsprovision auf den Holdingmandanten gesetzt.");
					break;

				case MSG_ZUFUEHRER_AUSGESCHIEDEN:
					Melden("Da der Zuführerdatensatz vor dem Abrechnungsdatum(!) endet, erfolgt die Buchung aufs Hauptkonto des Mandanten.");
					break;

				case MSG_BEZOGENER_AUSGESCHIEDEN:
					Melden("Da der Bezogene(1) ausgeschieden ist, erfolgt die Belastungsbuchung aufs Hauptkonto des Mandanten.");
					break;

				case MSG_ZUFUEHRER_NICHT_VORGESETZT:
					Melden("Zuführer nicht in Struktur");
					break;
			}
		}

		/// <summary>
		/// Verteilung für Team 1 bzw. 2
		/// </summary>
		/// <param name="Team">1 → Team 1, sonst → Team 2</param>
		public void Setup(int Team)
		{
			// Any value other than 1 selects team 2.
			bool IsTeam1 = Team == 1;
			Verteilungsbetrag = IsTeam1 ? f.Team1Betrag : f.Team2Betrag;
			Verbraucht = 0;

			// AV1's direct contract looked up with the contract's agency number; if one exists,
			// the Betreuer switch below is skipped.
			var dv = v.dm.Direktvertraege[v.AV1, v.Gesellschaft, f.IsSP, f.Vergleichsdatum, v.Agenturnummer, v.Spartengruppe];
			bool AV1HatDV = dv != null;
			if (AV1HatDV) Melden(MSG_AV_HAT_DV);
			var agenturnummer = v?.Agenturnummer?.Trim();
			// Counting as submitted under AV1's direct contract needs three things: a trimmed
			// agency number longer than 2 characters, that number occurring inside the direct
			// contract's Nummer, and a direct contract Spartengruppe that Equali matches against
			// "alle" or the contract's Spartengruppe.
			var unterDV = (agenturnummer?.Length ?? 0) > 2;
			var nrcontains = agenturnummer != null && (dv?.Nummer?.Contains(agenturnummer) ?? false);
			var passendeSparte = (dv != null && dv.Spartengruppe.Equali("alle", System.StringComparison.InvariantCultureIgnoreCase))
				 || (dv != null && dv.Spartengruppe.Equali(v.Spartengruppe, System.StringComparison.InvariantCultureIgnoreCase));
			UnterDVdesAV1eingereicht = unterDV && nrcontains && passendeSparte;

			Eigenprovisionsmitarbeiter = v.AV1;
			Rolle = Provisionsrollen.AV1;
			if (!IsTeam1)
			{
				Eigenprovisionsmitarbeiter = v.AV2;
				Rolle = Provisionsrollen.AV2;
			}
			// Substring test in any case (as the status rules compare), so any substring of
			// "SP BP DYK" also matches, including single letters and an empty commission type.
			bool ist_ein_betreuerjob = "SP BP DYK".Contains(f.Provisionsart.ToUpper());

			// Only team 1 switches to the Betreuer, and only when the commission type matches, AV1
			// has no direct contract and the distribution type is not NurAV.
			if(IsTeam1 && ist_ein_betreuerjob && !AV1HatDV && !g.IsNurAV)
			{
				Melden(MSG_IST_BETREUERJOB);
				Eigenprovisionsmitarbeiter = hole_finanzierung_bavbetreuung();
				Rolle = Provisionsrollen.Betreuer;
			}

			// Bei Umbuchung auf andere Mandanten als den des Vertrags
			if(f.Abrechnungsmandant != v.Mandant)
			{
				// This runs after the Betreuer switch, so a different billing Mandant overrides it
				// and the own-commission employee becomes the Hauptkonto, while Rolle keeps its
				// earlier value.
				Melden(MSG_TRANSAKTIONSHELFER);
				Eigenprovisionsmitarbeiter = v.Hauptkonto;
			}

			// Vorgesetzte-Liste besorgen
			Vorgesetzte = v.dm.Strukturen[f.Abrechnungsmandant, Eigenprovisionsmitarbeiter, f.Vergleichsdatum];

			// An empty structure aborts with a message naming the employee, the date and the
			// billing Mandant. The hint points to the customer's Betreuer only for AV1 on the
			// contract's own Mandant.
			if(Vorgesetzte == null || Vorgesetzte.Count < 1)
			{
				Mitarbeiter mit = v.dm.Mitarbeiter[Eigenprovisionsmitarbeiter];
				Mandant man = v.dm.Mandanten[f.Abrechnungsmandant];
				string mitarbeiter = (mit.Vorname + " " + mit.Name).Trim();
				string tipp = Rolle == Provisionsrollen.AV1 && f.Abrechnungsmandant == v.Mandant
					? "korrigieren Sie den beim Kunden hinterlegten Kundenbetreuer"
					: "prüfen Sie den für diese Verteilung ausgewählten Mitarbeiter";
				throw new AbrechnungsException(
					$"Die {f.Provisionsart} für Antrag " + v.Antragsnummer + " soll an " +
					$"{mitarbeiter}" +
					$" (Mitarbeiternr. {mit.Nummer}) verteilt werden. " +
					$"Dieser Mitarbeiter ist laut Stammdaten zum {f.Vergleichsdatum:dd.MM.yyyy} nicht beim Abrechnungsmandanten " +
					$"{man.Name} (Nr. {man.Nummer}) tätig. " +
					$"Bitte legen Sie eine zum Stichtag gültige Mitarbeiter-Mandanten-Zuordnung an, sofern dies den tatsächlichen Verhältnissen entspricht, oder {tipp}.");
			}
		}

		/// <summary>
		/// Without bAV data the contract's Betreuer is used. Otherwise the financing type, matched
		/// as an exact string, picks the employer or employee Betreuer; an unknown type or a
		/// missing Betreuer aborts.
		/// </summary>
		private decimal hole_finanzierung_bavbetreuung()
		{
			BavVertragsdaten bav = v.dm.Bav[v.ID];
			if(bav == null) return v.Betreuer;

			decimal? betreuer;
			switch(bav.Finanzierungsart)
			{
				case "Arbeitgeberfinanziert":
					betreuer = bav.ArbeitgeberBetreuer;
					break;

				case "Mischfinanzierung":
				case "Entgeltumwandlung":
					betreuer = bav.ArbeitnehmerBetreuer;
					break;

				default:
					throw new AbrechnungsException($"Unbekannte bAV-Finanzierungsart '{bav.Finanzierungsart}' bei Vertrag {v.ID}");
			}

			if(!betreuer.HasValue)
				throw new AbrechnungsException($"Kein Betreuer zur bAV-Finanzierungsart '{bav.Finanzierungsart}' bei Vertrag {v.ID} gefunden");
			return betreuer.Value;
		}

		internal void AssertBankNotGesprengt()
		{
			// Deviations below 1 in either direction pass: with a Verteilungsbetrag of 1000, a
			// Verbraucht of 999.50 passes and 999.00 throws.
			if(Math.Abs(Verbraucht - Verteilungsbetrag) >= +1)
				throw new AbrechnungsException($"Verteilungsbetrag: {Verteilungsbetrag}, Verteilt: {Verbraucht}");
		}

		internal void Buche(FdlAbrechnung Fdl, int TeamNr)
		{
			// Units are split by team share. Example: 10 units with 600 for team 1 and 400 for
			// team 2 give 6 and 4. When the team amounts sum to 0, the full units stay.
			decimal Einheiten = f.Einheiten;
			decimal TeamGesamt = f.Team1Betrag + f.Team2Betrag;
			if(TeamGesamt != 0)
				Einheiten *= (TeamNr == 1) ? f.Team1Betrag / TeamGesamt : f.Team2Betrag / TeamGesamt;

			var MandantenID = f.Abrechnungsmandant;

			// Zwangs-Verschwenker zum Unternehmenskonto des Holdingmandanten, falls genannter Mitarbeiter
			// Also: Verwaltungskonten im Mandanten abgleichen
			if(!string.IsNullOrWhiteSpace(v.Verwaltungskonten))
			{
				// Only when the recipient's number is one of the comma-separated Verwaltungskonten
				// and g.IsMaster is true does the booking move to the holding Mandant and its
				// Brutto count toward the Verwaltungsprovision.
				var test = v.Verwaltungskonten.Split(',');
				if(test.Contains(Fdl.AktuellerMitarbeiter.ToString()))
				{
						if(g.IsMaster)
						{
							MandantenID = v.HoldingMandant;
							this.Abrechnung.Verwaltungsprovision += Fdl.Brutto;
							Melden(MSG_MASTER);
						}
				}
			}
			
			// Recipient, amounts, Beteiligungsart and DirektProvision are taken from the level as
			// left by Setup and the Check methods, so those have to run before Buche.
			Ausgangsbuchung b = new Ausgangsbuchung(v, f, g.Geldeingangsmandant, Fdl.AktuellerMitarbeiter,
				Fdl.Brutto, Fdl.Netto, Einheiten, MandantenID, Fdl.Beteiligungsart, 
				Eigenprovisionsmitarbeiter, Rolle, 
				Fdl.DirektProvision, Abrechnung.Username);

			Add(b);
		}

		/// <summary>
		/// For each Zufuehrer linked to the level's recipient at the comparison date, books a
		/// credit to the Zufuehrer and an equal negative entry to the Bezogener. The amount comes
		/// from z.GetBetrag on the whole team amount, not on the level's Brutto.
		/// </summary>
		internal void CheckZufuehrer(FdlAbrechnung Fdl, int TeamNr)
		{
			IEnumerable<Zufuehrer> zufuehrer = v.dm.Zufuehrer[Fdl.AktuellerMitarbeiter, f.Vergleichsdatum];
			foreach(var z in zufuehrer)
			{
				// Example: 30 broker percent and 10 units gives 0.7 * 10 = 7 units for team 1, 3 for team 2.
				var EigenEinheitenMitarbeiter = (TeamNr == 1 ? 100 - v.Vermittlerprozente : v.Vermittlerprozente) / 100 * f.Einheiten;
				var bruttozuführervorgesetzterbetrag = z.GetBetrag(Verteilungsbetrag);
				decimal stornofaktor = GetStornoFaktor(z);
				// Example: Brutto 100, Stornoprozent 20 and Stornofaktor 1 give 100 * 80 / 100 =
				// 80 Netto for the credit.
				var nettozuführervorgesetzterbetrag = bruttozuführervorgesetzterbetrag * (100 - g.Stornoprozent * stornofaktor) / 100;

				Checke_Zuführer(z, bruttozuführervorgesetzterbetrag);
				Add_Zuführer(z, bruttozuführervorgesetzterbetrag, nettozuführervorgesetzterbetrag, EigenEinheitenMitarbeiter);
				Add_Zuführer_Abzug(z, bruttozuführervorgesetzterbetrag, EigenEinheitenMitarbeiter);
			}
		}

        /// <summary>
        /// Uses the Zufuehrer's own stage and percentages. Any exception, including a null stage or
        /// result dereferenced here, falls back to factor 1 with a message.
        /// </summary>
        private decimal GetStornoFaktor(Zufuehrer z)
        {
            try
			{
				MitarbeiterStufe stufe = v.dm.Stufen[f.Abrechnungsmandant, z.ZufuehrerID, f.Vergleichsdatum];
				Vertrag.Prozentesuchergebnis prozente = v.ProzenteSuche(z.ZufuehrerID, v.Produkt,
					f.Abrechnungsmandant, f.Provisionsart, f.Vergleichsdatum, stufe.Stufe, false);
				return prozente.Stornofaktor;
			}
			catch
			{
				Melden($"Der Stornofaktor für den Zuführer {z.ZufuehrerName} ({z.ZufuehrerNummer}) konnte nicht ermittelt werden und " +
					"wird auf 1 gesetzt");
				return 1;
			}
		}

		private void Checke_Zuführer(Zufuehrer z, decimal Betrag)
		{
			Melden(z.ZufuehrerName + " hat " + z.MitarbeiterName + " zugeführt.");
			Melden($"Er erhält daher {Betrag} EUR von {z.BezogenerName}");
		}

        /// <summary>
        /// The credit goes to the Zufuehrer with Beteiligungsart Z, or to the Hauptkonto with A
        /// when z.IsZAusgeschieden is true for the comparison date.
        /// </summary>
        private void Add_Zuführer(Zufuehrer z, decimal Brutto, decimal Netto, decimal Einheiten)
        {
            decimal Empfaenger = z.ZufuehrerID;
            Beteiligungsarten art = Beteiligungsarten.Z;
			if(z.IsZAusgeschieden(f.Vergleichsdatum))
			{
				Empfaenger = v.Hauptkonto;
				art = Beteiligungsarten.A;
				Melden(MSG_ZUFUEHRER_AUSGESCHIEDEN);
			}

			if("Soll geprüft werden, ob der Zuführer in der Struktur ist?".Equals("Nein, soll wohl nicht"))
			{
				var darfName = v.dm.ManEinstellungen.ZufuehrerVorgesetzt[f.Abrechnungsmandant];
				var istHochStufig = Vorgesetzte.Any(v => v.Mitarbeiter == z.ZufuehrerID);
				if(darfName && !istHochStufig)
				{
					Melden(MSG_ZUFUEHRER_NICHT_VORGESETZT);
					throw new AbrechnungsException("Zuführer nicht in Struktur bei ANr " + v.Antragsnummer);
				}
			}

			Add(new Ausgangsbuchung(v, f, g.Geldeingangsmandant, Empfaenger,
				Brutto, Netto, Einheiten, f.Abrechnungsmandant, art,
				Eigenprovisionsmitarbeiter, Rolle,
				null, Abrechnung.Username));
		}

		/// <summary>
		/// Mirrors the credit with -Betrag as both Brutto and Netto, so the Brutto of credit and
		/// debit cancel; a Bezogener who has left is replaced by the Hauptkonto.
		/// </summary>
		private void Add_Zuführer_Abzug(Zufuehrer z, decimal Betrag, decimal Einheiten)
		{
			decimal Empfaenger = z.BezogenerID;
			Beteiligungsarten art = Beteiligungsarten.Z;

			if(z.IsBAusgeschieden(f.Vergleichsdatum))
			{
				Empfaenger = v.Hauptkonto;
				art = Beteiligungsarten.A;
				Melden(MSG_BEZOGENER_AUSGESCHIEDEN);
			}

			Add(new Ausgangsbuchung(v, f, g.Geldeingangsmandant, Empfaenger, -Betrag, -Betrag, /* Netto */
				Einheiten, f.Abrechnungsmandant, art, Eigenprovisionsmitarbeiter, Rolle, null, Abrechnung.Username));
		}

		#endregion Methoden
	}
}
