/*
 * Keeps documents in the DMS_Dokument table and links them to other records through DMS_Relation
 * rows, and builds statistics over the DMS_DokumentV view. Saving goes SaveDocument → SaveContent
 * → SaveDetails. SaveContent reuses a row whose hash matches, compresses the bytes and then
 * inserts or updates; SaveDetails hands each detail list to its loader; afterwards a document left
 * with no relation is marked. Loading first collects document IDs from relation queries, then
 * fills Document objects with one IN query in the private Load, lets every registered
 * IDetailsLoader refill its detail list, and decompresses the content when it is read. Static
 * members get connections from GetConnectionS, and instance members from GetConnection, which
 * CopyTo swaps for another database while holding a shared lock.
 */
using BJ;
using NORDEREN.Collections;
using NORDEREN.DB;
using Allgemein.Verbindung;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace DMS
{
     /// <summary>
     /// Mixes static query helpers with a few instance methods. The instance methods exist so that
     /// their connection factory can be redirected per object, which is how CopyTo writes to
     /// another database.
     /// </summary>
     public class Documents
       {
              /// <summary>
              /// Connection factory used by every static member. It is public and assignable, so
              /// reassigning it redirects all static queries in the process at once.
              /// </summary>
              public static Func<DbConnection> GetConnectionS;
              /// <summary>
              /// A single static lock object, so CopyTo calls are serialized across all Documents
              /// instances, not only per object.
              /// </summary>
              static readonly object lck;
              static Documents()
              {
                     lck = new object();
                     GetConnectionS = ConnectionManager.GetConnection;
              }
              /// <summary>
              /// Per-instance connection factory used by Load, SaveDocument and SaveContent. CopyTo
              /// replaces it temporarily and restores the previous delegate in a finally block.
              /// </summary>
              public Func<DbConnection> GetConnection = ConnectionManager.GetConnection;
              /// <summary>
              /// Returns each relation name found in DMS_Relation once, sorted alphabetically.
              /// </summary>
              public static List<string> Relationsarten()
              {
                     using (var con = GetConnectionS())
                     {
                            string sql = "SELECT DISTINCT Relation FROM DMS_Relation ORDER BY Relation";
                            return con.ExecuteList<string>(sql);
                     }
              }

              /// <summary>
              /// Counts documents linked to Relation and Pointer over all creation times.
              /// DateTime.MinValue is clamped later by LoadDocumentIDs.
              /// </summary>
              public static int AnzDokumente(string Relation, decimal Pointer)
              {
                     return AnzDokumente(Relation, Pointer, DateTime.MinValue);
              }
              /// <summary>
              /// The count is the length of the ID list from LoadDocumentIDs, so a document linked
              /// twice to the same relation and pointer is counted twice. A Pointer of zero or less
              /// drops the pointer filter.
              /// </summary>
              public static int AnzDokumente(string Relation, decimal Pointer, DateTime Ab)
              {
                     using (var con = GetConnectionS())
                     {
                            return LoadDocumentIDs(Relation, Ab, Pointer).Count;
                     }
              }

              /// <summary>
              /// Groups DMS_DokumentV by DATEPART(X, Updatedatum), and X also names the result
              /// column. The grouping is by the part alone, so "Week" puts week 5 of every year
              /// into one row.
              /// </summary>
              private static DataTable getDocumentsByX(string X, string Username)
              {
                     // The always-true "1 = 1" lets optional conditions be appended uniformly with
                     // " AND ...".
                     var where = "WHERE 1 = 1";
                     var args = new List<object>();
                     if (!string.IsNullOrEmpty(Username))
                     {
                            where += " AND Username = @Username";
                            // Arguments are passed as flat name/value pairs, so every parameter
                            // adds two entries to args.
                            args.Add("@Username");
                            args.Add(Username);
                     }
                     var sql = string.Format("SELECT DATEPART({0}, Updatedatum) As {0}, COUNT(ID) As Number, SUM(Size) As Size, AVG(Size) As Avg FROM DMS_DokumentV {1} GROUP BY DATEPART({0}, Updatedatum) ORDER BY DATEPART({0}, Updatedatum)", X, where);
                     using (var con = GetConnectionS())
                     {
                            return con.Fill(sql, args.ToArray());
                     }
              }


              /// <summary>
              /// Returns one entry per result column, such as Anzahl or Gesamtgroesse GB, each read
              /// as a double. Sizes are divided by 1024 once per unit step: twice for MB, three
              /// times for GB.
              /// </summary>
              public static Dictionary<string, double> getStatistics(string Username = null)
              {
                     var dict = new Dictionary<string, double>();
                     var sql = "SELECT COUNT(ID) As Anzahl, SUM(Size) / 1024 / 1024 / 1024 As [Gesamtgroesse GB], AVG(Size) / 1024 As [Durchschnittsgroesse KB], MAX(Size) / 1024 / 1024 As [Maximalgroesse MB] FROM DMS_DokumentV";
                     var args = new List<object>();
                     if (!string.IsNullOrEmpty(Username))
                     {
                            // This query has no "WHERE 1 = 1" prefix, so the username filter has
                            // to start the WHERE clause itself.
                            sql += " WHERE Username = @Username";
                            args.Add("@Username");
                            args.Add(Username);
                     }
                     DataTable tabelle;
                     using (var con = GetConnectionS())
                     {
                            tabelle = con.Fill(sql, args.ToArray());
                     }
                     // An empty table gives an empty dictionary. Otherwise only the first row is
                     // read, because the aggregate query has no GROUP BY.
                     if (tabelle.Rows.Count > 0)
                     {
                            foreach (DataColumn col in tabelle.Columns)
                                   dict.Add(col.ColumnName, tabelle.Rows[0].Get<double>(col.ColumnName));
                     }
                     return dict;
              }

              /// <summary>
              /// Builds a time or type breakdown of document count, total size and average size.
              /// Value is a username filter, not a category value. Quarter, Minute and Second have
              /// no case here and reach the default branch, which throws ArgumentException.
              /// </summary>
              public static DataTable getDocumentsBy(Categories cat, string Value = null)
              {
                     string where;
                     string sql;
                     where = "WHERE 1 = 1";
                     var args = new List<object>();
                     if (!string.IsNullOrEmpty(Value))
                     {
                            where += " AND Username = @Username";
                            args.Add("@Username");
                            args.Add(Value);
                     }
                     switch (cat)
                     {
                            case Categories.Year:
                                   // Moving Updatedatum back by (day of year − 1) days and casting
                                   // to Date gives the first day of its year. For example, day 74
                                   // goes back 73 days to day 1, so all documents of one year
                                   // share one Datum.
                                   sql = string.Format("SELECT CAST(DATEADD(d, -DATEPART(DAYOFYEAR, Updatedatum)+1, Updatedatum) as Date) As Datum, COUNT(ID) As Number, SUM(Size) As Size, AVG(Size) As Avg FROM DMS_DokumentV {0} GROUP BY CAST(DATEADD(d, -DATEPART(DAYOFYEAR, Updatedatum)+1, Updatedatum) as Date) ORDER BY 1", where);
                                   break;
                            case Categories.Month:
                                   // Same technique per month: a timestamp on day 15 goes back 14
                                   // days to day 1 of its month, and the cast drops the time of
                                   // day.
                                   sql = string.Format("SELECT CAST(DATEADD(d, -DATEPART(DAY, Updatedatum)+1, Updatedatum) as Date) As Datum, COUNT(ID) As Number, SUM(Size) As Size, AVG(Size) As Avg FROM DMS_DokumentV {0} GROUP BY CAST(DATEADD(d, -DATEPART(DAY, Updatedatum)+1, Updatedatum) as Date) ORDER BY 1", where);
                                   break;
                            case Categories.DayOfYear:
                                   return getDocumentsByX("DayOfYear", Value);
                            case Categories.Day:
                                   sql = string.Format("SELECT CAST(Updatedatum as Date) As Datum, COUNT(ID) As Number, SUM(Size) As Size, AVG(Size) As Avg FROM DMS_DokumentV {0} GROUP BY CAST(Updatedatum as Date) ORDER BY 1", where);
                                   break;
                            case Categories.Week:
                                   return getDocumentsByX("Week", Value);
                            case Categories.Weekday:
                                   return getDocumentsByX("Weekday", Value);
                            case Categories.Hour:
                                   return getDocumentsByX("Hour", Value);
                            case Categories.DocType:
                                   // Only the four MIME types with the most documents are
                                   // returned, largest count first. Documents without a type are
                                   // grouped under 'unbekannt'.
                                   sql = string.Format("SELECT TOP 4 IsNull(Mimetyp, 'unbekannt') As Typ,  COUNT(ID) As Number, SUM(Size) As Size, AVG(Size) As Avg FROM DMS_DokumentV {0} GROUP BY IsNull(Mimetyp, 'unbekannt') ORDER BY 2 DESC", where);
                                   break;
                            default:
                                   throw new ArgumentException("Dieser Wert von DatePart wird nicht unterstützt: " + cat.ToString());
                     }
                     using (var con = GetConnectionS())
                     {
                            return con.Fill(sql, args.ToArray());
                     }
              }

              /// <summary>
              /// Kategorie must match one of the three German strings exactly, umlauts included;
              /// any other value throws. Each list holds at most 100 documents.
              /// </summary>
              public static DataTable getSuperlative(string Kategorie, string Username = null)
              {
                     string sql;
                     var where = "WHERE 1 = 1";
                     var args = new List<object>();
                     if (!string.IsNullOrEmpty(Username))/* insert where clause*/
                     {
                            where += " AND Username = @Username";
                            args.Add("@Username");
                            args.Add(Username);
                     }
                     switch (Kategorie)
                     {
                            case "Größte":
                                   sql = string.Format("SELECT TOP 100 ID, Bezeichnung, Kommentar, Username, Updatedatum, Mimetyp, Size FROM DMS_DokumentV {0} ORDER BY Size DESC", where);
                                   break;
                            case "Neueste":
                                   sql = string.Format("SELECT TOP 100 ID, Bezeichnung, Kommentar, Username, Updatedatum, Mimetyp, Size FROM DMS_DokumentV {0} ORDER BY Updatedatum DESC", where);
                                   break;
                            case "Älteste":
                                   sql = string.Format("SELECT TOP 100 ID, Bezeichnung, Kommentar, Username, Updatedatum, Mimetyp, Size FROM DMS_DokumentV {0} ORDER BY Updatedatum", where);
                                   break;
                            default:
                                   throw new ArgumentException("Diese Kategorie wird nicht unterstützt: " + Kategorie);
                     }
                     using (var con = GetConnectionS())
                     {
                            return con.Fill(sql, args.ToArray());
                     }
              }
              /// <summary>
              /// Without Relation, returns the newest Anzahl documents. With Relation, joins
              /// DMS_Relation and keeps rows whose relation name contains the text. A document then
              /// appears once per matching relation, and the result gains the relation's columns.
              /// </summary>
              public static DataTable getDocumentsByUsername(string Username = null, string Relation = null, int Anzahl = 40)
              {
                     string sql;
                     var where = "WHERE 1 = 1";
                     var args = new List<object>();
                     if (!string.IsNullOrEmpty(Username))/* insert where clause*/
                     {
                            where += " AND Username = @Username";
                            args.Add("@Username");
                            args.Add(Username);
                     }
                     if (string.IsNullOrEmpty(Relation))
                     {
                            // Anzahl is formatted into the TOP clause, while the username travels
                            // as a parameter.
                            sql = string.Format("SELECT TOP {0} ID, Bezeichnung, Kommentar, Username, Updatedatum, Mimetyp, Size FROM DMS_DokumentV {1} ORDER BY Updatedatum DESC", Anzahl, where);
                     }
                     else
                     {
                            where += " AND r.Relation LIKE '%' + @Relation + '%'";
                            args.Add("@Relation");
                            args.Add(Relation);
                            sql = string.Format("SELECT TOP {0} d.ID, d.Bezeichnung, d.Kommentar, d.Username, d.Updatedatum, d.Mimetyp, d.Size, r.ID, r.Relation, r.Pointer, r.Updatedatum, r.Bezeichnung, r.Beschreibung, r.Kennzeichen FROM DMS_DokumentV d INNER JOIN DMS_Relation r ON r.Dokument=d.ID {1} ORDER BY d.Updatedatum DESC", Anzahl, where);
                     }
                     using (var con = GetConnectionS())
                     {
                            return con.Fill(sql, args.ToArray());
                     }
              }

              /// <summary>
              /// Deletes a document and everything attached to it inside one serializable
              /// transaction. Any exception rolls the transaction back and is rethrown unchanged.
              /// </summary>
              public static void DeleteDocument(Document Doc)
              {
                     using (var con = GetConnectionS())
                     {
                            var tran = con.BeginTransaction(IsolationLevel.Serializable);
                            try
                            {
                                   // Each registered detail loader removes its own data first,
                                   // before the relation and document rows go.
                                   foreach (var loader in Doc.Details.Keys)
                                          loader.Delete(Doc);
                                   // Relation rows that point at the document are removed before
                                   // the DMS_Dokument row itself.
                                   string sql =  "DELETE FROM DMS_Relation WHERE Dokument=@DID";
                                   using(var cmd = con.CreateCommand(sql, tran, "@DID", Doc.DocumentID))
                                   {
                                          cmd.ExecuteNonQuery();
                                   }
                                   sql = "DELETE FROM DMS_Dokument WHERE ID=@DID";
                                   using(var cmd = con.CreateCommand(sql, tran, "@DID", Doc.DocumentID))
                                   {
                                          cmd.ExecuteNonQuery();
                                   }
                                   tran.Commit();
                            }
                            catch
                            {
                                   tran.Rollback();
                                   throw;
                            }
                     }
              }

              /// <summary>
              /// Fills the main fields, and optionally the content, before the details, so the
              /// detail lists are refilled after the document row has been read.
              /// </summary>
              internal void LoadDocument(Document doc, bool IncludeContent = true)
              {
                     Load(doc, IncludeContent);
                     LoadDetails(doc);
              }

              /// <summary>
              /// Every loader's list is cleared before reloading, so calling this twice does not
              /// duplicate details.
              /// </summary>
              private void LoadDetails(Document doc)
              {
                     foreach (var loader in doc.Details.Keys)
                     {
                            doc.Details[loader].Clear();
                            doc.Details[loader].AddRange(loader.Load(doc));
                     }
              }

              /// <summary>
              /// Registers each non-null loader once, even if it is passed repeatedly. Details are
              /// loaded while the Document holds only its ID, and the main fields are read
              /// afterwards without content through a temporary instance that uses the default
              /// connection factory.
              /// </summary>
              public static Document LoadDocumentWithoutContent(decimal DocumentID, params IDetailsLoader[] Loaders)
              {
                     var doc = new Document();
                     doc._DocumentID = DocumentID;
                     if (Loaders != null)
                     {
                            foreach (var loader in Loaders)
                                   if (loader != null && !doc.Details.ContainsKey(loader))
                                          doc.Details.Add(loader, new List<IDetail>());
                     }
                     foreach (var loader in doc.Details.Keys)
                     {
                            doc.Details[loader].Clear();
                            doc.Details[loader].AddRange(loader.Load(doc));
                     }
                     var DOC = new Documents();
                     DOC.Load(doc, false);
                     return doc;
              }

              /// <summary>
              /// Finds a document by its own Kennzeichen or by the Kennzeichen of any relation
              /// pointing at it. Returns null when the lookup yields no value; otherwise the
              /// Document constructor is given the ID and the loaders.
              /// </summary>
              public static Document LoadDocument(Guid Kennzeichen, params IDetailsLoader[] loaders)
              {
                     var sql = "SELECT IsNull(d.ID, -1) FROM DMS_Dokument d WHERE d.Kennzeichen=@Kz OR EXISTS (SELECT ID FROM DMS_Relation r WHERE r.Dokument=d.ID AND r.Kennzeichen=@Kz)";
                     object ID;
                     // Uses ConnectionManager directly, so reassigning GetConnectionS does not
                     // affect this lookup.
                     using (var con = ConnectionManager.GetConnection())
                     {
                            ID = con.ExecuteEx(sql, "@Kz", Kennzeichen);
                     }
                     if (ID != null)
                            return new Document((decimal)ID, loaders);
                     else
                            return null;
              }

              /// <summary>
              /// Wraps a single document so that one code path serves both single and batch
              /// loading.
              /// </summary>
              private void Load(Document doc, bool IncludeContent = true)
              {
                     Load(new[] { doc }, IncludeContent);
              }
              /// <summary>
              /// Reads all given documents with one query by listing their IDs in an IN clause.
              /// When IncludeContent is false, an empty literal takes the place of the Content
              /// column, so the large column is not transferred.
              /// </summary>
              private void Load(IEnumerable<Document> docs, bool IncludeContent = true)
              {
                     if (docs == null || docs.Count() == 0)
                            return;
                     var ids = docs.Select(d => d.DocumentID).Concatenate(",");
                     // IsNull defaults keep the string casts below from failing on NULL columns. A
                     // missing Updatedatum reads as 01.01.1900.
                     var sql = string.Format("SELECT ID, IsNull(Bezeichnung, '') As Bezeichnung, IsNull(Kommentar, '') As Kommentar, IsNull(Mimetyp, '') As MimeType, {0}, HatLogo, HatKopf, HatAdresse, Signiert, IsNull(Username, '') As Username, IsNull(Updatedatum, '01.01.1900') As Updatedatum, IsNull(Komprimierungstyp, '') As Komprimierungstyp, Kennzeichen FROM DMS_Dokument WHERE ID IN ({1})", IncludeContent? "Content" : "'' As Content", ids);
                     DataTable tbl;
                     using (var con = GetConnection())
                     {
                            tbl = con.Fill(sql);
                     }
                     foreach (DataRow row in tbl.Rows)
                     {
                            // Single matches each row to exactly one document in docs. It throws
                            // if two documents in the list share an ID. Documents with no row in
                            // the table keep their previous values.
                            var doc = docs.Single(d => d.DocumentID == row.fd("ID"));
                            doc.Comment = (string)row["Kommentar"];
                            doc.Documentname = (string)row["Bezeichnung"];
                            doc.MimeType = (string)row["MimeType"];
                            doc.HatLogo = (bool)row["HatLogo"];
                            doc.HatKopf = (bool)row["HatKopf"];
                            doc.HatAdresse = (bool)row["HatAdresse"];
                            doc.Signiert = (byte)row["Signiert"];
                            doc.Username = (string)row["Username"];
                            doc.Updatedatum = (DateTime)row["Updatedatum"];
                            doc.Komprimierungstyp = (string)row["Komprimierungstyp"];
                            doc.Kennzeichen = (Guid)row["Kennzeichen"];
                            if (IncludeContent)
                            {
                                   doc.Content = (byte[])row["Content"];
                                   // Content is stored compressed, so it is expanded right after
                                   // it is read, according to Komprimierungstyp.
                                   Decompress(doc);
                            }
                     }
              }

              /// <summary>
              /// "ZIP" means GZip and "DFL" means raw Deflate. Any other value, including empty,
              /// leaves Content as stored.
              /// </summary>
              internal static void Decompress(Document doc)
              {
                     if ("ZIP" == doc.Komprimierungstyp)
                            Extract(doc, new GZipStream(new MemoryStream(doc.Content), CompressionMode.Decompress));
                     if ("DFL" == doc.Komprimierungstyp)
                            Extract(doc, new DeflateStream(new MemoryStream(doc.Content), CompressionMode.Decompress));
              }

              /// <summary>
              /// Reads the decompressed stream in 1024-byte chunks until Read returns 0, then
              /// replaces Content with the collected bytes.
              /// </summary>
              private static void Extract(Document doc, Stream ArchStream)
              {
                     var buffer = new MemoryStream();
                     int read = 0;
                     do
                     {
                            var tempbuf = new byte[1024];
                            read = ArchStream.Read(tempbuf, 0, 1024);
                            buffer.Write(tempbuf, 0, read);
                     } while (read != 0);
                     doc.Content = buffer.ToArray();
              }

              /// <summary>
              /// Without a date bound, DateTime.MinValue is clamped in the overload below, so all
              /// creation times qualify. A DetailID of -1 means no pointer filter.
              /// </summary>
              public static List<decimal> LoadDocumentIDs(string Relation, decimal DetailID = -1)
              {
                     return LoadDocumentIDs(Relation, DateTime.MinValue, DetailID);
              }

              /// <summary>
              /// Returns IDs of documents linked to any of the given relation/pointer groups. Each
              /// dictionary key is a relation name and its list holds pointers, and the groups are
              /// combined with OR.
              /// </summary>
              public static List<decimal> LoadDocumentIDs(Dictionary<string, List<decimal>> Entitaeten)
              {
                     var where = "";
                     var args = new List<object>();
                     foreach(var kv in Entitaeten)
                     {
                            // Entries with a blank relation name or no pointers are skipped. If
                            // every entry is skipped, an empty list comes back without a query.
                            if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null && kv.Value.Count > 0)
                            {
                                   // args gains two items per used entry, so args.Count / 2
                                   // numbers the parameters @Rel0, @Rel1 and so on in order.
                                   var name = "@Rel" + (args.Count / 2);
                                   where += " OR (Relation=" + name + " AND Pointer IN (" + kv.Value.Concatenate(",") + "))";
                                   args.Add(name);
                                   args.Add(kv.Key);
                            }
                     }
                     if (where == "")
                            return new List<decimal>();
                     else
                     {
                            where = "SELECT Dokument, Relation FROM DMS_Relation WHERE 1=0" + where;
                            using(var con = GetConnectionS())
                            {
                                   return con.ExecuteList<decimal>(where, null, 60, args.ToArray());
                            }
                     }
              }

              /// <summary>
              /// Returns the IDs of documents linked to Relation whose relation row was created
              /// strictly after Ab. A DetailID greater than 0 also requires a matching Pointer.
              /// </summary>
              public static List<decimal> LoadDocumentIDs(string Relation, DateTime Ab, decimal DetailID = -1)
              {
                     // DateTime.MinValue is earlier than the earliest value SQL Server's datetime
                     // accepts, so Ab is raised to SqlDateTime.MinValue before it is sent as a
                     // parameter.
                     if (System.Data.SqlTypes.SqlDateTime.MinValue.Value > Ab)
                     {
                            Ab = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                     }
                     var res = new List<decimal>();
                     var query = "SELECT Dokument FROM DMS_Relation WHERE Relation=@Rel AND Erstellt > @Ab";
                     // @Pointer is supplied in every case but is referenced only when this
                     // condition is appended.
                     if (DetailID > 0)
                            query += " AND Pointer=@Pointer";
                     using (var con = GetConnectionS())
                     using (var cmd = con.CreateCommand(query, "@Rel", Relation, "@Ab", Ab, "@Pointer", DetailID))
                     using (var da = con.CreateDataAdapter(cmd))
                     {
                            var t = new DataTable("Dokumenten-IDs");
                            da.Fill(t);
                            foreach (DataRow row in t.Rows)
                                   res.Add((decimal)row[0]);
                     }
                     return res;
              }

              /// <summary>
              /// Passing null for the read state means read and unread relations both qualify.
              /// </summary>
              public static List<Document> Neueste(int Anzahl, DetailsLoader loader, params decimal[] Pointer)
              {
                     return Neueste(Anzahl, loader, null, Pointer);
              }

              /// <summary>
              /// Takes the Anzahl most recently created relations of the loader's relation type
              /// among the given pointers. Each document is then loaded individually without
              /// content, so every ID costs a further query plus the loader's own loading.
              /// </summary>
              public static List<Document> Neueste(int Anzahl, DetailsLoader loader, bool? Gelesen, params decimal[] Pointer)
              {

                     var query = "SELECT TOP {0} Dokument FROM DMS_Relation r WHERE r.Relation = @Relation AND Pointer IN ({1})";
                     // Gelesen true keeps relations with a GelesenAm value, false keeps those
                     // without one, and null adds no condition.
                     if (Gelesen == true)
                            query += " AND r.GelesenAm IS NOT NULL";
                     if (Gelesen == false)
                            query += " AND r.GelesenAm IS NULL";
                     query += " ORDER BY r.Erstellt DESC";
                     // Anzahl and the pointer list are formatted into the SQL text, while the
                     // relation type goes in as @Relation.
                     query = string.Format(query, Anzahl, Pointer.Concatenate(","));
                     List<decimal> IDs = null;
                     using (var con = GetConnectionS())
                     {
                            IDs = con.ExecuteList<decimal>(query, null, 60, new object[] { "@Relation", loader.RelationsArt });
                     }
                     var docs = new List<Document>();
                     foreach (var id in IDs)
                            docs.Add(LoadDocumentWithoutContent(id, loader));
                     return docs;
              }

              /// <summary>
              /// Passing null for the read state means read and unread relations both qualify.
              /// </summary>
              public static List<Document> Neueste(DateTime Erstelldatum, DetailsLoader loader, params decimal[] Pointer)
              {
                     return Neueste(Erstelldatum, loader, null, Pointer);
              }

              /// <summary>
              /// Selects relations created after Erstelldatum. The pointer and relation-type
              /// conditions go into the Query only when Pointer or loader is non-null. With a null
              /// loader the documents come back without details, because LoadDocumentWithoutContent
              /// skips null loaders.
              /// </summary>
              public static List<Document> Neueste(DateTime Erstelldatum, DetailsLoader loader, bool? Gelesen, params decimal[] Pointer)
              {
                     var query = "SELECT Dokument FROM DMS_Relation r WHERE Erstellt > @Datum";
                     if (Gelesen == true)
                            query += " AND r.GelesenAm IS NOT NULL";
                     if (Gelesen == false)
                            query += " AND r.GelesenAm IS NULL";
                     var q = new Query(query, new Dictionary<string, object>() { { "@Datum", Erstelldatum } });
                     if (Pointer != null)
                            q.addNummern("Pointer", Pointer.Concatenate(","));
                     if (loader != null)
                            q.addMenge("Relation", loader.RelationsArt, true);
                     List<decimal> IDs = null;
                     using (var con = GetConnectionS())
                     {
                            IDs = q.Execute(con).AsList<decimal>(false);
                     }
                     var docs = new List<Document>();
                     foreach (var id in IDs)
                            docs.Add(LoadDocumentWithoutContent(id, loader));
                     return docs;
              }

              /// <summary>
              /// Distinct removes documents that were found through several relations, so the batch
              /// Load below never sees two entries with the same ID.
              /// </summary>
              public static List<Document> LoadDocumentsWithoutContent(Dictionary<string, List<decimal>> Entitaeten, params IDetailsLoader[] Loaders)
              {
                     var docs = new List<Document>();
                     var ids = LoadDocumentIDs(Entitaeten).Distinct().ToList();
                     foreach (var id in ids)
                     {
                            var doc = new Document();
                            doc._DocumentID = id;
                            if (Loaders != null)
                            {
                                   foreach (var loader in Loaders)
                                          if (loader != null && !doc.Details.ContainsKey(loader))
                                                 doc.Details.Add(loader, new List<IDetail>());
                            }
                            // Details are loaded per document while it holds only its ID. The main
                            // fields of all documents are read afterwards in one batch query.
                            foreach (var loader in doc.Details.Keys)
                            {
                                   doc.Details[loader].Clear();
                                   doc.Details[loader].AddRange(loader.Load(doc));
                            }
                            docs.Add(doc);
                     }
                     var DOC = new Documents();
                     DOC.Load(docs, false);
                     return docs;
              }

              /// <summary>
              /// After saving, a document that no relation references is marked: Username becomes
              /// '#DELETE', Updatedatum is set to now, and Hash is cleared. Clearing the hash means
              /// a later save of the same content will not match this row.
              /// </summary>
              public void SaveDocument(Document doc)
              {
                     SaveContent(doc);
                     // Details are saved only when SaveContent produced an ID. SaveContent returns
                     // early when CanSave refuses, leaving the ID unchanged: a new document stays
                     // unsaved.
                     if (doc._DocumentID == -1)
                            return;
                     SaveDetails(doc);

                     string sql = "SELECT COUNT(ID) FROM DMS_Relation r WHERE r.Dokument=@DID";
                     using (var con = GetConnection())
                     {
                            int nrRelations = (int)con.Execute(sql, "@DID", doc.DocumentID);
                            if (nrRelations == 0)
                            {
                                   sql = "UPDATE DMS_Dokument SET Username='#DELETE', Updatedatum=GetDate(), Hash='' WHERE ID=@DID";
                                   con.Execute(sql, "@DID", doc.DocumentID);
                            }
                     }
              }

              /// <summary>
              /// Each loader first removes its stored data for the document and then writes the
              /// current list, so the database ends up matching the in-memory details.
              /// </summary>
              public void SaveDetails(Document doc)
              {
                     foreach (var loader in doc.Details.Keys)
                     {
                            bool updateDetails = false;
                            if (updateDetails)
                            {
                                   loader.DeleteZombies(doc);
                                   loader.UpdateDb(doc);
                            }
                            loader.Delete(doc);
                            loader.Save(doc);
                     }
              }

              /// <summary>
              /// Writes the document row. If another row already has the same Hash, that row is
              /// updated instead of a new one being inserted, and the document takes over its ID.
              /// CanSave sees that ID, or -1 when there is no match, and can cancel the save.
              /// </summary>
              private void SaveContent(Document doc)
              {
                     // This check runs outside the try block, so it throws its own DMSException
                     // instead of the wrapped "Fehler beim Speichern" one.
                     if (string.IsNullOrEmpty(doc.Username))
                            throw new DMSException("Es wurde kein Benutzername angegeben!");
                     // Whether the document is new is decided from the ID it had on entry, before
                     // a hash match can give it an existing ID.
                     bool NeuesDokument = doc._DocumentID < 0;
                     decimal ID = -1;

                     using (var con = GetConnection())
                     {
                            try
                            {
                                   if (doc.Content == null) throw new DMSException("Dokumente müssen einen Inhalt haben!");
                                   if (string.IsNullOrEmpty(doc.Documentname)) throw new DMSException("Dokumente müssen einen Namen haben!");
                                   string sql = " SELECT TOP 1 ID FROM DMS_Dokument WHERE Hash = @Hash";
                                   using (var cmd = con.CreateCommand(sql, "@Hash", doc.Hash))
                                   {
                                          var x = cmd.ExecuteScalar();
                                          if (x != null && !DBNull.Value.Equals(x))
                                                 ID = (decimal)x;
                                   }
                                   if (doc.CanSave != null && !doc.CanSave(ID))
                                          return;
                                   // Hash describes the content before compression; the compressed
                                   // bytes go only into the database.
                                   using (var cmd = con.CreateCommand())
                                   {
                                          cmd.AddParameters(
                                                 "@Bezeichnung", doc.Documentname,
                                                 "@Content", DoCompression(doc),
                                                 "@Kommentar", doc.Comment,
                                                 "@Username", doc.Username,
                                                 "@Hash", doc.Hash,
                                                 "@L", doc.HatLogo,
                                                 "@A", doc.HatAdresse,
                                                 "@K", doc.HatKopf,
                                                 "@Signiert", doc.Signiert,
                                                 "@Mimetyp", doc.MimeType,
                                                 "@Komprimierungstyp", doc.Komprimierungstyp,
                                                 "@Kz", doc.Kennzeichen);
                                          // An ID still at -1 means no row had the same hash, so a
                                          // new row is inserted. @@identity returns the ID that
                                          // was generated for it.
                                          if (ID.Equals(-1m))
                                          {
                                                 cmd.CommandText = "INSERT INTO DMS_Dokument (Bezeichnung, Content, Username, Kommentar, Hash, Mimetyp, HatLogo, HatAdresse, HatKopf, Signiert, Komprimierungstyp, Kennzeichen) VALUES (@Bezeichnung, @Content, @Username, @Kommentar, @Hash, @Mimetyp, @L, @A, @K, @Signiert, @Komprimierungstyp, @Kz); Select @@identity";
                                                 ID = (decimal)cmd.ExecuteScalarEx();
                                          }
                                          else
                                          {
                                                 cmd.CommandText = "UPDATE DMS_Dokument SET Updatedatum=Getdate(), Bezeichnung=@Bezeichnung, Kommentar=@Kommentar, Content=@Content,  Username=@Username, Hash=@Hash, Mimetyp=@Mimetyp, HatLogo=@L, HatAdresse = @A, HatKopf=@K, Signiert=@Signiert, Komprimierungstyp=@Komprimierungstyp, Kennzeichen=@Kz WHERE ID = @DokID";
                                                 cmd.AddParameters("@DokID", ID);
                                                 cmd.ExecuteNonQueryEx();
                                          }
                                   }
                            }
                            catch (Exception ex)
                            {
                                   // Every failure inside the try block, including the
                                   // missing-content and missing-name checks, reaches the caller
                                   // as a DMSException with the original exception as inner
                                   // exception.
                                   throw new DMSException("Fehler beim Speichern des Dokuments!", ex);
                            }
                     }
                     // Reached only when CanSave did not cancel, so an early return leaves the
                     // document's ID as it was.
                     doc._DocumentID = ID;
                     // For a document that was new before this call, each loader's results are
                     // appended to the existing detail lists without clearing them first.
                     if (doc._DocumentID >= 0 & NeuesDokument)
                            foreach (var loader in doc.Details.Keys)
                                   doc.Details[loader].AddRange(loader.Load(doc));
              }

              /// <summary>
              /// Returns compressed bytes for "ZIP" (GZip) and "DFL" (Deflate), and the unchanged
              /// Content for any other Komprimierungstyp.
              /// </summary>
              private static byte[] DoCompression(Document doc)
              {
                     using (var mem = new MemoryStream())
                     {
                            Stream strm = null;
                            switch (doc.Komprimierungstyp)
                            {
                                   case "ZIP":
                                          strm = new GZipStream(mem, CompressionMode.Compress);
                                          break;
                                   case "DFL":
                                          strm = new DeflateStream(mem, CompressionMode.Compress);
                                          break;
                            }
                            if (strm != null)
                            {
                                   strm.Write(doc.Content, 0, doc.Content.Length);
                                   // Closing the compression stream writes its final block.
                                   // Reading mem before this would return incomplete compressed
                                   // data, and MemoryStream.ToArray still works after the stream
                                   // is closed.
                                   strm.Close();
                                   return mem.ToArray();
                            }
                     }
                     return doc.Content;
              }

              /// <summary>
              /// getDocumentsBy handles only some of these members; the rest throw
              /// ArgumentException there.
              /// </summary>
              public enum Categories
              {
                     Year, Quarter, Month, DayOfYear, Day, Week, Weekday,
                     Hour, Minute, Second, DocType
              }

              /// <summary>
              /// Computes a SHA-512 hash of the given bytes and returns the ID of the first
              /// document stored with that Hash, or -1 if there is none.
              /// </summary>
              internal static decimal RetrieveDocument(byte[] Content)
              {
                     var c = new SHA512Managed();
                     c.ComputeHash(Content);
                     decimal ID = -1;
                     string sql = " SELECT TOP 1 ID FROM DMS_Dokument WHERE Hash = @Hash";
                     using (var con = GetConnectionS())
                     using (var cmd = con.CreateCommand(sql, "@Hash", c.Hash))
                     {
                            var x = cmd.ExecuteScalar();
                            if (x != null && !DBNull.Value.Equals(x))
                                   ID = (decimal)x;
                     }
                     return ID;
              }
              /// <summary>
              /// Returns the ID of a document whose stored Hash equals the given bytes, or null
              /// when the query yields no value.
              /// </summary>
              public static decimal? Find(byte[] hash)
              {
                     object x;
                     using (var con = GetConnectionS())
                     {
                            x = con.Execute("SELECT ID FROM DMS_Dokument d WHERE d.Hash=@Hash", "@Hash", hash);
                     }
                     if (x != null)
                            return (decimal)x;
                     else
                            return null;
              }

              /// <summary>
              /// Reloads only the Content column. It is decompressed according to the document's
              /// current Komprimierungstyp, so that field must already hold the stored value.
              /// </summary>
              internal static void LoadContent(Document document)
              {
                     string sql = "SELECT Content FROM DMS_Dokument WHERE ID=@ID";
                     using (var con = GetConnectionS())
                     {
                            document.Content = (byte[])con.Execute(sql, "@ID", document.DocumentID);
                     }
                     Decompress(document);
              }

              /// <summary>
              /// Saves each document through the given connection factory, for example into another
              /// database. A null factory keeps the current one.
              /// </summary>
              public void CopyTo(List<Document> Dokumente, Func<DbConnection> GetConnection)
              {
                     lock (lck)
                     {
                            var func = this.GetConnection;
                            if (GetConnection != null)
                                   this.GetConnection = GetConnection;
                            try
                            {
                                   foreach (var doc in Dokumente)
                                   {
                                          // Each document is re-bound to the target factory before
                                          // saving, so that its own database access also goes to
                                          // the target.
                                          doc.ReConnect(this.GetConnection);
                                          SaveDocument(doc);
                                   }
                            }
                            finally
                            {
                                   // Restoring the previous factory in finally means an exception
                                   // during copying leaves this instance pointing at its original
                                   // database.
                                   this.GetConnection = func;
                            }

                     }
              }



       }

    /// <summary>
    /// Each named type is a distinct single bit, so several types can be combined with bitwise OR
    /// in one value and tested with HasFlag. Unknown sets no bit.
    /// </summary>
    [Flags]
    public enum Dokumenttyp
    {
           Unknown = 0,
           Personalausweis = 0x1,
           Datenschutzerklaerung = 0x2,
           Maklervollmacht = 0x4,
           QuittierteErstinformation = 0x8,
           Renteninfo = 0x10,
           Analyseunterlagen = 0x20,
           Eheurkunde = 0x40,
           Ehevertrag = 0x80,
           Fuehrerschein = 0x100,
           Maklervertrag = 0x200,
           Umschluesselungsvollmacht = 0x400,
           KuendigungsUndAenderungsvollmacht = 0x800,
           Auskunftsvollmacht = 0x1000,
           Abschlussvollmacht = 0x2000,
           Abtretungserklaerung = 0x4000,
           Betreuungsvereinbarung = 0x8000,
           Willkommensschreiben = 0x10000,
           Geburtsurkunde = 0x20000,
           RahmenverFinanzanlagenvermittlung = 0x40000,
           VORSORGEVOLLMACHT = 0x80000,
           PATIENTENVERFUEGUNG = 0x100000,
           SATZUNG = 0x200000,
           HANDELSREGISTER = 0x400000,
           ORGANIGRAMM = 0x800000,
           REGULIERUNGSBOGEN = 0x1000000,
           VERSORGUNGSORDNUNG = 0x2000000,
           SPEZIALANALYSE = 0x4000000
    }
}
