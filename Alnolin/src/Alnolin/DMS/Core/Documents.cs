using System;
using System.Collections.Generic;
using System.Data;
using NORDEREN.Collections;
using NORDEREN.DB;
using Alnolin.DBSpecial;

namespace Alnolin.DMS.Core;

/// <summary>
/// Document lookups by relation name and pointer; every query reads DMS_Relation and returns only
/// the Dokument column as decimal.
/// </summary>
public static class Documents
{
    #region Allgemein

    /// <summary>
    /// Ermittelt die Anzahl der Dokumente zu einer Relation.
    /// </summary>
    /// <param name="relation">Name der Relation</param>
    /// <param name="pointer">ID aus der Relation (für welchen Vertrag, welche Person, welches LV usw.)</param>
    /// <returns>Anzahl der Dokumente.</returns>
    public static int AnzDokumente(string relation, decimal pointer) => AnzDokumente(relation, pointer, DateTime.MinValue);

    /// <summary>
    /// Ermittelt die Anzahl der Dokumente zu einer Relation.
    /// </summary>
    /// <param name="relation">Name der Relation.</param>
    /// <param name="pointer">ID aus der Relation (für welchen Vertrag, welche Person, welches LV usw.)</param>
    /// <param name="ab">Nur Dokumente, die ab diesem Datum zugeordnet wurden.</param>
    /// <returns>Anzahl der Dokumente.</returns>
    public static int AnzDokumente(string relation, decimal pointer, DateTime ab) => LoadDocumentIDs(relation, ab, pointer).Count;

    // Dokumenten-IDs laden

    /// <summary>
    /// Ruft eine Liste mit Dokumenten-IDs ab
    /// </summary>
    /// <param name="relation">Relationskategorie.</param>
    /// <param name="detailID">ID aus der Relation (wenn als DetailID gewertet). Standard -1, dann wird nicht nach DetailID gefiltert.</param>
    public static List<decimal> LoadDocumentIDs(string relation, decimal detailID = -1) => LoadDocumentIDs(relation, DateTime.MinValue, detailID);

    /// <summary>
    /// Ruft eine Liste mit Dokumenten-IDs ab.
    /// </summary>
    /// <param name="relation">Relationskategorie.</param>
    /// <param name="ab">Nur Dokumente, die ab diesem Datum zugeordnet wurden.</param>
    /// <param name="detailID">ID aus der Relation (wenn als DetailID gewertet). Standard -1, dann wird nicht nach DetailID gefiltert.</param>
    public static List<decimal> LoadDocumentIDs(string relation, DateTime ab, decimal detailID = -1)
    {
        // An empty list is returned when no row matches; callers such as AnzDokumente count it
        // directly.
        List<decimal> ret = new();
        // datetime starts in 1753, so an earlier "ab" (the default DateTime.MinValue) filters nothing.
        if (ab < System.Data.SqlTypes.SqlDateTime.MinValue.Value) ab = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

        // The date filter is strict: with the default DateTime.MinValue every row dated after it
        // qualifies, and a row created exactly at "ab" is not returned.
        string commandtxt = "SELECT Dokument FROM DMS_Relation WHERE Relation=@Rel AND Erstellt > @Ab";
        // Pointer is filtered only for a detailID above zero, so the default -1 and also 0 return
        // documents for every pointer of the relation.
        if (detailID > 0) commandtxt += " AND Pointer=@Pointer";

        // The @Pointer parameter is always passed, even when the text does not reference it.
        using (var con = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection())
        using (var cmd = con.CreateCommand(commandtxt, "@Rel", relation, "@Ab", ab, "@Pointer", detailID))
        using (var adapter = con.CreateDataAdapter(cmd))
        {
            DataTable dt = new("Dokumenten-IDs");
            adapter.Fill(dt);

            // Each row is cast straight to decimal, so the Dokument column must be a non-null
            // numeric value or the cast throws.
            foreach (DataRow row in dt.Rows)
                ret.Add((decimal)row[0]);

            return ret;
        }
    }

    /// <summary>
    /// Ruft eine Liste mit Dokumenten-IDs ab
    /// </summary>
    /// <param name="relation">Relationskategorie.</param>
    /// <param name="detailIDs">IDs aus der Relation (wenn als DetailID gewertet).</param>
    public static List<decimal> LoadDocumentIDs(string relation, params decimal[] detailIDs) => LoadDocumentIDs(relation, DateTime.MinValue, detailIDs);

    /// <summary>
    /// Sucht Dokumenten-IDs heraus, die zuvor erstellt und dann in DetailIDs verknüpft wurden.
    /// </summary>
    /// <param name="relation">Relationskategorie.</param>
    /// <param name="ab">Nur Dokumente, die ab diesem Datum zugeordnet wurden.</param>
    /// <param name="detailIDs">IDs aus der Relation (wenn als DetailID gewertet).</param>
    public static List<decimal> LoadDocumentIDs(string relation, DateTime ab, params decimal[] detailIDs)
    {
        List<decimal> ret = new();

        // A null or empty ID array yields an empty list without opening a connection, since "IN
        // ()" would not be valid SQL.
        if (detailIDs == null || detailIDs.Length == 0) return ret;
        if (ab < System.Data.SqlTypes.SqlDateTime.MinValue.Value) ab = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

        // The IDs are joined into the SQL text rather than passed as parameters; the rendered text
        // of each decimal must therefore be a form the database accepts as a number.
        string commandtxt = "SELECT Dokument FROM DMS_Relation WHERE Relation=@Rel AND Erstellt > @Ab AND Pointer IN (" + detailIDs.Concatenate(",") + ")";

        using (var con = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection())
        using (var cmd = con.CreateCommand(commandtxt, "@Rel", relation, "@Ab", ab))
        using (var adapter = con.CreateDataAdapter(cmd))
        {
            DataTable dt = new("Dokumenten-IDs");
            adapter.Fill(dt);

            foreach (DataRow row in dt.Rows)
                ret.Add((decimal)row[0]);

            return ret;
        }
    }

    #endregion
}
