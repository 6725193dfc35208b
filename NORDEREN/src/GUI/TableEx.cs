/*
 * Extension methods that append a new row to a Table, fill it and return that row. The text, label
 * and link variants pass the strings on to the matching TableRow helpers.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace NORDEREN.GUI
{
    /// <summary>
    /// Hilfsklasse, um leichter Tabellen zu erzeugen.
    /// </summary>
    public static class TableEx
    {
        /// <summary>
        /// Hilfsmethode, um leichtes Hinzufügen von Textzeilen in Tables zu ermöglichen.
        /// </summary>
        public static TableRow AddLabelsRow(this Table t, params String[] Texte)
        {
            TableRow tr = new TableRow();
            t.Rows.Add(tr);
            tr.AddLabels(Texte);
            return tr;
        }
        public static TableRow AddTextsRow(this Table t, params String[] Texte)
        {
            TableRow tr = new TableRow();
            t.Rows.Add(tr);
            tr.AddTexts(Texte);
            return tr;
        }
        /// <summary>
        /// Each string must follow the text;url or text;url;target form.
        /// </summary>
        public static TableRow AddHyperlinkRow(this Table t, params String[] Hyperlinks)
        {
            TableRow tr = new TableRow();
            t.Rows.Add(tr);
            tr.AddHyperlinks(Hyperlinks);
            return tr;
        }

        /// <summary>
        /// Each control gets its own cell, in argument order, so passing no controls gives a row
        /// without cells.
        /// </summary>
        public static TableRow CreateTableRow(this Table t, params Control[] Controls)
        {
            TableRow tr = new TableRow();
            t.Rows.Add(tr);
            foreach (Control c in Controls)
            {
                TableCell tc = new TableCell();
                tr.Cells.Add(tc);
                tc.Controls.Add(c);
            }
            return tr;
        }
    }
}
