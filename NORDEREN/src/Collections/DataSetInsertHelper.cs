/*
 * Writes one string value into a DataSet cell addressed by a path made of a table name, relation
 * steps and a column name. Each step goes from a parent table's first row to a child table, and
 * the value lands in the first row of the last table, converted to that column's type.
 */
namespace NORDEREN.Collections {
    using System;
    using System.Data;
    using System.Linq;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    public class DataSetInsertHelper : DataHelper {
        public static void AddValue(DataSet ds, String[] Ziel, String Wert) {
            if (Wert != null && ds != null && Ziel != null) {
                DataTable dt = ds.Tables[Ziel[0]];

                // Stays -3333 when the path has no relation step, as in Kunde.Name, so no link
                // column is written below.
                int id = -3333;
                string idcol = "";
                // For Kunde.Adresse.Ort only i = 1 runs: Kunde gets a row if it is empty, Kunde_Id
                // is read from its row 0, and relation Kunde_Adresse leads to its child table.
                for (int i = 1; i < Ziel.Length - 1; i++) {
                    if (dt.Rows.Count < 1) {
                        int Indexcol0 = 0;
                        int Indexcolid = dt.Columns.Count - 1;
                        DataRow dr0 = dt.NewRow();
                        dr0[Indexcol0] = 0;
                        if (dt.Columns.Count > 1) dr0[Indexcolid] = id;
                        dt.Rows.Add(dr0);

                    }
                    idcol = dt.TableName + "_Id";
                    id = Convert.ToInt32(dt.Rows[0][idcol]);
                    dt = ds.Relations[dt.TableName + "_" + Ziel[i]].ChildTable;
                }
                try {
                    DataTable dt2 = dt;
                    DataColumn dt1 = dt2.Columns[Ziel[Ziel.Length - 1]];

                    if (dt2.Rows.Count == 0) {
                        DataRow dr = dt2.NewRow();
                        if (id >= 0) dr[idcol] = id;
                        dr[dt1] = Convert.ChangeType(Wert, dt1.DataType);
                        dt2.Rows.Add(dr);
                    } else {
                        dt2.Rows[0][Ziel[Ziel.Length - 1]] = Convert.ChangeType(Wert, dt1.DataType);
                    }

                } catch (Exception) {
                    string strErrLog = ""; foreach (var str in Ziel) strErrLog += str + ".";
                    strErrLog = "Konnte '" + Wert + "' nicht einfügen bei " + strErrLog;
                    throw;
                }
            }
        }

        /// <summary>
        /// Splits a dotted path such as Kunde.Adresse.Ort into its parts.
        /// </summary>
        public static void AddValue(DataSet ds, String Ziel, String Wert) {
            String[] Ziele = Ziel.Split('.');
            AddValue(ds, Ziele, Wert);
        }
    }
}
