/*
 * Holds, loads and saves the assignment of external commission types to internal ones for one
 * import type and, optionally, one client, stored as an XML document in the Konfiguration column
 * of ProvImport. Load reads the client row or else the system-wide row and turns each ProvMapping
 * element into an entry under its Alnolin key. Save writes the same XML shape back and replaces
 * the stored row. FindMapping answers lookups through cached, separately loaded instances, and
 * TransferToOberflaeche flattens the dictionary into a list of Mapping pairs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq; 
using NORDEREN.DB;
using Alnolin.DBSpecial.Helper;

namespace CaldeNex
{
  /// <summary>
  /// Zuordung der externen Provisionsarten auf die Alnolin Provisionsarten.
  /// </summary>
  public class MappingProvArten
  {
    /// <summary>
    /// Überschreibt das Mapping. Zur versionierung wird die Description von ProvImportMapping (SystemProvArt) verwendet.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Internes CVS-MS Format 2.0.
    /// </summary>
    public string ImportTyp { get; set; }

    /// <summary>
    /// Null = Systemweites Mapping wird zugewiesen.
    /// </summary>
    public Decimal? MandantenID { get; set; }

    /// <summary>
    /// Ordnet den Alnolin Provisionsarten (Key) eine Liste von externen Provisionsarten (Value) zu.
    /// </summary>
    public Dictionary<String, List<String>> Mapping { get; set; } 

    /// <summary>
    /// Loads the stored mapping at once, so this constructor needs a database connection; a null
    /// MandantenID reads only the system-wide row.
    /// </summary>
    public MappingProvArten(String ImportTyp, Decimal? MandantenID)
    {
      this.ImportTyp = ImportTyp;
      this.MandantenID = MandantenID;
      this.Load();
    }

    /// <summary>
    /// Takes a ready mapping without touching the database, so nothing is read until Save writes
    /// it; Description stays unset here.
    /// </summary>
    public MappingProvArten(String ImportTyp, Decimal MandantenID, Dictionary<String, List<String>> Mapping)
    {
      this.ImportTyp = ImportTyp;
      this.MandantenID = MandantenID;
      this.Mapping = Mapping;
    }

    /// <summary>
    /// Leaves Mapping null. Such an instance can still answer FindMapping, which reads only cached
    /// instances, but TransferToOberflaeche and Save need Mapping set first.
    /// </summary>
    public MappingProvArten()
    {
    }

    // Cache für Gesellschaftsmappings

    private Dictionary<string, MappingProvArten> cache = new Dictionary<string, MappingProvArten>();

    // Methoden

    public void Load()
    {
      // Both values are built locally and assigned only at the end, so when no row is found the
      // instance ends with an empty mapping and an empty Description.
      var m = new Dictionary<String, List<String>>();
      String Description = "";
      
      // ORDER BY Mandanten DESC puts NULL last in SQL Server, so a client row with a configuration
      // wins over the system-wide row. With a null @Mandant the equality is never true and only
      // the system-wide row can match.
      String sql = 
        @"
            SELECT TOP 1 Konfiguration FROM ProvImport WHERE ImportTyp = @ImportTyp 
            AND (Mandanten IS NULL OR (Konfiguration IS NOT NULL AND Mandanten = @Mandant))
            ORDER BY Mandanten DESC"; 

      using (DbConnection con = ConnectionManager.GetConnection())
      {
        SqlCommand cmd = (SqlCommand)con.CreateCommand();
        cmd.CommandText = sql;
        cmd.AddParameters("@ImportTyp", this.ImportTyp, "@Mandant", this.MandantenID);
      
        DataSet ds = new DataSet();
        // The stored XML has a GesMapping root with ProvMapping children, and ReadXml turns them
        // into DataSet tables, which is why both are looked up by those names below.
        using (var xr = cmd.ExecuteXmlReader()) { ds.ReadXml(xr); }
        if (ds.Tables.Count > 0)
        {
          if (ds.Tables["GesMapping"] != null)
          {
            if (ds.Tables["GesMapping"].Rows.Count == 1)
            {
              if (ds.Tables["GesMapping"].Rows[0].ContainsColumns("Description"))
                Description = ds.Tables["GesMapping"].Rows[0]["Description"].ToString();
            }
          }

          if (ds.Tables.Contains("ProvMapping"))
          {
            foreach (DataRow row in ds.Tables["ProvMapping"].Rows)
            {
              // External types are lower-cased here while the Alnolin keys keep their case, so
              // FindMapping, which compares exactly, matches only a lower-case provisionsart.
              string Gesellschaft = row["Gesellschaft"].ToString().ToLowerInvariant();
              string Alnolin = row["Alnolin"].ToString();

              // Rows with the same Alnolin value collect under one key: rows (x, A) and (y, A)
              // give A → [x, y]. A repeated pair adds the external type twice.
              if (!m.Keys.Contains(Alnolin)) m.Add(Alnolin, new List<string>());
              
              m[Alnolin].Add(Gesellschaft);
            }
          }
        }
      }

      this.Description = Description;
      this.Mapping = m;
    }

    public void Save()
    {
      // Builds the XML that Load parses: a GesMapping root with Gesellschaft and Description
      // attributes, and one ProvMapping child per external type holding Gesellschaft and Alnolin
      // elements.
      System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
      System.Xml.XmlElement GesMapping = doc.CreateElement("GesMapping");

      doc.AppendChild(GesMapping as System.Xml.XmlNode);

      System.Xml.XmlAttribute attr = doc.CreateAttribute("Gesellschaft");
      // The Gesellschaft attribute carries ImportTyp; Load reads only Description from the root.
      attr.InnerText = this.ImportTyp;
      GesMapping.Attributes.Append(attr);

      System.Xml.XmlAttribute beschreibungAttr = doc.CreateAttribute("Description");
      beschreibungAttr.InnerText = this.Description;
      GesMapping.Attributes.Append(beschreibungAttr);

      foreach (String alnolinArt in this.Mapping.Keys)
      {
        foreach (String GesProvArt in this.Mapping[alnolinArt])
        {
          // Null or empty external types are left out, so an Alnolin key whose list holds only
          // such entries, or nothing at all, is absent after the next Load.
          if (!string.IsNullOrEmpty(GesProvArt))
          {
            System.Xml.XmlElement provMapping = doc.CreateElement("ProvMapping");
            GesMapping.AppendChild(provMapping);

            System.Xml.XmlElement Gesellschaft = doc.CreateElement("Gesellschaft");
            Gesellschaft.InnerText = GesProvArt;
            provMapping.AppendChild(Gesellschaft);

            System.Xml.XmlElement alnolinElement = doc.CreateElement("Alnolin");
            alnolinElement.InnerText = alnolinArt;
            provMapping.AppendChild(alnolinElement);
          }
        }
      }

      // Neu versioniert anlegen
      string sql = @"
        DELETE ProvImport WHERE ImportTyp = @ImportTyp AND (Mandanten = @Mandant OR Mandanten IS NULL AND @Mandant IS NULL)
        INSERT ProvImport (ImportTyp, Mandanten, Konfiguration) VALUES (@ImportTyp, @Mandant, @Konfiguration)
      ";

      // The DELETE and INSERT run as one batch and replace the row for this type and client, or
      // the system-wide row when MandantenID is null.
      using (DbConnection con = ConnectionManager.GetConnection())
      {
        con.ExecuteEx(sql, "@ImportTyp", this.ImportTyp, "@Mandant", this.MandantenID, "@Konfiguration", doc.InnerXml);
      }
    }

    /// <summary>
    /// Findet die jeweilige AlnolinArt für eine eingelesene Provisionsart.
    /// </summary>
    /// <param name="mandantenID"></param>
    /// <param name="importTyp"></param>
    /// <param name="provisionsart"></param>
    /// <returns></returns>
    public String FindMapping(Decimal mandantenID, String importTyp, String provisionsart)
    {
      // The key joins type and client, e.g. type "X" and client 12 give "X_12". Each key is loaded
      // from the database once per instance, so a later Save does not reach an entry that is
      // already cached.
      var key = string.Format("{0}_{1}", importTyp, mandantenID);
      if (!cache.TryGetValue(key, out var mapping))
      {
        mapping = new MappingProvArten(importTyp, mandantenID);
        cache[key] = mapping;
      }

      // Returns the first Alnolin key whose list contains provisionsart exactly. With no match,
      // the default pair yields null; if several keys list it, the dictionary's enumeration order
      // decides.
      return mapping.Mapping.FirstOrDefault(pair => pair.Value.Contains(provisionsart)).Key;
    }

    public List<Mapping> TransferToOberflaeche()
    {
      var liste = new List<Mapping>();
      // One Mapping per pair, e.g. {A: [x, y]} yields (A, x) and (A, y); keys with empty lists
      // yield nothing.
      foreach (string alnolinArt in this.Mapping.Keys)
      {
        foreach (string gesProv in this.Mapping[alnolinArt])
        {
          liste.Add(new Mapping(alnolinArt, gesProv));
        }
      }

      return liste;
    }
  }

  /// <summary>
  /// Serializable pair of one internal and one external commission type, as produced by
  /// TransferToOberflaeche.
  /// </summary>
  [Serializable]
  public class Mapping
  {
    public Mapping(String ProvAlnolin, String ProvGesellschaft)
    {
      this.ProvAlnolin = ProvAlnolin;
      this.ProvGesellschaft = ProvGesellschaft;
    }

    /// <summary>
    /// Provisionart in Alnolin.
    /// </summary>
    public String ProvAlnolin { get; set; }
    /// <summary>
    /// Provisionsart im Gesellschaftsformat.
    /// </summary>
    public String ProvGesellschaft { get; set; }
  }
}
