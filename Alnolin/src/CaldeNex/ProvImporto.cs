/*
 * Base class for commission imports from semicolon-separated files, run in one of two modes that
 * Start selects. The constructor takes a temp copy of the untouched file, writes the log headers
 * and reads the DYN settings. PrepareProv or PrepareVertrag must run before Start, because they
 * fill dtImport, and for commission imports also m and Stornos. PrepareProv re-encodes and reads
 * the file, renames and normalises columns, matches each row to a contract through
 * VertraegeManager, settles the commission art, groups rows, drops near-zero amounts and moves
 * negative rows into Stornos with their candidate earlier releases, where SetRelation can mark
 * one. StartProv copies the files into the protocol folder, builds releases in parallel with
 * CreateFreigabe, saves them one by one and writes the logs that every step collected in memory;
 * PrepareVertrag instead queries a remote similarity service in two passes, and StartVertrag
 * writes the result as XML.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using NORDEREN.Collections;
using NORDEREN.DB;
using NORDEREN.Formatting;
using NORDEREN.Mathematik;
using NORDEREN.Net;
using NORDEREN.Sys;
using Erkennung;
using Erkennung.Gesellschaften;
using Erkennung.Personen;
using Erkennung.Vertraege;
using Alnolin.Abrechnung.Business;
using Alnolin.DBSpecial.Helper;
using Vorverarbeitung;

#endregion

// ReSharper disable once CheckNamespace

namespace CaldeNex
{
    /// <summary>
    /// Basisklasse für alle Provisionsimporte
    /// </summary>
    public abstract partial class ProvImporto
    {
        #region Variablen

        /// <summary>
        /// Semaphore für die Provisionsverarbeitung
        /// </summary>
        public static object Semaphoro = new object();

        /// <summary>
        /// Sammlung aller Zähler für eingelesene komplette Provisionen nach Freigabeart
        /// </summary>
        public Dictionary<string, int> Zaehler;

        /// <summary>
        /// Summe aller Stornos
        /// </summary>
        public decimal SumStorno;

        /// <summary>
        /// Summe aller Eingänge
        /// </summary>
        public decimal SumEingang;

        /// <summary>
        /// Das Feldermapping für die Daten
        /// </summary>
        public Dictionary<string, string> FelderMapping;

        /// <summary>
        /// Verhalten der Provisionsangaben
        /// </summary>
        public ProvisionsVerhalten ImportProvision;

        /// <summary>
        /// Verhalten der verarbeitung von Vertragsstatus
        /// </summary>
        public VertraegeManager.VertragsstatusVerhalten ImportVertragsstatus;

        /// <summary>
        /// Die Abrechnungsnummer für diesen Import
        /// </summary>
        public int AbrNr;

        /// <summary>
        /// Der Mandant für die Mandantenvertragsabgleiche
        /// </summary>
        public decimal FreigabeMandantenID;

        /// <summary>
        /// Der ExtranetsMandant für die Importvorlagensuche
        /// </summary>
        public decimal ExtranetMandantenID;

        /// <summary>
        /// Alle eigenen Mandanten
        /// </summary>
        private IEnumerable<Mandant> _EigeneMandanten;

        /// <summary>
        /// Die zu importierenden Daten
        /// </summary>
        public DataTable dtImport;

        /// <summary>
        /// Kommunikationsklasse zur Vertragssuche für die Provisionsabrechnung und Erkennung
        /// </summary>
        protected VertraegeManager m;

        /// <summary>
        /// Der Datenkonverter für die Geldkonten
        /// </summary>
        private static Konverter _Konverter = null;

        /// <summary>
        /// Liste mit erkannten Verträgen
        /// </summary>
        private ConcurrentDictionary<DataRow, List<Vertrag>> RowsErkannt;

        /// <summary>
        /// XmlSerializer für Verträge
        /// </summary>
        private static readonly XmlSerializer xmlsVertrag = new XmlSerializer(typeof(Erkennung.Vertraege.Vertrag), new[] { typeof(Erkennung.Vertraege.VpVertrag) });

        /// <summary>
        /// Serializer für die Erkennung
        /// </summary>
        private static readonly DataContractSerializer dcsResults = new DataContractSerializer(typeof(SimilaritySearch.Result[]), new List<Type> { typeof(Erkennung.Vertraege.Vertrag) });

        /// <summary>
        /// Container für Stornos
        /// </summary>
        public DataSet Stornos;

        #endregion

        #region Eigenschaften

        /// <summary>
        /// Die Bafin-Nummer - Wird überschrieben wenn nötig
        /// </summary>
        public virtual string BafinNr
        {
            // Returning null skips the contract-number conversion in PrepareProv and makes
            // GetErkannteVertraege compare each hit's Bafin number against null.
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Die GesellschaftID - Wird überschrieben wenn nötig
        /// </summary>
        public virtual decimal? GesellschaftID
        {
            // Null leaves an empty segment in the XML file name written by StartVertrag.
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Die Adresse des Erkennungsdienstes
        /// </summary>
        public string AdresseErkennung
        {
            // Base URL of the recognition service; ErkenneVertraege appends the query string
            // itself.
            get;
            set;
        }

        /// <summary>
        /// Der Suchabstand
        /// </summary>
        public double SearchDist
        {
            // Upper bound for accepting hits in GetErkannteVertraege, compared with the smallest
            // distance rounded to two decimals.
            get;
            set;
        }

        /// <summary>
        /// Der Importname
        /// </summary>
        protected string Source
        {
            // Path of the working file. The file-editing helpers and PrepareInput change it in
            // place, and StartProv saves it as the protocol's plain .csv.
            get;
            set;
        }

        /// <summary>
        /// Der unveränderter Importname
        /// </summary>
        protected string SourceOriginal
        {
            // Temp copy taken in the constructor before any change. StartProv saves it as
            // _Original.csv, and StartVertrag uses its name for the result file.
            get;
            set;
        }

        /// <summary>
        /// Zu speichernde Begleitdokumente
        /// </summary>
        public Dictionary<string, string> Begleitdokumente
        {
            // The key is the path that is read; the value supplies the file name for the numbered
            // copy in the protocol folder.
            get;
            set;
        }

        /// <summary>
        /// Der Basis-Pfad zum Dateiablageort der Importdateien
        /// </summary>
        public string BasisPfad
        {
            // Searched recursively for numbered CSV files in GetUniqueFilenameID and used as the
            // output folder by StartVertrag.
            get;
            set;
        }

        /// <summary>
        /// Der Protokollpfad
        /// </summary>
        public string Protokollpfad
        {
            // Concatenated directly with the protocol name, so it needs a trailing separator.
            get;
            set;
        }

        /// <summary>
        /// Der Importator kann ein Geldeingangsdatum voreinstellen. Ist das Datum auf null wird bei Importen die Fälligkeit aus den CSV-Datei.
        /// </summary>
        public DateTime? Geldeingangsdatum
        {
            // When set, replaces the due date of every release built by CreateFreigabe.
            get;
            set;
        }

        #endregion

        #region Prärunner

        /// <summary>
        /// Liest die Anzahl der Fehler aus
        /// </summary>
        /// <returns></returns>
        public int GetAnzahlFehler()
        {
            // The constructor writes a header line into the error log first, so that line is not
            // counted.
            if (Logs["Fehlerlog"].Count > 0)
            {
                return Logs["Fehlerlog"].Count - 1;
            }
            else
            {
                return 0;
            }
        }

        #endregion

        //WS für DYN in der Config
        private decimal DynAbWs = 0;
        /// <summary>
        /// Art for a due date less than 12 months after the start, as decided in
        /// ErkenneProvisionsart; ProvGroesser covers later ones.
        /// </summary>
        public string ProvKleinerGleich = "EAP";
        public string ProvGroesser = "SP";
        /// <summary>
        /// Passed to Freigabe.Speichern and to the hypothetical settlement.
        /// </summary>
        internal string Username = "unbekannt";

        /// <summary>
        /// May be switched to UTF-8 by PrepareInput after the file has been rewritten.
        /// </summary>
        internal Encoding Encoding = Encoding.UTF8;
        /// <summary>
        /// Names of entries in _IndividuellNormalize, run by Normalize in list order; a name not in
        /// the dictionary throws there.
        /// </summary>
        public List<string> IndividuellNormalize = null;

        /// <summary>
        /// Normalisers selectable by name. They run after column mapping, so they address mapped
        /// names such as PoliceNr and Netto.
        /// </summary>
        private readonly Dictionary<string, Action<DataTable>> _IndividuellNormalize = new Dictionary<string, Action<DataTable>>
        {
            { nameof(RemoveLeadingZerosVsNr), RemoveLeadingZerosVsNr },
            { nameof(LTrimFirstMinusVsNr), LTrimFirstMinusVsNr },
            { nameof(RoundDown), RoundDown },
        };

        /// <summary>
        /// Names of the contract-side normalisers handed to VertraegeManager.LoadVertraege in
        /// PrepareProv.
        /// </summary>
        public List<string> IndividuellAlnolinNormalize = null;

        /// <summary>
        /// Only RemoveLeadingZerosVsNr can be chosen for the contract side.
        /// </summary>
        private readonly Dictionary<string, Action<DataTable>> _IndividuellAlnolinNormalize = new Dictionary<string, Action<DataTable>>
        {
            { nameof(RemoveLeadingZerosVsNr), RemoveLeadingZerosVsNr },
        };

        /// <summary>
        /// Gibt an, ob die Erkennung Direktverträge berücksichtigen soll (standardmäßig aus)
        /// </summary>
        public bool ErkennungDirektvertraege = false;

        /// <summary>
        /// Maps the company's art codes to internal arts per mandant and import class.
        /// </summary>
        private MappingProvArten mpa = new MappingProvArten();

        /// <summary>
        /// Selects the unit rule in CreateFreigabe; WriteConfigToDisk records it.
        /// </summary>
        public EinheitenModus Einheitenverarbeitung = EinheitenModus.Faktor;

        /// <summary>
        /// Default fixed factor 1; -1 makes CreateFreigabe and
        /// BerechneFreigabebetragMitDirektprovision evaluate the formula per contract.
        /// </summary>
        public decimal ProvisionsFaktor = 1;

        /// <summary>
        /// Loaded when the instance is created and used to print mandant numbers in mismatch
        /// errors.
        /// </summary>
        private readonly List<Mandant> _AlleMandanten = Mandant.AlleMandanten();
        private DataTable _Provisionsformeln = null;

        // Logs und Informationen zum IMporto
        private ConcurrentDictionary<string, List<string>> Logs = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// Settlement-side contracts for all rows, loaded in StartProv; it stays null before that
        /// or when there are no rows.
        /// </summary>
        private List<Alnolin.Abrechnung.Business.Vertrag> VertragsCacheAbrechnung = null;

        #region Konstruktoren

        /// <summary>
        /// Erstellt einen neuen Importor (privat)
        /// </summary>
        /// <param name="Importdatei">Die Importdatei</param>
        /// <param name="Username">Der User</param>
        /// <param name="Encoding">Die Datei-Codierung</param>
        /// <param name="VertragsstatusVerhalten">Das Verhalten der Statusverarbeitung</param>
        private ProvImporto(string Importdatei, string Username, Encoding Encoding, VertraegeManager.VertragsstatusVerhalten VertragsstatusVerhalten)
        {
            // Source itself is edited by the preprocessing steps, so an untouched copy goes to a
            // temp file first.
            this.Source = Importdatei;
            this.SourceOriginal = Path.GetTempFileName();
            File.Copy(Importdatei, this.SourceOriginal, true);
            this.Username = Username;
            this.Encoding = Encoding;
            ImportVertragsstatus = VertragsstatusVerhalten;
            // The header lines are the first entries of both logs and go through AppendLog's
            // quoting like every message.
            this.Erfolg("VertragsID;Antragsnummer;PoliceNr;Beschreibung");
            this.Fehler(this.GetFehlerHeader());
            this.KonfigLaden();
        }

        /// <summary>
        /// Lädt die vorhandene Konfiguration
        /// </summary>
        private void KonfigLaden()
        {
            // TryParse uses the current culture. On failure DynAbWs becomes 0, which leaves only
            // negative values below the DYN threshold.
            string s = ConfigurationManager.AppSettings["DynAbWs"];
            decimal.TryParse(s, out DynAbWs);

            DynAbWsAusnahmenKIDs = ConfigurationManager.AppSettings["DynAbWsAusnahmenKIDs"].AsArray<decimal>();
        }

        private decimal[] DynAbWsAusnahmenKIDs;

        /// <summary>
        /// Unique protocol number from GetUniqueFilenameID. It prefixes all protocol files and is
        /// passed to CreateFreigabe as the order number.
        /// </summary>
        private string Protokollname;

        /// <summary>
        /// Gibt die Fehlerheader zurück
        /// </summary>
        /// <returns></returns>
        public virtual string GetFehlerHeader()
        {
            // Five columns with the amount third. The error messages in this class follow the same
            // order, so a changed header needs matching messages.
            return "VertragsID;Antragsnummer;Betrag;PoliceNr;Beschreibung";
        }

        /// <summary>
        /// Erstellt einen neuen Importor
        /// </summary>
        /// <param name="Importdatei">Die Importdatei</param>
        /// <param name="Username">Der User</param>
        /// <param name="Encoding">Die Datei-Codierung</param>
        public ProvImporto(string Importdatei, string Username, Encoding Encoding)
            : this(Importdatei, Username, Encoding, VertraegeManager.VertragsstatusVerhalten.Ignorieren)
        {
            // Both public constructors leave the status behaviour at Ignorieren; the public
            // ImportVertragsstatus field can be set afterwards.
            ;
        }

        /// <summary>
        /// Erstellt einen neuen Importor
        /// </summary>
        /// <param name="Importdatei">Die Importdatei</param>
        /// <param name="Username">Der User</param>
        public ProvImporto(string Importdatei, string Username)
            : this(Importdatei, Username, Encoding.UTF8, VertraegeManager.VertragsstatusVerhalten.Ignorieren)
        {
            // Assumes UTF-8 input.
            ;
        }

        #endregion

        #region Provisionsart

        /// <summary>
        /// Erkennt die Provisionsart aus den vorhandenen Daten, wird bei Bedarf überschrieben.
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public virtual string ErkenneProvisionsart(DataRow r)
        {
            // Without a Faelligkeit column the current time is used; an unreadable value takes the
            // default passed to Get.
            DateTime Faelligkeit = DateTime.Now;
            if (r.ContainsColumns("Faelligkeit"))
            {
                Faelligkeit = r.Get("Faelligkeit", new DateTime(1900, 1, 1));
            }

            // Without a Beginn column the start equals the due date, so the age rule picks
            // ProvKleinerGleich.
            DateTime Beginn = Faelligkeit;
            if (r.ContainsColumns("Beginn"))
            {
                Beginn = r.Get("Beginn", new DateTime(1900, 1, 1));
            }

            if (ImportProvision == ProvisionsVerhalten.Ueberschreiben)
            {
                // Ueberschreiben ignores the file's PROVART. Example: a due date 11 months after
                // the start gives ProvKleinerGleich; 12 months or more gives ProvGroesser.
                return Faelligkeit < Beginn.AddMonths(12) ? ProvKleinerGleich : ProvGroesser;
            }

            string provart = null;
            if (!string.IsNullOrEmpty(r.Get("PROVART", "")))
            {
                // The mapping key is the Extranet mandant, the concrete class name and the
                // lower-cased code; the result may be null.
                provart = mpa.FindMapping(ExtranetMandantenID, GetImportKlassenName(), r.Get("PROVART", "").ToLowerInvariant());
            }

            // Under Fehlt the age rule only fills in when no mapping was found. Otherwise the
            // mapped value, possibly null, is returned, and ErkenneVertragUndProvisionsart logs a
            // null as an error.
            return ImportProvision == ProvisionsVerhalten.Fehlt && string.IsNullOrEmpty(provart) ? Faelligkeit < Beginn.AddMonths(12) ? ProvKleinerGleich : ProvGroesser : provart;
        }

        /// <summary>
        /// Liest den Klassennamen aus (einfacher zum umstellen später)
        /// </summary>
        /// <returns></returns>
        private string GetImportKlassenName()
        {
            // GetType gives the concrete subclass, so each import class has its own mapping.
            return GetType().Name;
        }

        #endregion

        #region Eigene Mandanten, Pfade

        /// <summary>
        /// Ermittelt alle eigenen Mandanten
        /// </summary>
        private IEnumerable<Mandant> EigeneMandanten
        {
            get
            {
                // Loaded on first use and kept for the instance.
                if (this._EigeneMandanten == null)
                {
                    this._EigeneMandanten = Mandant.EigeneMandanten(ExtranetMandantenID);
                }

                return this._EigeneMandanten;
            }
        }

        private DataTable Provisionsformeln
        {
            get
            {
                // Loaded on first use; CreateFreigabe only counts matches in it.
                return _Provisionsformeln ?? (_Provisionsformeln = GetProvisionsformeln());
            }
        }

        /// <summary>
        /// Lädt alle zeitlich passenden Provisionsformeln
        /// </summary>
        /// <returns></returns>
        private DataTable GetProvisionsformeln()
        {
            // Only formulas valid at the database's current time with both input and output set.
            string sqlFormeln = "SELECT pf.Produkte, pf.provisionsart, pf.Mandanten FROM Provisionsformel AS pf WHERE GETDATE() BETWEEN pf.beginn AND pf.ende AND pf.eingang IS NOT NULL AND pf.ausgang IS NOT NULL";
            using (DbConnection con = ConnectionManager.GetConnection())
            {
                return con.Fill(sqlFormeln);
            }
        }

        /// <summary>
        /// Ermittelt die nächste Abrechnungsnummer für einen Mandanten
        /// </summary>
        /// <param name="MandantenID"></param>
        /// <returns></returns>
        private int NaechsteAbrechnungsnummer(decimal MandantenID)
        {
            // Gives 1 for a mandant without settlements; the number is only read, not reserved.
            string strSQL = "SELECT CONVERT(INT, ISNULL(MAX(Nummer), 0)+1) FROM Provisionsabrechnung WHERE Mandanten=@MandantenID";

            using (DbConnection con = ConnectionManager.GetConnection())
            {
                return (int)con.Execute(strSQL, "@MandantenID", MandantenID);
            }
        }

        /// <summary>
        /// Ermittelt die max. Provision pro Einheit
        /// </summary>
        /// <param name="MandantenID">Der Mandant</param>
        /// <returns></returns>
        private decimal BestimmeProvFaktor(decimal MandantenID)
        {
            // 20 is passed as Retrieve's fallback.
            string strSQL = "SELECT MaxProvProEH FROM Mandanten WHERE ID=@MID";

            using (DbConnection con = ConnectionManager.GetConnection())
            {
                return con.Retrieve(strSQL, 20m, "@MID", MandantenID);
            }
        }

        #endregion

        #region Mandanten, Provisionsarten

        /// <summary>
        /// Ermittelt die StornoProzente
        /// </summary>
        /// <param name="freigabeID"></param>
        /// <param name="eingang"></param>
        /// <returns></returns>
        private decimal GetStProz(decimal freigabeID, decimal eingang)
        {
            string strSQL = "SELECT IsNull(Istbetrag, -1) FROM Provisionseingang WHERE ID=@FID";
            using (DbConnection con = ConnectionManager.GetConnection())
            {
                // Example: eingang -50 against an Istbetrag of 200 gives 25. A NULL Istbetrag is
                // read as -1, giving 100 × eingang. Eingang is also Retrieve's fallback, which
                // would give -100, and an Istbetrag of 0 throws.
                return (100 * eingang / con.Retrieve(strSQL, eingang, "@FID", freigabeID)) * -1;
            }
        }

        #endregion

        #region Logging

        /// <summary>
        /// Fügt einen Log hinzu
        /// </summary>
        /// <param name="LogFile"></param>
        /// <param name="Nachricht"></param>
        private void AppendLog(string LogFile, string Nachricht)
        {
            // Doubles quotes and wraps each semicolon-separated field in quotes: a;b"c becomes
            // "a";"b""c".
            Nachricht = Nachricht.Replace("\"", "\"\"");
            Nachricht = "\"" + Nachricht.Replace(";", "\";\"") + "\"";
            // A racing TryAdd keeps the first list, so both threads then use the same one. The
            // lock is needed because parallel CreateFreigabe calls append to the same List.
            if (!Logs.ContainsKey(LogFile))
            {
                Logs.TryAdd(LogFile, new List<string>());
            }

            lock (Logs[LogFile])
            {
                Logs[LogFile].Add(Nachricht);
            }
        }

        /// <summary>
        /// Schreibt alle Logs auf die Platte
        /// </summary>
        private void WriteLogToDisk()
        {
            foreach (KeyValuePair<string, List<string>> item in Logs)
            {
                // One file per log name, e.g. <protocol>_Fehlerlog.csv. AppendAllLines adds to an
                // existing file, and the in-memory lists are not cleared.
                string path = Protokollpfad + this.Protokollname + "_" + item.Key + ".csv";
                File.AppendAllLines(path, item.Value);
            }
        }

        /// <summary>
        /// Loggt einen erfolgreichen Vorgang
        /// </summary>
        /// <param name="Nachricht"></param>
        private void Erfolg(string Nachricht)
        {
            this.AppendLog("Erfolgslog", Nachricht);
        }

        /// <summary>
        /// Add an entry to the error log
        /// </summary>
        /// <param name="Nachricht">Die Fehlernaschricht</param>
        /// <param name="r">A row to find additional data (will overwrite $Nachricht)</param>
        public virtual void Fehler(string Nachricht, DataRow r)
        {
            // Hook for subclasses that want the row; the base ignores it. Messages that call the
            // one-argument overload directly bypass the hook.
            this.Fehler(Nachricht);
        }

        /// <summary>
        /// Add an entry to the error log
        /// </summary>
        /// <param name="Nachricht">Die Fehlernaschricht</param>
        public void Fehler(string Nachricht)
        {
            this.AppendLog("Fehlerlog", Nachricht);
        }

        #endregion

        #region Datei-Preparing

        /// <summary>
        /// Fügt eine Zeile an den Anfang der Datei
        /// </summary>
        /// <param name="Source">Die Datei die bearbeitet werden soll</param>
        /// <param name="Encoding">Das Encoding der Datei</param>
        /// <param name="Zeile">Die hizuzufügende Zeile</param>
        protected static void AddDummyHeaderZeile(string Source, Encoding Encoding, string Zeile)
        {
            if (!File.Exists(Source))
            {
                throw new ProvImportoException("Keine vorhandene Datei angegeben!");
            }

            if (string.IsNullOrEmpty(Zeile))
            {
                throw new ProvImportoException("Es muss mindestens eine Zeile hinzugefügt werden!");
            }

            // The whole file is read before it is deleted and rewritten with the new line first.
            string[] Zeilen = File.ReadAllLines(Source, Encoding);
            File.Delete(Source);

            File.AppendAllLines(Source, new[] { Zeile }, Encoding);

            File.AppendAllLines(Source, Zeilen, Encoding);
        }

        /// <summary>
        /// Fügt am Ende der ersten Zeile ein Semikolon an
        /// </summary>
        /// <param name="Source">Die Datei die bearbeitet werden soll</param>
        /// <param name="Encoding">Das Encoding der Datei</param>
        protected static void AddSemikolonFirstRow(string Source, Encoding Encoding)
        {
            if (!File.Exists(Source))
            {
                throw new ProvImportoException("Keine vorhandene Datei angegeben!");
            }

            // An empty file stays empty but is still rewritten.
            List<string> Zeilen = File.ReadAllLines(Source, Encoding).ToList();
            if (Zeilen.Count > 0)
            {
                Zeilen[0] += ";";
            }

            File.Delete(Source);
            File.AppendAllLines(Source, Zeilen, Encoding);
        }

        /// <summary>
        /// Removes custom numbers of rows from the top of the data table
        /// </summary>
        /// <param name="dt">The data table to modify</param>
        /// <param name="n">The number of rows to remove</param>
        /// <param name="removeLast">Optional variable default: false. When true preserves rows from the top of the datatable</param>
        public void RemoveRows(DataTable dt, int n, bool removeLast = false)
        {
            // n ≤ 0 removes nothing, and the loop stops when the table is empty. Example: n = 2 on
            // five rows removes rows 0 and 1, or rows 4 and 3 with removeLast.
            while (n-- > 0 && dt.Rows.Count > 0)
            {
                dt.Rows.RemoveAt(removeLast ? dt.Rows.Count - 1 : 0);
            }
        }

        /// <summary>
        /// Entfernt eine Zeile
        /// </summary>
        /// <param name="source">Die Datei die bearbeitet werden soll</param>
        /// <param name="encoding">Das Encoding der Datei</param>
        /// <param name="i">Die zu entfernende Zeilennummer</param>
        protected static void RemoveRow(string source, Encoding encoding, int i)
        {
            if (!File.Exists(source))
            {
                throw new ProvImportoException("Keine vorhandene Datei angegeben!");
            }

            List<string> strings = File.ReadAllLines(source, encoding).ToList();
            // i is 1-based; an out-of-range value leaves the content unchanged, though the file is
            // still rewritten.
            if (i >= 1 && strings.Count >= i)
            {
                strings.RemoveAt(i - 1);
            }

            File.Delete(source);
            File.AppendAllLines(source, strings, encoding);
        }

        /// <summary>
        /// Removes a row from the top of a file
        /// </summary>
        /// <param name="Source">The file to modify</param>
        /// <param name="Encoding">The encoding of the file</param>
        protected static void RemoveFirstRow(string Source, Encoding Encoding)
        {
            if (!File.Exists(Source))
            {
                throw new ProvImportoException("Keine vorhandene Datei angegeben!");
            }

            List<string> Zeilen = File.ReadAllLines(Source, Encoding).ToList();
            // An empty file is rewritten empty without error.
            if (Zeilen.Count > 0)
            {
                Zeilen.RemoveAt(0);
            }

            File.Delete(Source);
            File.AppendAllLines(Source, Zeilen, Encoding);
        }

        /// <summary>
        /// Removes a row from the bottom of a file
        /// </summary>
        /// <param name="Source">The file to modify</param>
        /// <param name="Encoding">The encoding of the file</param>
        protected static void RemoveLastRow(string Source, Encoding Encoding)
        {
            if (!File.Exists(Source))
            {
                throw new ProvImportoException("Keine vorhandene Datei angegeben!");
            }

            List<string> Zeilen = File.ReadAllLines(Source, Encoding).ToList();
            // An empty file is rewritten empty without error.
            if (Zeilen.Count > 0)
            {
                Zeilen.RemoveAt(Zeilen.Count - 1);
            }

            File.Delete(Source);
            File.AppendAllLines(Source, Zeilen, Encoding);
        }

        /// <summary>
        /// Appends a number of custom columns to the end of the file
        /// </summary>
        /// <param name="source">The source file to modify</param>
        /// <param name="encoding">The encoding of the file</param>
        /// <param name="columns">The columns to append</param>
        protected static void AddColumns(string source, Encoding encoding, List<string> columns)
        {
            // A null or empty list leaves the file untouched. Example: columns X and Y make the
            // header end in ;X;Y and every other line in ;;, one separator per column.
            if (columns?.Count > 0)
            {
                List<string> Zeilen = File.ReadAllLines(source, encoding).ToList();

                for (int i = 0; i < Zeilen.Count(); i++)
                {
                    if (i == 0)
                    {
                        Zeilen[i] = $"{Zeilen[i]};{columns.Concatenate(";")}";
                    }
                    else
                    {
                        columns.ForEach(z => Zeilen[i] += ";");
                    }
                }

                File.Delete(source);
                File.AppendAllLines(source, Zeilen, encoding);
            }
        }

        #endregion

        #region Daten preparieren & Normalisieren

        /// <summary>
        /// Normalisiert die Daten
        /// </summary>
        /// <param name="dt"></param>
        protected virtual void Normalize(DataTable dt)
        {
            // More mapping keys than file columns cannot fit, so the file is rejected early. Each
            // key must then exist as a column and is renamed to its value.
            if (FelderMapping.Keys.Count > dt.Columns.Count)
            {
                throw new ProvImportoException("Die ausgewählte Datei passt nicht zum Typ der Datei. Prüfen Sie bitte Ihre Auswahl.");
            }

            if (FelderMapping == null)
            {
                throw new ProvImportoException("Es wurde kein Feldermapping angegeben!");
            }

            foreach (KeyValuePair<string, string> item in FelderMapping)
            {
                if (dt.Columns.Contains(item.Key))
                {
                    dt.Columns[item.Key].ColumnName = item.Value;
                }
                else
                {
                    throw new ProvImportoException("Die ausgewählte Datei passt nicht zum Typ der Datei. Prüfen Sie bitte Ihre Auswahl.");
                }
            }

            // Runs after renaming, so the normalisers see the mapped column names.
            IndividuellNormalize?.ForEach(v => _IndividuellNormalize[v].Invoke(dt));

            if (dt.Columns.Contains("Produkt"))
            {
                dt.Columns["Produkt"].ColumnName = "Produkt1";
            }

            // Rows with a blank PoliceNr are dropped, which requires a PoliceNr column after
            // mapping.
            dt.RemoveRows(r => "".Equals(r["PoliceNr"].ToString().Trim()));
        }

        private static void RemoveLeadingZerosVsNr(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                // Example: 000123 becomes 123. An all-zero number becomes empty, and the row is
                // then dropped by Normalize.
                row["PoliceNr"] = row["PoliceNr"].ToString().TrimStart('0');
            }
        }

        private static void LTrimFirstMinusVsNr(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                string PoliceNr = row["PoliceNr"].ToString();
                // Only the first minus counts: AB-12-3 becomes 12-3, and values without a minus
                // stay as they are.
                int pos = PoliceNr.IndexOf('-');
                if (pos != -1)
                {
                    row["PoliceNr"] = PoliceNr.Substring(pos + 1, PoliceNr.Length - pos - 1);
                }
            }
        }

        private static void RoundDown(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                string netto = row["Netto"].ToString();
                if (!string.IsNullOrEmpty(netto) && decimal.TryParse(netto, out decimal result))
                {
                    // Parses with the current culture and truncates toward negative infinity at
                    // two places: 12.349 becomes 12.34, -1.231 becomes -1.24. Unparsable values
                    // stay as they are.
                    row["Netto"] = Math.Floor(result * 100) / 100;
                }
            }
        }

        /// <summary>
        /// Normalisiert die Provisionsdaten (z.B. Währungen, Dateinamen)
        /// </summary>
        /// <param name="dt"></param>
        protected virtual void NormalizeProv(DataTable dt)
        {
        }

        /// <summary>
        /// Hook for PrepareVertrag, run after Prepare and before grouping; empty in the base.
        /// </summary>
        protected virtual void NormalizeVertrag(DataTable dt)
        {
        }

        /// <summary>
        /// Basisroutine: Bereitet die Daten für den Import vor, korrigiert das Encoding
        /// </summary>
        protected virtual void PrepareInput()
        {
            if (!File.Exists(Source))
            {
                throw new ProvImportoException("Keine vorhandene Datei angegeben!");
            }

            // The file must have at least one line.
            string[] allLines = File.ReadAllLines(Source, Encoding);
            if (allLines.Length == 0)
            {
                throw new ProvImportoException("Die ausgewählte Datei enthält keine Zeilen.");
            }

            // A Windows-1252 file is rewritten as UTF-8 and Encoding is switched, so every later
            // read of Source uses UTF-8; SourceOriginal keeps the original bytes.
            if (Encoding.Equals(Encoding.GetEncoding(1252)))
            {
                // es wird ein Encoding nach UTF-8 geändert, aber bei den Import-CSV-Dateien but nur Umlaute. Die können 1to1 gemappt werden aus Windows-1252.
                // Die Datei kann einfach überschrieben werden.
                Encoding = Encoding.UTF8;
                File.WriteAllLines(Source, allLines, Encoding);
            }
        }

        /// <summary>
        /// Gibt eine Instanz des Vertragsmanagers zurück
        /// </summary>
        /// <returns></returns>
        public virtual VertraegeManager GetVertraegeManager()
        {
            // Overridable so an import can supply its own contract lookup.
            return new VertraegeManager();
        }

        /// <summary>
        /// Import für alle Klassen (Basisroutine)
        /// </summary>
        private void Prepare()
        {
            this.PrepareInput();

            // Reads Source with ; as separator and the possibly switched encoding.
            this.dtImport = ImportCsv.ToDataTable(this.Source, ";", this.Encoding);

            this.Normalize(this.dtImport);

            if (!this.dtImport.Columns.Contains("PROVART"))
            {
                this.dtImport.Columns.Add("PROVART", typeof(string));
            }

            // Holds the matched contract object per row, so the mapped input must not already
            // contain a column named Vertrag.
            this.dtImport.Columns.Add("Vertrag", typeof(Vertrag));
        }

        /// <summary>
        /// Liefert einen inizialisierten Konverter
        /// </summary>
        /// <returns></returns>
        private static Konverter GetKonverter()
        {
            if (ProvImporto._Konverter == null)
            {
                using (DbConnection con = ConnectionManager.GetConnection())
                {
                    // Configured once per process and shared by all instances through the static
                    // field.
                    _Konverter = Konverter.Konfiguriere(con, Konverter.Bereich.Geldkonto);
                }
            }

            return ProvImporto._Konverter;
        }

        /// <summary>
        /// Prepariert die Daten für die Verarbeitung
        /// </summary>
        public virtual void PrepareProv()
        {
            this.Prepare();
            NormalizeProv(this.dtImport);

            if (!string.IsNullOrWhiteSpace(BafinNr))
            {
                foreach (DataRow row in this.dtImport.Rows)
                {
                    // Only with a Bafin number: each PoliceNr is converted for import using the
                    // Extranet mandant and that number, before contracts are matched.
                    row["PoliceNr"] = GetKonverter().Konvertiere(row["PoliceNr"].ToString(), ExtranetMandantenID, BafinNr, null, Umwandlung.Import);
                }
            }

            this.m = this.GetVertraegeManager();
            List<Action<DataTable>> alnolinNormalisierungen = IndividuellAlnolinNormalize?.Select(v => _IndividuellAlnolinNormalize[v]).ToList();
            // Loads the mandant's contracts with the chosen contract-side normalisers; an unknown
            // name makes the Select above throw.
            this.m.LoadVertraege(ExtranetMandantenID, alnolinNormalisierungen);
            // Matching runs before grouping, so PROVART already holds the final art.
            // GetGroupedData then merges rows by PoliceNr, PROVART, Faelligkeit and Beginn, each
            // group is split again by PROVART and Faelligkeit, and Netto is summed per group.
            this.ErkenneVertragUndProvisionsart();
            // Innerhalb einer Gruppe werden Provisionsarten und Fälligkeiten nicht vermischt
            this.dtImport = this.Grouping(() => this.GetGroupedData().SelectMany(g => g.Rows.GroupBy(r => new { A = r["PROVART"], F = r.Table.Columns.Contains("Faelligkeit") ? r["Faelligkeit"] : null })
                .Select(t => new MyGroupedData { Rows = t.ToList(), Netto = t.Sum(z => z.Get<decimal>("Netto")) })));

            // Einträge nicht importieren die kleiner 0,01€ sind (Absolutbetrag)
            for (int i = this.dtImport.Rows.Count - 1; i >= 0; i--)
            {
                DataRow row = this.dtImport.Rows[i];
                Vertrag vertrag = (Vertrag)row["Vertrag"];
                // Runs on the grouped sums, backwards so that RemoveAt skips nothing. Example:
                // 10.00 and -9.995 in one group sum to 0.005 and are dropped. Unrecognised rows
                // were set to 0 before grouping, so a group made only of them is dropped here too.
                if (Math.Abs(row.Get<decimal>("Netto")) < 0.01m)
                {
                    this.Erfolg($"{vertrag?.ID};{vertrag?.Antragsnummer};{row.Get("PoliceNr", "")};Provision unter 0,01€ (Absolutbetrag) wird nicht verarbeitet");
                    this.dtImport.Rows.RemoveAt(i);
                }
            }

            // PrepareStorno numbers the rows before the loop. AddStorno moves each negative row
            // that is not IGNORIEREN to Stornos and removes it from dtImport, hence the backward
            // loop.
            this.PrepareStorno(this.dtImport);
            for (int i = this.dtImport.Rows.Count - 1; i >= 0; i--)
            {
                DataRow r = this.dtImport.Rows[i];
                if (r.Get("Netto", -1m) >= 0 || r.Get<string>("PROVART") == "IGNORIEREN")
                {
                    continue;
                }

                this.AddStorno(r["Vertrag"] as Vertrag, r);
            }
        }

        /// <summary>
        /// Prepariert die Daten für die Vertragssuche
        /// </summary>
        public virtual void PrepareVertrag()
        {
            this.Prepare();
            // No art matching here; rows group by PoliceNr and Beginn before the remote
            // recognition.
            this.NormalizeVertrag(this.dtImport);
            this.dtImport = this.Grouping(this.GetGroupedDataVertrag);
            this.Vertragserkennung();
        }

        /// <summary>
        /// Prävergleicht Verträge und weise zugehörigen Verträgen die Auswertung
        /// </summary>
        private void Vertragserkennung()
        {
            this.RowsErkannt = new ConcurrentDictionary<DataRow, List<Vertrag>>();
            var rows = this.dtImport.Rows.Cast<DataRow>().ToList();
            try
            {
                // First pass with the contract number, up to 12 parallel calls. An exception ends
                // the query and is logged per inner exception; rows left without a hit, whether
                // skipped or not found, go to the second pass.
                rows.AsParallel().WithDegreeOfParallelism(12).ForAll(r => this.AddErkannteVertraege(r, this.ErkenneVertraege(r)));
            }
            catch (AggregateException e)
            {
                this.Fehler(string.Format("Der Aufruf der Vertragserkennung ist für {0} Row(s) gescheitert.", e.InnerExceptions.Count));
                for (int i = 0; i < e.InnerExceptions.Count; i++)
                {
                    this.Fehler(string.Format("Aufruf {0} ist mit folgendem Fehler gescheitert: {1}", i + 1, e.InnerExceptions[i].Message.Replace(";", " ")));
                }
            }

            IEnumerable<DataRow> rows2 = rows.Where(r => !this.RowsErkannt.ContainsKey(r));
            try
            {
                // Second pass without the contract number, so only persons, mandant, start and
                // company are matched.
                rows2.AsParallel().WithDegreeOfParallelism(12).ForAll(r => this.AddErkannteVertraege(r, this.ErkenneVertraege(r, VsnrModus.OhneVsnr)));
            }
            catch (AggregateException e)
            {
                this.Fehler(string.Format("Der Aufruf der Vertragserkennung ist für {0} Row(s) gescheitert.", e.InnerExceptions.Count));
                for (int i = 0; i < e.InnerExceptions.Count; i++)
                {
                    this.Fehler(string.Format("Aufruf {0} ist mit folgendem Fehler gescheitert: {1}", i + 1, e.InnerExceptions[i].Message.Replace(";", " ")));
                }
            }

            foreach (DataRow row in this.dtImport.Rows)
            {
                if (this.RowsErkannt.ContainsKey(row))
                {
                    // Rows without any hit keep an empty Vertrag; otherwise the first contract of
                    // the best-distance bucket is taken.
                    row["Vertrag"] = this.RowsErkannt[row].FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Adds a Vertrag to the dictionary of vertrag found for a row
        /// </summary>
        /// <param name="r">The row</param>
        /// <param name="list">The Vertraege</param>
        private void AddErkannteVertraege(DataRow r, List<Vertrag> list)
        {
            if (null == list || list.Count == 0)
            {
                return;
            }

            // GetOrAdd stores the list when the row is new; when a list already exists, the new
            // hits are appended to it.
            List<Vertrag> ergebnisListe = this.RowsErkannt.GetOrAdd(r, list);

            if (ergebnisListe == list)
            {
                return;
            }

            this.RowsErkannt[r].AddRange(list);
        }

        /// <summary>
        /// Erkennt einen oder mehrere Verträge anhand der gegebenen Basis-Daten
        /// </summary>
        /// <param name="Row"></param>
        /// <param name="VsnrModus"></param>
        /// <returns></returns>
        private List<Vertrag> ErkenneVertraege(DataRow Row, VsnrModus VsnrModus = VsnrModus.MitVsnr)
        {
            // Serialises the query contract; an empty result aborts the row with an exception that
            // Vertragserkennung collects.
            string sSuchvertrag = this.VertragAlsXml(this.CreateQBE(Row, VsnrModus));

            if (string.IsNullOrEmpty(sSuchvertrag))
            {
                throw new Exception("Keine Daten für den Aufruf der Erkennung angegeben.");
            }

            // vertrag für die Debugausgabe auch lokal schreiben
            File.WriteAllText($"QBE_{DateTime.Now:yyyyMMdd_HHmm}_{Guid.NewGuid()}.xml", sSuchvertrag);

            string sAntwort;
            try
            {
                WebClientEx wcEx = GetWebClient();
                // Posts the query to the recognition service; transport errors are rethrown as
                // plain exceptions carrying the message.
                sAntwort = wcEx.UploadString(AdresseErkennung + "?k=1", sSuchvertrag);
            }
            catch (ArgumentNullException e)
            {
                throw new Exception("Aufruf der Erkennung ist mit folgendem Fehler gescheitert: " + e.Message);
            }
            catch (WebException e)
            {
                throw new Exception("Aufruf der Erkennung ist mit folgendem Fehler gescheitert: " + e.Message);
            }

            return this.GetErkannteVertraege(sAntwort);
        }

        private static WebClientEx GetWebClient()
        {
            var wcEx = new WebClientEx();
            wcEx.Encoding = Encoding.UTF8;
            wcEx.Headers.Add(HttpRequestHeader.ContentType, "text/xml");
            wcEx.Headers.Add(HttpRequestHeader.ContentEncoding, "utf-8");
            wcEx.Headers.Add(HttpRequestHeader.Accept, "text/xml");
            wcEx.Headers.Add(HttpRequestHeader.AcceptEncoding, "utf-8");
            wcEx.Headers.Add(HttpRequestHeader.AcceptCharset, "utf-8");
            // A new client per call, with UTF-8 XML headers and a 12-hour timeout per request.
            wcEx.TimeOut = (int)TimeSpan.FromHours(12).TotalMilliseconds; // 12h
            wcEx.UseTimeOut = true;
            return wcEx;
        }

        /// <summary>
        /// Wandelt den gegebenen Vertrag in einen XML-String um
        /// </summary>
        /// <param name="vertrag">Der Suchvertrag</param>
        /// <returns></returns>
        private string VertragAlsXml(Erkennung.Vertraege.Vertrag vertrag)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                using (StreamReader reader = new StreamReader(ms, Encoding.UTF8))
                {
                    // VpVertrag is registered as an extra type, so the derived query contract
                    // serialises. The stream is rewound before reading it back as UTF-8, the
                    // serializer's default for streams.
                    xmlsVertrag.Serialize(ms, vertrag);

                    ms.Seek(0, SeekOrigin.Begin);

                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                throw new Exception("Fehler beim überführen des Transfers in einen Suchvertrag - Fehler CreateQBE: " + e.Message);
            }
        }

        /// <summary>
        /// Zerteilt die Server-Antwort in eine List<Vertrag> mit Ergebnissen
        /// </summary>
        /// <param name="Antwort"></param>
        /// <returns></returns>
        private List<Vertrag> GetErkannteVertraege(string Antwort)
        {
            if (string.IsNullOrEmpty(Antwort))
            {
                return new List<Vertrag>();
            }

            List<Vertrag> vertraege = new List<Vertrag>();

            MemoryStream ms = new MemoryStream();
            StreamWriter writer = new StreamWriter(ms, Encoding.UTF8);
            writer.Write(Antwort);
            writer.Flush();

            ms.Seek(0, SeekOrigin.Begin);

            // The answer is a data-contract array of results whose Found holds the contract.
            SimilaritySearch.Result[] results = (SimilaritySearch.Result[])dcsResults.ReadObject(ms);

            Dictionary<double, List<Erkennung.Vertraege.Vertrag>> foundVertraege = new Dictionary<double, List<Erkennung.Vertraege.Vertrag>>();

            if (results != null)
            {
                foreach (SimilaritySearch.Result r in results)
                {
                    // Hits are bucketed by distance rounded to two decimals, keeping only own
                    // mandants and the importer's Bafin number.
                    double d = Math.Round(r.Dist, 2);

                    if (EigeneMandanten.Any(m => m.ID == ((Erkennung.Vertraege.Vertrag)r.Found).Mandant.Value) && ((Erkennung.Vertraege.Vertrag)r.Found).Gesellschaft.Bafin == BafinNr)
                    {
                        if (!foundVertraege.ContainsKey(d))
                        {
                            foundVertraege.Add(d, new List<Erkennung.Vertraege.Vertrag>());
                        }

                        foundVertraege[d].Add((Erkennung.Vertraege.Vertrag)r.Found);
                    }
                }
            }

            // filter results
            if (foundVertraege.Count(z => true) > 0)
            {
                // Only the closest bucket counts, and only within SearchDist. Example: distances
                // 0.123, 0.118 and 0.5 with SearchDist 0.2 give one bucket 0.12 holding the first
                // two, and both are returned.
                double? min = foundVertraege.Keys.Min();
                if (min <= SearchDist)
                {
                    vertraege = Vertrag.TransferVertrag(foundVertraege[(double)min], (double)min);
                }
            }

            return vertraege;
        }

        /// <summary>
        /// Legt einen Suchvertrag aus dem übergegebenen DataRow an
        /// </summary>
        /// <param name="row"></param>
        /// <param name="VsnrModus"></param>
        /// <returns></returns>
        private Erkennung.Vertraege.Vertrag CreateQBE(DataRow row, VsnrModus VsnrModus = VsnrModus.MitVsnr)
        {
            VpVertrag v = new VpVertrag();
            switch (VsnrModus)
            {
                case VsnrModus.OhneVsnr:
                    v.Policenummer = null;
                    break;
                case VsnrModus.MitVsnr:
                    v.Policenummer = row["PoliceNr"].ToString();
                    break;
            }

            // The mandant is only set when exactly one own mandant exists; otherwise it is left
            // unset.
            if (EigeneMandanten.Count() == 1)
            {
                v.Mandant = EigeneMandanten.First().ID;
            }

            if (row.ContainsColumns("Beginn"))
            {
                v.Beginn = row.Get("Beginn", (DateTime?)null);
            }

            string nachname = null;
            string vorname = null;
            string plz = null;
            DateTime? Geburtsdatum = null;

            // Separate name and first-name columns are used as they are; a single name column is
            // split by Format.SplitName.
            if (row.ContainsColumns("VN_Name") && row.ContainsColumns("VN_Vorname"))
            {
                nachname = row["VN_Name"].ToString();
                vorname = row["VN_Vorname"].ToString();
            }
            else if (row.ContainsColumns("VN_Name"))
            {
                Format.PersData nameVn = Format.SplitName(row["VN_Name"].ToString());
                nachname = nameVn.Nachname;
                vorname = nameVn.Vorname;
            }

            if (row.ContainsColumns("VN_Plz"))
            {
                plz = row["VN_Plz"].ToString();
            }

            if (row.ContainsColumns("VN_Geburtstag"))
            {
                Geburtsdatum = row.Get<DateTime?>("VN_Geburtstag");
            }

            string nachnameVp = null;
            string vornameVp = null;
            string plzVp = null;
            DateTime? GeburtsdatumVp = null;

            if (row.ContainsColumns("VP_Name") && row.ContainsColumns("VP_Vorname"))
            {
                nachnameVp = row["VP_Name"].ToString();
                vornameVp = row["VP_Vorname"].ToString();
            }
            else if (row.ContainsColumns("VP_Name"))
            {
                Format.PersData nameVp = Format.SplitName(row["VP_Name"].ToString());
                nachnameVp = nameVp.Nachname;
                vornameVp = nameVp.Vorname;
            }

            if (row.ContainsColumns("VP_Plz"))
            {
                plzVp = row["VP_Plz"].ToString();
            }

            if (row.ContainsColumns("VP_Geburtstag"))
            {
                GeburtsdatumVp = row.Get<DateTime?>("VP_Geburtstag");
            }

            v.VN = new Person(vorname, nachname, Geburtsdatum, plz);
            v.VP = new Person(vornameVp, nachnameVp, GeburtsdatumVp, plzVp);
            // The company is described only by the Bafin number.
            v.Gesellschaft = new SGesellschaft(null, this.BafinNr, null);

            return v;
        }

        /// <summary>
        /// Gruppiert die Daten
        /// </summary>
        /// <param name="getGroupedData">Die gruppierten Daten</param>
        /// <returns></returns>
        private DataTable Grouping(Func<IEnumerable<MyGroupedData>> getGroupedData)
        {
            // Each group becomes one row of a structural clone of dtImport.
            IEnumerable<MyGroupedData> grouped = getGroupedData();
            string delimiter = "[,]";
            DataTable dtNew = this.dtImport.Clone();
            foreach (MyGroupedData groupedData in grouped)
            {
                object[] newDataRow = new object[dtNew.Columns.Count];
                foreach (DataRow r in groupedData.Rows)
                {
                    foreach (DataColumn column in dtNew.Columns)
                    {
                        switch (column.ColumnName)
                        {
                            case "Vertrag":
                                // Vertrag comes from the last row of the group, and Netto is the
                                // group sum.
                                newDataRow[column.Ordinal] = r["Vertrag"];
                                continue;
                            case "Netto":
                                newDataRow[column.Ordinal] = groupedData.Netto;
                                continue;
                        }

                        // Other values are collected with a delimiter that the split below removes
                        // again.
                        newDataRow[column.Ordinal] = newDataRow[column.Ordinal] + r[column.ColumnName].ToString() + delimiter;
                    }
                }

                dtNew.LoadDataRow(newDataRow, LoadOption.OverwriteChanges);
            }

            foreach (DataRow r in dtNew.Rows)
            {
                foreach (DataColumn column in dtNew.Columns)
                {
                    if (!"Vertrag Netto".Contains(column.ColumnName))
                    {
                        // Empty entries vanish and duplicates collapse: values A, A, B become A,
                        // B. The check is a substring test on the string Vertrag Netto, so those
                        // two columns keep their values.
                        r[column.ColumnName] = r[column.ColumnName].ToString().Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries).Distinct().Concatenate(", ");
                    }
                }
            }

            return dtNew;
        }

        /// <summary>
        /// Ermittelt für die gegebenen Daten den zugehörigen Vertrag
        /// </summary>
        private void ErkenneVertragUndProvisionsart()
        {
            List<string> Fehler = new List<string>();

            foreach (DataRow r in this.dtImport.Rows)
            {
                Vertrag v = this.CreateVertrag();
                v.Load(r);

                // The manager decides the match and its quality; the contract is stored even when
                // the match is weak.
                this.m.Erkennen(v, ImportVertragsstatus);

                r["Vertrag"] = v;
                // Above 0.9 the match counts. A missing art is logged and marked for removal by
                // PoliceNr plus PROVART, which removes every row with that pair.
                if (v.Erkennung > 0.9)
                {
                    string art = this.ErkenneProvisionsart(r);
                    if (null == art)
                    {
                        Fehler.Add(r["PoliceNr"].ToString() + r["PROVART"].ToString());
                        this.Fehler($"{v.ID};{v.Antragsnummer};{r["Netto"]};{v.Policenummer};Provisionsart '{r["PROVART"]}' konnte nicht ermittelt werden.", r);
                    }
                    else
                    {
                        r["PROVART"] = art;
                    }
                }
                else
                {
                    this.Fehler($";;{r["Netto"]};{r["PoliceNr"]};Ein Vertrag {(this.ImportVertragsstatus != VertraegeManager.VertragsstatusVerhalten.Ignorieren ? $"mit Status {VertraegeManager.BeschreibungVertragsstatusVerhalten[this.ImportVertragsstatus]} " : "")}konnte nicht erkannt werden", r);
                    // Unrecognised rows keep their place but get Netto 0, so the near-zero filter
                    // in PrepareProv drops them.
                    r["Netto"] = 0;
                }
            }

            this.dtImport.RemoveRows(row => Fehler.Contains(row["PoliceNr"].ToString() + row["PROVART"].ToString()));
        }

        protected virtual IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Requires both Faelligkeit and Beginn columns; rows that differ in any of the four
            // values stay apart.
            IEnumerable<MyGroupedData> grouped = this.dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"], Faelligkeit = r["Faelligkeit"], Beginn = r["Beginn"] })
                .Select(g => new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
            return grouped;
        }

        protected virtual IEnumerable<MyGroupedData> GetGroupedDataVertrag()
        {
            // Beginn is optional here; without the column, rows group by PoliceNr alone.
            IEnumerable<MyGroupedData> grouped = this.dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], Beginn = r.Table.Columns.Contains("Beginn") ? r["Beginn"] : null })
                .Select(g => new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
            return grouped;
        }

        /// <summary>
        /// Liefert einen vorkonfigurierten Vertrag
        /// </summary>
        /// <returns></returns>
        public virtual Vertrag CreateVertrag()
        {
            // Overridable so an import can preconfigure the contract before Load.
            return new Vertrag();
        }

        /// <summary>
        /// Berechnet die eindeutige Dateinummer für den nächsten Import
        /// </summary>
        /// <returns></returns>
        private string GetUniqueFilenameID()
        {
            int iDB = 1;
            int iLW = -1;

            string sqlMin = "SELECT MIN(pe.Auftrag) FROM Provisionseingang AS pe";

            // Datenbank
            using (DbConnection con = ConnectionManager.GetConnection())
            {
                object min = con.ExecuteEx(sqlMin);
                // Orders are stored as negative protocol numbers, so the smallest value marks the
                // highest number. An empty table gives -1.
                iLW = min is DBNull ? -1 : Convert.ToInt32(min);
            }
            // -57 becomes 57; DBNull or a non-negative minimum becomes 1.
            iLW = iLW > -1 ? 1 : iLW * -1;

            // Festplatte
            if (Directory.Exists(BasisPfad))
            {
                string[] Dateien = Directory.GetFiles(BasisPfad, "*.csv", SearchOption.AllDirectories);
                iDB = GetMaxNrHDD(ref Dateien);
            }

            // Example: 57 from the database and files up to 60 give 61; a tie gives the same
            // result either way.
            return iLW > iDB ? (iLW + 1).ToString() : (iDB + 1).ToString();
        }

        /// <summary>
        /// Liest die nächste Nummer aus den Datei-Namen aus
        /// </summary>
        /// <param name="Dateien"></param>
        /// <returns></returns>
        private int GetMaxNrHDD(ref string[] Dateien)
        {
            List<int> iDatei = new List<int>();
            foreach (string s in Dateien)
            {
                // Files with an underscore are protocol copies. All other *.csv names below
                // BasisPfad must be purely numeric, or Convert.ToInt32 throws.
                if (!Path.GetFileName(s).Contains("_"))
                {
                    // Provisionsfreigabekopien enthalten ein "_"
                    iDatei.Add(Convert.ToInt32(Path.GetFileNameWithoutExtension(s)));
                }
            }

            // 1 when no numbered file exists.
            return iDatei.Count > 0 ? iDatei.Max() : 1;
        }

        public virtual void Start(Verarbeitung Modus)
        {
            // The matching Prepare method must have run for the chosen mode.
            switch (Modus)
            {
                case Verarbeitung.Provimport:
                    this.StartProv();
                    break;
                case Verarbeitung.Vertragsabgleich:
                    this.StartVertrag();
                    break;
            }
        }

        protected virtual void StartVertrag()
        {
            // Writes missing contract numbers back before the export.
            this.VsNrErgaenzen();
            string exportdatei = Path.GetFileNameWithoutExtension(this.SourceOriginal);

            /* Die Importdaten werden mit den erkannten Verträgen (Spalte Vertrag) als Ergebnis des Imports in eine XML-Datei geschrieben. */
            this.dtImport.TableName = "Ergebnis";
            // The XML holds the rows with their Vertrag column and the schema. The file is named
            // from the Extranet mandant, GesellschaftID and the temp file's name.
            this.dtImport.WriteXml(string.Format("{0}\\{1}_{2}_{3}.xml", this.BasisPfad, this.ExtranetMandantenID, this.GesellschaftID, exportdatei), XmlWriteMode.WriteSchema);

            // Datensätze werden (nach dem Export in die XML-Datei) nicht mehr benötigt
            this.dtImport.Dispose();
        }

        /// <summary>
        /// Ergänzt die VsNr, bei Vorgängen ohne VsNr zum Erkennungsvorgang
        /// </summary>
        private void VsNrErgaenzen()
        {
            // Only matched contracts without a stored Policenummer. Each gets the PoliceNr of its
            // row, one UPDATE per row on a shared connection.
            List<DataRow> rows = this.dtImport.Select().Where(r => (r["Vertrag"] as Vertrag) != null && string.IsNullOrEmpty((r["Vertrag"] as Vertrag).Policenummer)).ToList();

            using (DbConnection con = ConnectionManager.GetConnection())
            {
                foreach (DataRow row in rows)
                {
                    con.ExecuteEx("UPDATE Vertraege SET Policenummer = @Policenummer WHERE ID = @ID;", "@ID", (row["Vertrag"] as Vertrag).ID, "@Policenummer", row["PoliceNr"].ToString());
                }
            }
        }

        /// <summary>
        /// Startet die Provisionimporte, wird überschrieben wenn benötigt
        /// </summary>
        protected virtual void StartProv()
        {
            lock (Semaphoro)
            {
                // Resets the run totals. Under the static lock shared by all instances, it also
                // picks the protocol number and copies the files, so concurrent imports in the
                // process do these steps one after another.
                this.Zaehler = new Dictionary<string, int>();
                this.SumStorno = 0;
                this.SumEingang = 0;

                if (!Directory.Exists(this.Protokollpfad))
                {
                    Directory.CreateDirectory(this.Protokollpfad);
                }

                this.Protokollname = this.GetUniqueFilenameID();

                // Original-Datei
                string ziel = this.Protokollpfad + this.Protokollname + "_Original.csv";
                // _Original keeps the upload as received; the plain .csv holds the preprocessed
                // working file.
                File.Copy(this.SourceOriginal, ziel, true);

                // Datei importieren
                string ziel2 = this.Protokollpfad + this.Protokollname + ".csv";
                File.Copy(this.Source, ziel2, true);

                int i = 1;
                foreach (KeyValuePair<string, string> kvpBegleitdokument in this.Begleitdokumente ?? new Dictionary<string, string>())
                {
                    // Attachments are numbered from 1 in dictionary order and keep their file
                    // name.
                    File.WriteAllBytes($"{this.Protokollpfad}{this.Protokollname}_{i++}_{Path.GetFileName(kvpBegleitdokument.Value)}", File.ReadAllBytes(kvpBegleitdokument.Key));
                }
            }

            this.WriteConfigToDisk();

            // Collects each contract ID once from import and storno rows, so the settlement
            // contracts load in one batch.
            var data = new List<decimal>(this.dtImport.Rows.Count);
            foreach (DataRow r in this.dtImport.Rows)
            {
                // ErkenneVertragUndProvisionsart set a Vertrag on every import row, so v is set
                // here.
                Vertrag v = r["Vertrag"] as Vertrag;
                if (!data.Contains(v.ID))
                {
                    data.Add(v.ID);
                }
            }

            foreach (DataRow r in this.Stornos.Tables["Storno"].Rows)
            {
                Vertrag v = r["Vertrag"] as Vertrag;
                if (!data.Contains(v.ID))
                {
                    data.Add(v.ID);
                }
            }

            if (data.Count > 0)
            {
                this.VertragsCacheAbrechnung = Alnolin.Abrechnung.Business.Vertrag.LadeVertraege(data.ToArray());
            }

            var FreigabenCollectionConcurrentBag = new ConcurrentBag<Freigabe>();

            // Lazy query, enumerated twice: by the parallel loop and by Except at the end. Only
            // matches above 0.9 get releases.
            var row = this.dtImport.Rows.Cast<DataRow>().Select(r => (Vertrag: r["Vertrag"] as Vertrag, RowData: r));
            var rowData = row.Where(i => i.Vertrag.Erkennung > 0.9);
            Parallel.ForEach(rowData, (rd) =>
            {
                try
                {
                    // The order is the protocol number, and decimal.MinValue marks an ordinary
                    // release. Missing Faelligkeit or Wertungssumme take the defaults passed to
                    // Get.
                    Freigabe f = this.CreateFreigabe(rd.Vertrag, Convert.ToInt32(this.Protokollname), rd.RowData.Get<DateTime>("Faelligkeit", new DateTime(1900, 1, 1)), rd.RowData.Get<decimal>("Netto"), rd.RowData.Get("Wertungssumme", (decimal?)null), rd.RowData.Get<string>("PROVART"), decimal.MinValue, null, rd.RowData);
                    if (f != null)
                    {
                        FreigabenCollectionConcurrentBag.Add(f);
                    }
                }
                catch (AbrechnungsException e)
                {
                    // Semicolons and line breaks are stripped so the message stays one CSV record.
                    this.Fehler($"{rd.Vertrag.ID};{rd.Vertrag.Antragsnummer};{rd.RowData["Netto"]};{rd.Vertrag.Policenummer};Es konnte keine Freigabe erstellt werden. ({e.Message.Replace(';', ' ').Replace("\r", "").Replace("\n", "")})", rd.RowData);
                }
                catch (Exception e)
                {
                    this.Fehler($"{rd.Vertrag.ID};{rd.Vertrag.Antragsnummer};{rd.RowData["Netto"]};{rd.Vertrag.Policenummer};Es konnte keine Freigabe erstellt werden. ({e.Message.Replace(';', ' ').Replace("\r", "").Replace("\n", "")})", rd.RowData);
                }
            });

            // Stornos verarbeiten
            Parallel.ForEach(this.Stornos.Tables["Storno"].Rows.Cast<DataRow>(), (s) =>
            {
                Vertrag v = s["Vertrag"] as Vertrag;
                // The candidate marked by SetRelation wins and supplies the release ID and its
                // art. Without one, the StornierteID column is used, or decimal.MinValue when it
                // is empty, which CreateFreigabe then treats as an ordinary release.
                DataRow selected = s.GetChildRows("Storno_Freigaben").SingleOrDefault(z => (bool)z["Selected"]);
                decimal id = s["StornierteID"] != DBNull.Value ? (decimal)s["StornierteID"] : decimal.MinValue;

                try
                {
                    Freigabe f;
                    if (selected == null)
                    {
                        // decimal.Parse on the text uses the current culture.
                        f = this.CreateFreigabe((Vertrag)s["Vertrag"], Convert.ToInt32(this.Protokollname), s.Get<DateTime>("Faelligkeit", new DateTime(1900, 1, 1)), decimal.Parse(s["Netto"].ToString()), s.Get("Wertungssumme", (decimal?)null), s["StornoArt"].ToString(), id, null, s);
                    }
                    else
                    {
                        f = this.CreateFreigabe((Vertrag)s["Vertrag"], Convert.ToInt32(this.Protokollname), s.Get<DateTime>("Faelligkeit", new DateTime(1900, 1, 1)), decimal.Parse(s["Netto"].ToString()), s.Get("Wertungssumme", (decimal?)null), s["StornoArt"].ToString(), (decimal)selected["ID"], selected["Provisionsart"].ToString(), s);
                    }

                    if (f != null)
                    {
                        FreigabenCollectionConcurrentBag.Add(f);
                    }
                }
                catch (AbrechnungsException e)
                {
                    // Here only quotes and semicolons are stripped from the message.
                    this.Fehler($"{v.ID};{v.Antragsnummer};{s["Netto"]};{v.Policenummer};Es konnte keine Freigabe erstellt werden. ({e.Message.Replace('"', ' ').Replace(';', ' ')})", s);
                }
                catch (Exception)
                {
                    this.Fehler($"{v.ID};{v.Antragsnummer};{s["Netto"]};{v.Policenummer};Es konnte keine Freigabe erstellt werden.", s);
                }
            });

            // Gesammelte Freigaben speichern, am Ende der Abarbeitung, aus sicherheitsgründen seriell für ein eindeutiges Error-Handling
            foreach (Freigabe f in FreigabenCollectionConcurrentBag)
            {
                // Saving runs serially with one connection per release; the bag's order is not the
                // row order.
                try
                {
                    using (DbConnection con = ConnectionManager.GetConnection())
                    {
                        f.Speichern(con, this.Username);
                    }

                    if (!this.Zaehler.ContainsKey(f.Provisionsart))
                    {
                        this.Zaehler.Add(f.Provisionsart, 0);
                    }

                    this.Zaehler[f.Provisionsart]++;

                    // Zero counts as storno in the totals.
                    if (f.IstBetrag > 0m)
                    {
                        this.SumEingang += f.IstBetrag;
                    }
                    else
                    {
                        this.SumStorno += f.IstBetrag;
                    }
                }
                catch (AbrechnungsException)
                {
                    // Only AbrechnungsException is caught here; any other exception leaves
                    // StartProv before the logs are written.
                    Alnolin.Abrechnung.Business.Vertrag vertragCache = this.VertragsCacheAbrechnung.FirstOrDefault(v1 => v1.ID == f.VertragsID);
                    this.Fehler($"{vertragCache.ID};{vertragCache.Antragsnummer};{f.IstBetrag};;Es konnte keine Freigabe erstellt werden.");
                }
            }

            foreach (var dt in row.Except(rowData))
            {
                // Rows with a weak match are logged after all releases are saved.
                this.Fehler($";;{dt.RowData["Netto"]};{dt.Vertrag.Policenummer};Vertrag konnte nicht erkannt werden", dt.RowData);
            }

            // Writes all collected logs as CSV files into the protocol folder.
            this.WriteLogToDisk();
        }

        private void WriteConfigToDisk()
        {
            // Records the run settings in <protocol>_Config.txt next to the copied files.
            string path = this.Protokollpfad + this.Protokollname + "_Config.txt";

            // The factor format #,##.0## uses the current culture, and 0.85 prints without a
            // leading zero.
            List<string> Config = new List<string>(4)
            {
                "Mandant: " + (this.FreigabeMandantenID != -1 ? new Mandant(this.FreigabeMandantenID, true).Name : "Vertragsmandanten nutzen"),
                "Abrechnungsnummer: " + (this.AbrNr != -1 ? this.AbrNr.ToString() : ""),
                $"Geldeingangsdatum: {this.Geldeingangsdatum:dd.MM.yyyy}",
                "Provisionsfaktor: " + (this.ProvisionsFaktor != -1 ? this.ProvisionsFaktor.ToString("#,##.0##") : ""),
            };

            if (this.Einheitenverarbeitung == EinheitenModus.Faktor)
            {
                Config.Add("Einheitenmodus: Einheiten mittels Faktor berechnen");
            }

            if (this.Einheitenverarbeitung == EinheitenModus.Formel)
            {
                Config.Add("Einheitenmodus: Einheiten mittels Formel berechnen");
            }

            if (this.Einheitenverarbeitung == EinheitenModus.Vertrag)
            {
                Config.Add("Einheitenmodus: Vertragseinheiten nutzen");
            }

            if (this.ImportProvision == ProvisionsVerhalten.Fehlt)
            {
                Config.Add("Provisionsangaben überschreiben: nur fehlende");
            }

            if (this.ImportProvision == ProvisionsVerhalten.Ueberschreiben)
            {
                Config.Add("Provisionsangaben überschreiben: Immer");
            }

            Config.Add("Junger Vertrag (bis 12 Monate): " + this.ProvKleinerGleich);
            Config.Add("Alter Vertrag: " + this.ProvGroesser);

            Config.Add("Vertragsstatus bei der Erkennung berücksichtigen: " + VertraegeManager.BeschreibungVertragsstatusVerhalten[this.ImportVertragsstatus]);

            Config.Add("Führende Nullen aus der VsNr der CSV-Datei entfernen: " + (this.IndividuellNormalize?.Contains("RemoveLeadingZerosVsNr") == true ? "Ja" : "Nein"));
            Config.Add("Alles links vom ersten Minus (inkl. Minus) aus der VsNr entfernen: " + (this.IndividuellNormalize?.Contains("LTrimFirstMinusVsNr") == true ? "Ja" : "Nein"));
            Config.Add("Grundsätzlich auf zwei Nachkommastellen abrunden: " + (this.IndividuellNormalize?.Contains("RoundDown") == true ? "Ja" : "Nein"));
            Config.Add("Führende Nullen aus der VsNr von Alnolin entfernen: " + (this.IndividuellAlnolinNormalize?.Contains("RemoveLeadingZerosVsNr") == true ? "Ja" : "Nein"));

            // A local instance loaded for this class and mandant, separate from the field used for
            // matching.
            MappingProvArten mpa = new MappingProvArten(this.GetImportKlassenName(), this.ExtranetMandantenID);
            if (mpa.Mapping.Count > 0)
            {
                Config.Add($"Zuordnung der Provisionsarten (Alnolin, Gesellschaft):");
                foreach (KeyValuePair<string, List<string>> item in mpa.Mapping)
                {
                    Config.Add($"{item.Key}: {item.Value.Concatenate(",")}");
                }
            }
            else
            {
                Config.Add("Zuordnung der Provisionsarten: Nicht vorhanden");
            }

            File.AppendAllLines(path, Config, Encoding.UTF8);
        }

        /// <summary>
        /// Liest den Ausgangsfaktor für den angegebene Mandanten aus
        /// </summary>
        /// <param name="MandantenID"></param>
        /// <returns></returns>
        public static double AusgabeFaktor(decimal MandantenID)
        {
            string strSQL = "SELECT m.ProvFaktor FROM Mandanten AS m WHERE m.ID = @MandantenID";
            using (DbConnection con = ConnectionManager.GetConnection())
            {
                object ret = con.Execute(strSQL, "@MandantenID", MandantenID);
                // -1 when the mandant has no row or a NULL factor.
                return ret != DBNull.Value && ret != null ? Convert.ToDouble(ret) : -1d;
            }
        }

        protected void ReplaceTrim(DataTable dt, int Index)
        {
            foreach (DataRow row in dt.Rows)
            {
                // Removes every space in the column, not only at the ends: 12 345 becomes 12345.
                row[Index] = row[Index].ToString().Replace(" ", "");
            }
        }

        /// <summary>
        /// Bereitet die Storno-Namen vor
        /// </summary>
        protected void PrepareStorno(DataTable dtImport)
        {
            this.Stornos = new DataSet();

            DataColumn idCol = dtImport.Columns.Add("import_id", typeof(int));
            for (int i = 0; i < dtImport.Rows.Count; i++)
            {
                // import_id is the row position after grouping and filtering. As primary key it
                // lets SetRelation find the storno by ID.
                dtImport.Rows[i]["import_id"] = i;
            }

            dtImport.PrimaryKey = new[] { idCol };

            // The storno table is a clone, so it shares the columns, import_id and its key.
            DataTable dt = dtImport.Clone();
            dt.TableName = "Storno";
            this.Stornos.Tables.Add(dt);

            dt.Columns.Add("StornoArt", typeof(string));
            dt.Columns.Add("StornierteID", typeof(decimal));

            DataTable dtFreigaben = this.Stornos.Tables.Add("Freigaben");
            dtFreigaben.Columns.AddRange(new[] { new DataColumn("ID", typeof(decimal)), new DataColumn("Provisionsart", typeof(string)), new DataColumn("Abrechnungsdatum", typeof(DateTime)), new DataColumn("Betrag", typeof(decimal)), new DataColumn("Selected", typeof(bool)), new DataColumn("import_id", typeof(int)) });
            // The relation also adds a foreign-key constraint, so a candidate can only be added
            // after its storno row exists.
            this.Stornos.Relations.Add("Storno_Freigaben", dt.Columns["import_id"], dtFreigaben.Columns["import_id"]);
        }

        public void SetRelation(int ImportID, decimal FreigabeID, string StornoArt)
        {
            // An unknown ImportID is ignored.
            DataRow dr = this.Stornos.Tables["Storno"].Rows.Find(ImportID);
            if (dr == null)
            {
                return;
            }

            dr["StornoArt"] = StornoArt;
            dr["StornierteID"] = FreigabeID;
            foreach (DataRow r in dr.GetChildRows("Storno_Freigaben"))
            {
                // Exactly the candidates with that ID are marked and the rest unmarked, so
                // StartProv's SingleOrDefault finds at most one as long as IDs are unique.
                r["Selected"] = r["ID"].Equals(FreigabeID);
            }
        }

        /// <summary>
        /// Fügt einen Eintrag zu den Storno-Kandidaten hinzu
        /// </summary>
        /// <param name="v"></param>
        /// <param name="r"></param>
        protected void AddStorno(Vertrag v, DataRow r)
        {
            // Imported first so the relation accepts the candidate rows that reference its
            // import_id.
            this.Stornos.Tables["Storno"].ImportRow(r);

            // Contracts with ID 0 get no candidates.
            if (v.ID != 0)
            {
                // Candidates are the contract's settled incoming records, newest first, excluding
                // arts of exactly three characters starting with S.
                string sql = "SELECT e.ID, e.Art, e.Abrechdatum, e.Istbetrag FROM Provisionseingang e WHERE NOT (LEN(e.Art) = 3 AND LEFT(e.Art, 1) = 'S') AND e.vertraege=@VID AND e.Abrechdatum IS NOT NULL ORDER BY e.Abrechdatum DESC, e.Art";
                DataTable data;
                using (DbConnection con = ConnectionManager.GetConnection())
                {
                    data = con.Fill(sql, "@VID", v.ID);
                }

                foreach (DataRow r2 in data.Rows)
                {
                    this.Stornos.Tables["Freigaben"].Rows.Add(r2["ID"], r2["Art"], r2["Abrechdatum"], r2["Istbetrag"], false, r["import_id"]);
                }
            }

            // Removes the original from dtImport; the storno lives on only in Stornos.
            r.Table.Rows.Remove(r);
        }

        public static List<string> GetProvisionsarten(string ImportTyp)
        {
            switch (ImportTyp)
            {
                // This import type offers a shorter list that includes the combined EAP/LAP.
                case "CaldeNex.Netfonds":
                    return new List<string>(4)
                    {
                        "EAP", "EAP/LAP", "SP", "IGNORIEREN",
                    };
                default:
                    // The nine codes before IGNORIEREN are the ones CreateFreigabe allows on
                    // negative ordinary releases.
                    return new List<string>(10)
                    {
                        "BP", "DYA", "DYK", "DYN", "EAP", "LFP", "LAP", "RAP", "SP", "IGNORIEREN",
                    };
            }
        }

        #endregion

        #region Typen

        /// <summary>
        /// Art der Einheitenberechnung
        /// </summary>
        public enum EinheitenModus
        {
            /// <summary>
            /// Units are the factor-adjusted amount divided by the mandant's MaxProvProEH.
            /// </summary>
            Faktor = 0,
            /// <summary>
            /// Units are copied from the contract, 0 for SP and LAP.
            /// </summary>
            Vertrag = 1,
            /// <summary>
            /// Formula units are scaled to the delivered amount.
            /// </summary>
            Formel = 2,
        }

        /// <summary>
        /// Gruppierte Importzeilen mit summiertem Nettobetrag
        /// </summary>
        protected struct MyGroupedData
        {
            /// <summary>
            /// Original rows of one group.
            /// </summary>
            public List<DataRow> Rows;
            /// <summary>
            /// Sum of the group's Netto values.
            /// </summary>
            public decimal Netto;
        }

        /// <summary>
        /// Verhalten bei der Ermittlung der Provisionsart
        /// </summary>
        public enum ProvisionsVerhalten
        {
            /// <summary>
            /// The contract age decides only when the file's code cannot be mapped.
            /// </summary>
            Fehlt = 0,
            /// <summary>
            /// The contract age always decides the art.
            /// </summary>
            Ueberschreiben = 1,
        }

        /// <summary>
        /// Art der Verarbeitung
        /// </summary>
        public enum Verarbeitung
        {
            /// <summary>
            /// PrepareProv, then StartProv.
            /// </summary>
            Provimport = 0,
            /// <summary>
            /// PrepareVertrag, then StartVertrag.
            /// </summary>
            Vertragsabgleich = 1,
        }

        /// <summary>
        /// Gibt an, ob die Vertragserkennung die VsNr nutzt
        /// </summary>
        public enum VsnrModus
        {
            /// <summary>
            /// Second recognition pass, with the query sent without a contract number.
            /// </summary>
            OhneVsnr = 0,
            /// <summary>
            /// First recognition pass.
            /// </summary>
            MitVsnr = 1,
        }

        #endregion
    }
}
