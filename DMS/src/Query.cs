using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
namespace BJ
{
       /// <summary>
       /// Baut eine Abfrage aus einem Grundtext und angehängten Filtern; alle Werte gehen als Parameter mit.
       /// </summary>
       public class Query
       {
              private string sql;
              private readonly Dictionary<string, object> parameter;

              public Query(string Sql, Dictionary<string, object> Parameter)
              {
                     sql = Sql;
                     parameter = Parameter ?? new Dictionary<string, object>();
              }

              /// <summary>
              /// Schränkt die Spalte auf die durch Komma getrennten Nummern ein; ohne Nummern bleibt die Abfrage ungefiltert.
              /// </summary>
              public void addNummern(string Spalte, string Nummern)
              {
                     add(Spalte, (Nummern ?? "").Split(',').Where(n => n.Trim() != "").Select(n => (object)decimal.Parse(n, CultureInfo.InvariantCulture)), true);
              }

              /// <summary>
              /// Schränkt die Spalte auf die durch Komma getrennten Werte ein (Enthalten = false: schließt sie aus).
              /// </summary>
              public void addMenge(string Spalte, string Werte, bool Enthalten)
              {
                     add(Spalte, (Werte ?? "").Split(',').Where(w => w != "").Select(w => (object)w), Enthalten);
              }

              private void add(string Spalte, IEnumerable<object> Werte, bool Enthalten)
              {
                     var namen = new List<string>();
                     foreach (var w in Werte)
                     {
                            var name = "@q" + parameter.Count;
                            parameter.Add(name, w);
                            namen.Add(name);
                     }
                     if (namen.Count > 0)
                            sql += " AND " + Spalte + (Enthalten ? " IN (" : " NOT IN (") + string.Join(",", namen) + ")";
              }

              public DataTable Execute(DbConnection Connection)
              {
                     return Connection.Fill(sql, parameter.SelectMany(p => new[] { p.Key, p.Value }).ToArray());
              }
       }
}
