/*
 * Holds what one billing run needs for a set of contracts: the IDs of the clients, staff,
 * companies and products they involve, plus one manager for each kind of rule or result. The
 * contract IDs are appended to a shared database table under a per-instance Discriminator, and
 * queries select them through SelectVidsSql. Init writes that table, then either stops (Lazy) or
 * builds the managers, each widening the staff set used by the next. Every manager property also
 * builds itself on first access. SaveAsync writes one run's results in a single serializable
 * transaction.
 */
using NORDEREN.DB;
using Alnolin.DBSpecial.Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alnolin.Abrechnung.Business
{
  public class DataManager
  {
    internal BaseManager[] AlleManager;

    /// <summary>
    /// Passed to Freigabe.SetzeAbgerechnet in SaveAsync; nothing in this class assigns it.
    /// </summary>
    public DateTime? Abrechnungsdatum;
    internal readonly string VIDsTableName = "AbrechnungBusinessVIDs";
    /// <summary>
    /// Tags this instance's rows in the VID table and doubles as a tick count when rows older than
    /// a day are purged.
    /// </summary>
    internal readonly long Discriminator = DataManager.NextDiscriminator();

    /// <summary>
    /// Only the low 16 bits of the process ID are kept, because they fill the 16 bits cleared from
    /// the tick count.
    /// </summary>
    private static readonly long ProcessDiscriminator = Process.GetCurrentProcess().Id & 0xFFFF;

    /// <summary>
    /// Since &amp; binds tighter than |, this is the tick count with its low 16 bits replaced by
    /// the process bits; ~0xFFFF widens to a long mask that keeps all upper bits.
    /// </summary>
    private static long LastDiscriminator = DateTime.Now.Ticks & ~0xFFFF | ProcessDiscriminator;

    /// <summary>
    /// Lock-free: it reads the last value, proposes the later of the current time and the last
    /// value plus 0x10000, and retries if another thread changed it in between. Adding 0x10000
    /// leaves the process bits untouched, so values from one process strictly increase. Example:
    /// two calls within the same tick with process bits 0x1234 give X|0x1234 and then
    /// (X+0x10000)|0x1234.
    /// </summary>
    private static long NextDiscriminator()
    {
      while (true)
      {
        var last = Volatile.Read(ref LastDiscriminator);
        var now = DateTime.Now.Ticks & ~0xFFFF | ProcessDiscriminator;
        var next = Math.Max(now, last + 0xFFFF + 1);
        if (Interlocked.CompareExchange(ref LastDiscriminator, next, last) == last) return next;
      }
    }
    // Es wäre kompletter Schwachsinn, einen anderen Konstruktor außer diesen zu verwenden!
    public DataManager(params Freigabe[] Freigaben)
    {
      // The billing clients are loaded with the contracts' clients: a release billed by another
      // client distributes along that client's structure and rates.
      Abrechnungsmandanten = Freigaben.Select(f => f.Abrechnungsmandant);
      // Abrechnungsmandanten must already be set because GetData unions it into MandantenIDs;
      // contract IDs are deduplicated before they are written to the VID table.
      Init(Freigaben.Select(f => f.VertragsID).Distinct().ToArray());
      // Init has already built both managers and loaded their stornos by contract; only when that
      // found nothing are they loaded again from the given releases.
      if (Ausgang.Stornos == null || Ausgang.Stornos.Count() == 0)
        Ausgang.LadeStornos(Freigaben);
      if (Eingang.Stornos == null || Eingang.Stornos.Count() == 0)
        Eingang.LadeStornos(Freigaben);
    }

    /// <summary>
    /// Set only by the Lazy constructor; when true, Init writes the VID table and leaves all
    /// loading to the property getters.
    /// </summary>
    readonly bool Lazy;
    /// <summary>
    /// Cleared only by the internal constructor, which then skips Helper.ErmittleAlleKonstanten in
    /// Init.
    /// </summary>
    readonly bool CacheKonstanten = true;

    public DataManager(bool Lazy, params decimal[] VIDs)
    {
      this.Lazy = Lazy;
      Init(VIDs);
    }
    public DataManager(params decimal[] VIDs)
    {
      Init(VIDs);
    }
    internal DataManager(decimal[] VIDs, bool CacheKonstanten)
    {
      this.CacheKonstanten = CacheKonstanten;
      Init(VIDs);
    }

    decimal[] VIDs;
    /// <summary>
    /// Empty by default so the Union in GetData works for every constructor; only the release
    /// constructor fills it.
    /// </summary>
    IEnumerable<decimal> Abrechnungsmandanten = Enumerable.Empty<decimal>();

    protected void Init(params decimal[] VIDs)
    {
      // VIDs must be set before SetupTempTable, which writes them to the shared table.
      this.VIDs = VIDs;

      SetupTempTable();
      // Lazy mode returns only after the table write, because the getters that load on demand rely
      // on SelectVidsSql.
      if (Lazy) return;
      GetData();
      // MandantenManager and ZufuehrerManager come first because their IDs widen the staff set
      // from which Strukturen, Stufen and Mitarbeiter are built.
      this.ManEinstellungen = new MandantenManager(this);
      this.Zufuehrer = new ZufuehrerManager(this);
      // With no clients or no staff, these managers stay null here and are built by their getters
      // on first access.
      if (MandantenIDs.Count() > 0 && MitarbeiterIDs.Count() > 0)
      {
        // A main account starts the chain of a release billed by another client, so it is loaded
        // with the structures.
        this.MitarbeiterIDs = this.MitarbeiterIDs.Union(ManEinstellungen.AlleHauptkonten);
        this.Strukturen = new StrukturManager(this, this.MandantenIDs, this.MitarbeiterIDs);
        // Supervisors can be added only once Strukturen exists, since they come from it; Stufen
        // and Mitarbeiter then cover the whole chain.
        this.MitarbeiterIDs = this.MitarbeiterIDs.Union(this.Strukturen.VorgesetztenIDs);
        this.MitarbeiterIDs = this.MitarbeiterIDs.Union(this.Zufuehrer.MitarbeiterIDs);
        this.Stufen = new StufenManager(this, this.MandantenIDs, MitarbeiterIDs);
        this.Mitarbeiter = new MitarbeiterManager(this, MitarbeiterIDs.ToArray());
        this.Prozente = new ProzenteManager(this, MandantenIDs.ToArray());
        this.Formeln = new FormelManager(this, MandantenIDs, ProduktIDs);
      }
      this.Erfolgskonten = new ErfolgskontenManager(this);
      this.Antragsservices = new AntragsServiceManager(this);
      this.Direktvertraege = new DirektvertraegeManager(this);
      this.Pauschal = new PauschalManager(this);
      this.Mandanten = Mandant.AlleMandanten().ToDictionary(m => m.ID);
      if (this.GesellschaftsIDs.Count() > 0)
        this.Gesellschaften = Gesellschaft.Load(GesellschaftsIDs.ToArray()).ToDictionary(g => g.ID);
      if (this.ProduktIDs.Count() > 0)
      {
        List<Alnolin.DBSpecial.Helper.Produkt> f = Produkt.Load(ProduktIDs.ToArray());
        this.Produkte = f.ToDictionary(p => p.ID);
      }

      using (var dbCon = ConnectionManager.GetConnection())
      {
        if (CacheKonstanten) Helper.ErmittleAlleKonstanten(dbCon, VIDs);
        // Eingang and Ausgang are built last and load their stornos at once, so their Stornos are
        // filled before any billing.
        this.Eingang = new EingangsManager(this);
        this.Eingang.LadeStornos();
        this.Ausgang = new AusgangsManager(this);
        this.Ausgang.LadeStornos();
        this.Status = new StatusManager();
      }
    }

    /// <summary>
    /// Reads the clients, both staff columns, the customers' advisers, the companies and the
    /// products of the listed contracts, and fills all four ID sets in one go. The results are
    /// deferred LINQ queries over the filled table and are evaluated again on each enumeration. Bav
    /// is read while the staff query is built, so BavManager is created here if it does not exist
    /// yet.
    /// </summary>
    void GetData()
    {
      DataTable dtErg;
      using (var dbAMS = ConnectionManager.GetConnection())
      {
        var strSql = $"SELECT v.Mandanten, v.Mitarbeiter, v.Mitarbeiter2, v.Gesellschaften, v.Produkte, k.Mitarbeiter Betreuer FROM vertraege v LEFT JOIN KundenPersonen kp ON v.Kunden = kp.KundenID LEFT JOIN Kunden k ON k.ID = kp.KundenID WHERE v.ID IN (" + SelectVidsSql + ")";
        dtErg = dbAMS.Fill(strSql);
      }

      this._MandantenIDs = dtErg.AsList<decimal>("Mandanten").Union(Abrechnungsmandanten).Distinct();
      this._MitarbeiterIDs = new[] { "Mitarbeiter", "Mitarbeiter2", "Betreuer" }.SelectMany(s => dtErg.AsList<decimal>(s)).Union(Bav.BetreuerIDs).Distinct();
      this._GesellschaftsIDs = dtErg.AsList<decimal>("Gesellschaften").Distinct();
      this._ProduktIDs = dtErg.AsList<decimal>("Produkte").Distinct();
    }

    /// <summary>
    /// The Discriminator is a number written straight into the SQL text; callers embed this as a
    /// subquery, as in WHERE v.ID IN (SELECT VID ...).
    /// </summary>
    internal string SelectVidsSql => $"SELECT VID FROM {VIDsTableName} WHERE Discriminator = {Discriminator}";

    void SetupTempTable()
    {
      using (var dbAMS = ConnectionManager.GetConnection())
      {
        SetupTempTableIfNotExists(dbAMS);

        // Rows older than a day are purged by comparing the Discriminator with a tick count. This
        // works because its upper bits are the ticks of its creation, and the process bits shift
        // it by less than 65536 ticks.
        var strSql = $"DELETE FROM {VIDsTableName} WHERE Discriminator < @MinDiscriminator";
        dbAMS.ExecuteNonQuery(strSql, "@MinDiscriminator", DateTime.Now.AddDays(-1).Ticks);

        using (var dt = new DataTable())
        {
          dt.Columns.Add("VID", typeof(decimal));
          dt.Columns.Add("Discriminator", typeof(long));
          // Each contract ID becomes one row tagged with this instance's Discriminator.
          foreach (var VID in VIDs)
            dt.LoadDataRow(new object[] { VID, Discriminator }, LoadOption.OverwriteChanges);

          dbAMS.Inject(dataTable: dt, tableName: VIDsTableName, Option: IDbConnectionExtension.InjectOption.Append);
        }
      }
    }

    private void SetupTempTableIfNotExists(DbConnection Connection)
    {
      var strSql = $"IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = '{VIDsTableName}') BEGIN CREATE TABLE {VIDsTableName} (VID decimal(18, 0), Discriminator bigint); CREATE INDEX IX_{VIDsTableName}_Discriminator ON {VIDsTableName} (Discriminator, VID) END";
      try
      {
        Connection.ExecuteNonQuery(strSql);
      }
      catch (SqlException ex)
      {
        if (ex.Number == 2714)
          // Tabelle existiert bereits (unwahrscheinlich wegen IF NOT EXISTS)
          return;
        Console.WriteLine("Fehler beim Erstellen der Tabelle: " + ex.Message);
        throw;
      }
    }

    /// <summary>
    /// Everything runs on one connection, in one serializable transaction and in a fixed order.
    /// First Vertrag.SollstellungenLoeschen runs for the contracts. Incoming and outgoing
    /// commissions are then written for the successful releases only, those releases are marked
    /// billed with Abrechnungsdatum, and finally the queued statuses are saved. Any exception rolls
    /// all of it back and is rethrown.
    /// </summary>
    public async Task SaveAsync(IEnumerable<Freigabe> ErfolgreichAbgerechneteFreigaben)
    {
      // ID.Value throws for a release without an ID; the bag enumerates at once, so this happens
      // before any connection is opened.
      var FIDs = new ConcurrentBag<decimal>(ErfolgreichAbgerechneteFreigaben.Select(f => f.ID.Value));
      var VIDs = new ConcurrentBag<decimal>(ErfolgreichAbgerechneteFreigaben.Select(f => f.VertragsID));
      using (var dbAMS = ConnectionManager.GetConnection())
      {
        using (var trans = dbAMS.BeginTransaction(IsolationLevel.Serializable))
        {
          try
          {
            Debug.WriteLine($"Starte Speichern");
            if (VIDs.Count > 0)
            {
              await Vertrag.SollstellungenLoeschen(dbAMS, trans, VIDs);
            }
            if (FIDs.Count > 0)
            {
              // In Lazy mode, reading Eingang or Ausgang here builds the manager and loads its
              // stornos on a separate connection first.
              await Eingang.Save(dbAMS, trans, FIDs);
              await Ausgang.Save(dbAMS, trans, FIDs);
              await Freigabe.SetzeAbgerechnet(dbAMS, trans, Abrechnungsdatum, FIDs);
            }
            // Statuses are saved even when no release succeeded.
            await Status.Save(dbAMS, trans);
            Debug.WriteLine($"Speicheraufträge abgesetzt");
            trans.Commit();
            Debug.WriteLine($"Speichern beendet");
          }
          catch (Exception)
          {
            trans.Rollback();
            throw;
          }
        }
      }
    }

    IEnumerable<decimal> _MandantenIDs = null;
    public IEnumerable<decimal> MandantenIDs
    {
      get
      {
        // Any of the four ID getters loads all four sets through GetData.
        if (_MandantenIDs == null) GetData();
        return _MandantenIDs;
      }
      private set => _MandantenIDs = value;
    }
    IEnumerable<decimal> _MitarbeiterIDs = null;
    public IEnumerable<decimal> MitarbeiterIDs
    {
      get
      {
        if (_MitarbeiterIDs == null) GetData();
        return _MitarbeiterIDs;
      }
      private set => _MitarbeiterIDs = value;
    }
    IEnumerable<decimal> _GesellschaftsIDs = null;
    public IEnumerable<decimal> GesellschaftsIDs
    {
      get
      {
        if (_GesellschaftsIDs == null) GetData();
        return _GesellschaftsIDs;
      }
      private set => _GesellschaftsIDs = value;
    }
    IEnumerable<decimal> _ProduktIDs = null;
    public IEnumerable<decimal> ProduktIDs
    {
      get
      {
        if (_ProduktIDs == null) GetData();
        return _ProduktIDs;
      }
      private set => _ProduktIDs = value;
    }

    #region Aufbereitung der Daten (wo nicht per Uhr/EF geladen wird)
    Dictionary<decimal, Mandant> _Mandanten = null;
    public Dictionary<decimal, Mandant> Mandanten
    {
      // Loads all clients, not just those of the contracts.
      get => _Mandanten ?? (_Mandanten = Mandant.AlleMandanten().ToDictionary(m => m.ID));
      private set => _Mandanten = value;
    }

    Dictionary<decimal, Gesellschaft> _Gesellschaften = null;
    public Dictionary<decimal, Gesellschaft> Gesellschaften
    {
      get
      {
        // Stays null when the contracts have no companies, and then the check repeats on every
        // access.
        if (_Gesellschaften == null && GesellschaftsIDs.Count() > 0)
          _Gesellschaften = Gesellschaft.Load(GesellschaftsIDs.ToArray()).ToDictionary(g => g.ID);
        return _Gesellschaften;
      }
      private set => _Gesellschaften = value;
    }

    MandantenManager _ManEinstellungen = null;
    public MandantenManager ManEinstellungen
    {
      get => _ManEinstellungen ?? (_ManEinstellungen = new MandantenManager(this));
      private set => _ManEinstellungen = value;
    }

    BavManager _Bav = null;
    public BavManager Bav
    {
      get => _Bav ?? (_Bav = new BavManager(this));
      private set => _Bav = value;
    }

    StufenManager _Stufen = null;
    public StufenManager Stufen
    {
      // Built with the widened staff set, which builds Strukturen, ManEinstellungen and Zufuehrer
      // first if they are missing.
      get => _Stufen ?? (_Stufen = new StufenManager(this, MandantenIDs, MitarbeiterIDs.Union(Strukturen.VorgesetztenIDs).Union(ManEinstellungen.AlleHauptkonten).Union(this.Zufuehrer.MitarbeiterIDs)));
      private set => _Stufen = value;
    }

    StrukturManager _Strukturen = null;
    public StrukturManager Strukturen
    {
      get => _Strukturen ?? (_Strukturen = new StrukturManager(this, MandantenIDs, MitarbeiterIDs));
      private set => _Strukturen = value;
    }

    ErfolgskontenManager _Erfolgskonten = null;
    public ErfolgskontenManager Erfolgskonten
    {
      get => _Erfolgskonten ?? (_Erfolgskonten = new ErfolgskontenManager(this));
      private set => _Erfolgskonten = value;
    }
    AntragsServiceManager _Antragsservices = null;
    public AntragsServiceManager Antragsservices
    {
      get => _Antragsservices ?? (_Antragsservices = new AntragsServiceManager(this));
      private set => _Antragsservices = value;
    }
    ZufuehrerManager _Zufuehrer = null;

    public ZufuehrerManager Zufuehrer
    {
      get => _Zufuehrer ?? (_Zufuehrer = new ZufuehrerManager(this));
      private set => _Zufuehrer = value;
    }
    DirektvertraegeManager _Direktvertraege = null;
    public DirektvertraegeManager Direktvertraege
    {
      get => _Direktvertraege ?? (_Direktvertraege = new DirektvertraegeManager(this));
      private set => _Direktvertraege = value;
    }
    ProzenteManager _Prozente = null;
    public ProzenteManager Prozente
    {
      get => _Prozente ?? (_Prozente = new ProzenteManager(this, MandantenIDs.ToArray()));
      private set => _Prozente = value;
    }
    PauschalManager _Pauschal = null;
    public PauschalManager Pauschal
    {
      get => _Pauschal ?? (_Pauschal = new PauschalManager(this));
      private set => _Pauschal = value;
    }
    MitarbeiterManager _Mitarbeiter = null;
    public MitarbeiterManager Mitarbeiter
    {
      get
      {
        if (_Mitarbeiter == null)
        {
          // Covers supervisors, main accounts and Zufuehrer's staff besides the contract staff,
          // matching the set Init builds.
          var AlleBeteiligtenMitarbeiter = MitarbeiterIDs
            .Union(Strukturen.VorgesetztenIDs)
            .Union(ManEinstellungen.AlleHauptkonten)
            .Union(Zufuehrer.MitarbeiterIDs);
          _Mitarbeiter = new MitarbeiterManager(this, AlleBeteiligtenMitarbeiter.ToArray());
        }
        return _Mitarbeiter;
      }
      private set => _Mitarbeiter = value;
    }
    FormelManager _Formeln = null;
    public FormelManager Formeln
    {
      get => _Formeln ?? (_Formeln = new FormelManager(this, MandantenIDs, ProduktIDs));
      private set => _Formeln = value;
    }
    EingangsManager _Eingang = null;
    public EingangsManager Eingang
    {
      get
      {
        if (_Eingang == null)
        {
          // Stornos are loaded right after construction, so callers get the manager with its
          // stornos already loaded.
          _Eingang = new EingangsManager(this);
          _Eingang.LadeStornos();
        }
        return _Eingang;
      }
      private set => _Eingang = value;
    }
    AusgangsManager _Ausgang = null;
    public AusgangsManager Ausgang
    {
      get
      {
        if (_Ausgang == null)
        {
          _Ausgang = new AusgangsManager(this);
          _Ausgang.LadeStornos();
        }
        return _Ausgang;
      }
      private set => _Ausgang = value;
    }
    StatusManager _Status = null;
    public StatusManager Status
    {
      get => _Status ?? (_Status = new StatusManager());
      private set => _Status = value;
    }
    Dictionary<decimal, Produkt> _Produkte = null;
    public Dictionary<decimal, Produkt> Produkte
    {
      get
      {
        if (_Produkte == null && ProduktIDs.Count() > 0)
          _Produkte = Produkt.Load(ProduktIDs.ToArray()).ToDictionary(p => p.ID);
        return _Produkte;
      }
      private set => _Produkte = value;
    }
    #endregion
  }
}
