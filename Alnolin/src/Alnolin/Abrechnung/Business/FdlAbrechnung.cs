/*
 * Computes one structure level's share of a team's distribution amount and then adjusts it for
 * special cases. Setup fixes the recipient and finds the stage and percentages. It then splits the
 * share into Brutto, Stornoreserve and Netto, reading and raising the team's shared Verbraucht, so
 * each level gets its percentage of the whole amount minus what earlier levels of that team
 * already took. CheckAusgeschieden, CheckDv, CheckErfolgskonto and IsAllesNull rely on Ebene,
 * Prozente and Brutto set by Setup. They may redirect the recipient, park the amount in the
 * Stornoreserve, or zero it into DirektProvision. Every decision is reported through Melden.
 */
using System;
using System.Linq;
using Alnolin.DBSpecial.Helper;
using NORDEREN.Sys;

namespace Alnolin.Abrechnung.Business
{
	public class FdlAbrechnung : BaseAbrechnung
	{
		/// <summary>
		/// These codes are resolved only by the Melden override below; TeamAbrechnung uses the same
		/// numbers for different texts.
		/// </summary>
		private const int MSG_AUSGESCHIEDEN_EAP = 1;
		private const int MSG_AUSGESCHIEDEN = 2;
		private const int MSG_NUR_AV = 3;
		private const int MSG_PROVISION = 4;
		private const int MSG_BANK_GESPRENGT = 5;
		private const int MSG_VERTEILUNG = 6;
		private const int MSG_PROZENTE_NULL = 7;
		private const int MSG_ALLES_NULL = 8;
		private const int MSG_DV = 9;

		public MitarbeiterStrukt Ebene;
		public MitarbeiterStufe Stufe;

		#region Eigenschaften (FdlAbrechnung)

		/// <summary>
		/// Recipient of the booking. Setup starts it at Ebene.Vorgesetzter, and
		/// SetzeStufeUndProzente or Melde_Provision_gehtZurueck can switch it to v.Hauptkonto.
		/// </summary>
		public decimal AktuellerMitarbeiter;
		public decimal Brutto;
		public decimal Netto;
		public decimal Stornoreserve, DirektProvision;
		/// <summary>
		/// True only when constructed with TeamNr 1; CheckDv lets a direct contract count only for
		/// team 1.
		/// </summary>
		bool IsTeam1;
		public Beteiligungsarten Beteiligungsart;

		#endregion Eigenschaften (FdlAbrechnung)

		#region Konstruktor

		/// <summary>
		/// Parent is cast on each access, and v, f and g are read through the owning team rather
		/// than stored here.
		/// </summary>
		private TeamAbrechnung Team => (TeamAbrechnung)Parent;
		private Vertrag v => Team.v;
		private Freigabe f => Team.f;
		private Provisionsformel g => Team.g;

		public FdlAbrechnung(TeamAbrechnung a, int TeamNr) : base(a) => IsTeam1 = TeamNr == 1;

		/// <summary>
		/// The texts interpolate Brutto, Netto, Stornoreserve, Ebene and Prozente at call time, so
		/// each code is raised only after those fields are set; an unknown code produces no
		/// message.
		/// </summary>
		internal override void Melden(int Meldung)
		{
			switch(Meldung)
			{
				case MSG_AUSGESCHIEDEN_EAP:
					Melden("Da der Mitarbeiter ausgeschieden ist und keine Sonderregelung bzgl. trotzdem fortzuführender Abrechnung besteht, wird die gesamte EAP in die Stornoreserve gebucht.");
					break;

				case MSG_AUSGESCHIEDEN:
					Melden("Da der Mitarbeiter ausgeschieden ist und keine Sonderregelung bzgl. trotzdem fortzuführender Abrechnung besteht, wird die gesamte Provision auf das Hauptkonto des Mandanten gebucht.");
					break;

				case MSG_NUR_AV:
					Melden($"Wegen der Verteilungsart \"{g.Verteilungsart}\" kriegt {Ebene.Name} die volle Bruttoprovision von {Brutto} Euro.");
					break;

				case MSG_PROVISION:
					Melden($"{Brutto} Euro ({Prozente.Prozent}% - Struktur) für {Ebene.Name}");
					break;

				case MSG_BANK_GESPRENGT:
					Melden("BruttoProvision wird auf 0 gesetzt, da der Teamleiter weniger bekommen soll als sein Mitarbeiter");
					break;

				case MSG_VERTEILUNG:
					Melden($"Brutto {Brutto} Euro = Netto {Netto} Euro + Stornoreserve {Stornoreserve} Euro.");
					break;

				case MSG_PROZENTE_NULL:
					Melden("Die Prozente sind 0, daher soll auf das Hauptkonto des Mandanten gebucht werden (lt. OM 15.03.11 u. IL 17.03.11)");
					break;

				case MSG_ALLES_NULL:
					Melden("Provision, Einheiten und Prozente sind 0, daher wird der ganze Eintrag ignoriert");
					break;

				case MSG_DV:
					Melden("Für den Mitarbeiter liegt bei der Gesellschaft ein aktiver Direktvertrag für die Spartengruppe vor, weshalb Brutto, Netto und Stornoreserve auf Null gesetzt werden.");
					break;
			}
		}

		/// <summary>
		/// Returns false when stage or percentages are missing; the cause is already logged through
		/// v.logFehler. Otherwise it computes the amounts and returns true.
		/// </summary>
		public bool Setup(MitarbeiterStrukt Ebene)
		{
			this.Ebene = Ebene;
			AktuellerMitarbeiter = this.Ebene.Vorgesetzter;
			// E when the recipient is the team's Eigenprovisionsmitarbeiter, T for every other
			// level.
			Beteiligungsart = Team.Eigenprovisionsmitarbeiter == AktuellerMitarbeiter ? Beteiligungsarten.E : Beteiligungsarten.T;

			// The lookup repeats while the percentage is 0. Each zero result switches the
			// recipient to the Hauptkonto, so the next pass looks up that account's stage and
			// percentages.
			int zähler = 0;
			do
			{
				if(!SetzeStufeUndProzente()) return false;
				// The counter stops the loop on the 52nd pass, and the code continues with
				// whatever percentage was last found, possibly 0.
				if(zähler++ > 50)
				{
					Console.WriteLine("FdlAbrechnung.Setup: Zähler über 50!");
					break;
				}

			} while(Prozente.Prozent == 0);

			BerechneBetraege();
			return true;
		}

		private bool SetzeStufeUndProzente()
		{
			Stufe = v.dm.Stufen[v.Mandant, AktuellerMitarbeiter, f.Vergleichsdatum];
			if(Stufe == null)
			{
				v.logFehler(null, f, "Keine gültige Mitarbeiterstufe für " + Ebene.Name + " gefunden!");
				return false;
			}

			Prozente = v.ProzenteSuche(AktuellerMitarbeiter, v.Produkt,
				f.Abrechnungsmandant, f.Provisionsart, f.Vergleichsdatum, Stufe.Stufe, false);
			if(Prozente == null)
			{
				v.logFehler(null, f, "Keinen gültigen Prozenteeintrag für " + Ebene.Name + " gefunden!");
				return false;
			}

			// A zero percentage redirects the recipient but still returns true, which lets the
			// loop in Setup retry with the Hauptkonto.
			if(Prozente.Prozent == 0)
			{
				AktuellerMitarbeiter = v.Hauptkonto;
				Melden(MSG_PROZENTE_NULL);
			}

			return true;
		}

		private void BerechneBetraege()
		{

			// Nur AV
			// ungeachtet mitarbeiteranteiliger Beteiligung der E- bzw M-Mitarbeiter
			if(g.IsNurAV)
			{
				Brutto = Team.Verteilungsbetrag;
				Melden(MSG_NUR_AV);
			}
			else
			{
				// Example: with a Verteilungsbetrag of 1000, a first level at 30 % gets 300 - 0 =
				// 300. A second level at 50 % then gets 500 - 300 = 200, for 500 in total.
				Brutto = Vertrag.MR2(Team.Verteilungsbetrag * Prozente.Prozent / 100 - Team.Verbraucht);
				Melden(MSG_PROVISION);
			}

			// True when Brutto and Verteilungsbetrag differ in sign. Example: a level at 20 %
			// after 300 of 1000 were used gives 200 - 300 = -100, and that level gets 0 instead of
			// a reversal.
			bool isSmaller = Brutto < 0 ^ Team.Verteilungsbetrag < 0;
			if(isSmaller)
			{
				Brutto = 0;
				Melden(MSG_BANK_GESPRENGT);
			}

			// Updated after the sign check, so a zeroed level consumes nothing and the next level
			// is measured against the same total.
			Team.Verbraucht += Brutto;

			// Example: Brutto 200, Stornofaktor 1 and Stornoprozent 10 give a reserve of 20 and a
			// Netto of 180.
			decimal TmpStorno = Vertrag.MR2(Prozente.Stornofaktor * g.Stornoprozent * Brutto / 100);

			// Haben Brutto und Storno unterschiedliches Vorzeichen, wird abgebrochen
			if(TmpStorno * Brutto < 0)
				throw new Exception("Brutto und Stornoreserve hätten aufgrund von Stornofaktor oder Stornoprozenten " +
					"aus Prozenten oder Formel verschiedenes Vorzeichen. Das ist unzulässig!");

			// The reserve is capped at Brutto in magnitude for either sign. With Stornoprozent 150
			// the computed 300 is cut to 200, and Netto becomes 0.
			Stornoreserve = Brutto < 0 ? Math.Max(TmpStorno, Brutto) : Math.Min(TmpStorno, Brutto);
			Netto = Brutto - Stornoreserve;

			Melden(MSG_VERTEILUNG);
		}

		#endregion Konstruktor

		#region Metadaten

		/// <summary>Testet, ob die Provision Null ist, ob alle Einheiten Null sind und
		/// ob die Prozente Null sind</summary>
		/// <returns>true, wenn Provision, Einheiten und Prozente Null sind</returns>
		public bool IsAllesNull()
		{
			// Needs Prozente from a successful Setup.
			bool test = Brutto == 0 && f.Einheiten == 0 && Prozente.Prozent == 0;
			if(test) Melden(MSG_ALLES_NULL);
			return test;
		}
		internal Vertrag.Prozentesuchergebnis Prozente { get; private set; }

		/// <summary>
		/// Adds this level's Brutto to the parent Abrechnung's Erfolgsprovision when the recipient
		/// is a success account of the contract's Mandant; the level's own amounts stay unchanged.
		/// </summary>
		public void CheckErfolgskonto()
		{
			bool istErfolgskonto = v.dm.Erfolgskonten[v.Mandant].Contains(AktuellerMitarbeiter);
			if(istErfolgskonto) Team.Abrechnung.Erfolgsprovision += Brutto;
		}

		public void CheckAusgeschieden()
		{
			bool AbrechnungNichtGetimed = false;

			if(!Ebene.WeiterAbrechnen)
			{
				// A missing Abrechnungsdatum counts as today.
				DateTime datum = f.Abrechnungsdatum?.Date ?? DateTime.Now.Date;
				bool abrechnungsdatumImMitarbeiterzeitraum = Ebene.MMZeitraum.Contains(datum);
				bool vergleichsdatumImMitarbeiterzeitraum = Ebene.MMZeitraum.Contains(f.Vergleichsdatum);
				// The sum is 1 when only the billing date lies in the employee period, 2 when only
				// the comparison date does, and 3 when both do; 3 leaves everything unchanged.
				int zeiträume = (abrechnungsdatumImMitarbeiterzeitraum ? 1 : 0) + (vergleichsdatumImMitarbeiterzeitraum ? 2 : 0);
				switch(zeiträume)
				{
					// Neither date lies in the employee period, so the amount is redirected.
					case 0:
						AbrechnungNichtGetimed = true;
						break;

					// The employee was active at billing but not at the comparison date, which
					// aborts the whole calculation.
					case 1:
						throw new Exception("Der Provisionsempfänger war zum Stichtag nicht für den Mandanten tätig!");

					// The employee left before billing, and the amount is redirected unless the
					// Mandant's settings pay commissions to employees who have left.
					case 2:
						AbrechnungNichtGetimed = !v.dm.ManEinstellungen.ZahltProvAnAusgeschiedene(Ebene.Mandant);
						break;

					default:
						break;
				}
			}

			if(AbrechnungNichtGetimed)
			{
				if(f.IsEAP) Melde_EAP_gehtZurueck();
				else Melde_Provision_gehtZurueck();
			}
		}

		/// <summary>
		/// For EAP the recipient stays, but the whole Brutto goes into the Stornoreserve and Netto
		/// becomes 0.
		/// </summary>
		private void Melde_EAP_gehtZurueck()
		{
			Stornoreserve = Brutto;
			Netto = 0;

			Melden(MSG_AUSGESCHIEDEN_EAP);
		}

		/// <summary>
		/// Amounts are kept, but the recipient becomes the Hauptkonto with Beteiligungsart A.
		/// </summary>
		private void Melde_Provision_gehtZurueck()
		{
			AktuellerMitarbeiter = v.Hauptkonto;
			Beteiligungsart = Beteiligungsarten.A;
			Melden(MSG_AUSGESCHIEDEN);
		}

		/// <summary>
		/// Moves Brutto into DirektProvision and zeroes Brutto, Netto and Stornoreserve only when
		/// all of these hold: a direct contract exists for the recipient; this is team 1 and either
		/// team 2 gets nothing or v.DV1trotzAV2 is set; every lower level has a direct contract;
		/// the commission is not SP; and the team was submitted under AV1's direct contract.
		/// </summary>
		public void CheckDv()
		{
			Direktvertrag directv = v.dm.Direktvertraege[AktuellerMitarbeiter, v.Gesellschaft, f.IsSP, f.Vergleichsdatum, null, v.Spartengruppe];
			// Team.Vorgesetzte ist hier immer > 0
			var ebenen = Team.Vorgesetzte
				.TakeWhile(m => m.Vorgesetzter != AktuellerMitarbeiter)
				.Select(v => v.Vorgesetzter);
			var team2nichtNull = f.Team2Betrag != 0;
			var dvGiltFuerTeam1 = directv != null && IsTeam1 && (!team2nichtNull || v.DV1trotzAV2);
			// ebenen holds the Vorgesetzter values of the Vorgesetzte entries that come before the
			// one pointing to the current recipient. All is true on an empty sequence, so the
			// lowest level needs no further contracts.
			var alleEbenenHaben = ebenen.All(m => (v.GetSpDv(m) ?? v.GetDv(m)) != null);
			var notSP = !f.IsSP;
			bool RueckverUeber = dvGiltFuerTeam1 && alleEbenenHaben && notSP && Team.UnterDVdesAV1eingereicht;
			if(RueckverUeber)
			{
				// Summed into the parent Abrechnung before Brutto is cleared on the next line.
				Team.Abrechnung.SummeDirektProvision += Brutto;
				DirektProvision = Brutto;
				Stornoreserve = Netto = Brutto = 0;
				Melden(MSG_DV);
			}
		}

		#endregion Metadaten
	}
}
