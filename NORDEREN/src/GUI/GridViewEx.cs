using System;
using System.Web.UI.WebControls;

namespace NORDEREN.GUI
{
    /// <summary>
    /// Hilfsklasse, um leichter Spalten in ein GridView einzufügen.
    /// </summary>
    public static class GridViewEx
    {
        /// <summary>
        /// Fügt eine Spalte vom Typ BoundField hinzu. Zurückgabewert ist das erzeugte Feld.
        /// </summary>
        /// <param name="gv">Der gewünschte GridView</param>
        /// <param name="HeaderText">Spaltenüberschrift</param>
        /// <param name="DataField">Name des Datenfeldes</param>
        /// <param name="DataFormatString">Optional Formatierungsstring</param>
        /// <param name="HeaderHAlign">Überschrift horizontal ausrichten</param>
        /// <param name="ItemHAlign">Inhalt horizontal ausrichten</param>
        /// <param name="Tooltip">Tooltip</param>
        public static BoundField AddBoundColumn(this GridView gv, String HeaderText, String DataField, string DataFormatString = null,
           HorizontalAlign HeaderHAlign = HorizontalAlign.Left, HorizontalAlign ItemHAlign = HorizontalAlign.Right, String Tooltip = null)
        {
            BoundField col = new BoundField();
            col.HeaderText = HeaderText;
            // The data field also becomes the sort expression, so sorting works by that field.
            col.DataField = col.SortExpression = DataField;
            if (!String.IsNullOrEmpty(DataFormatString))
            {
                // With a format string the value is rendered without HTML encoding, so the
                // formatted output, e.g. "{0:N2}", is written as is.
                col.HtmlEncode = false;
                col.HtmlEncodeFormatString = false;
                col.DataFormatString = DataFormatString;
            }
            col.HeaderStyle.HorizontalAlign = HeaderHAlign;
            col.ItemStyle.HorizontalAlign = ItemHAlign;

            gv.Columns.Add(col);

            if (Tooltip != null)
                gv.RowDataBound += (object sender, GridViewRowEventArgs e) =>
                {
                    if (e.Row.RowType == DataControlRowType.Header)
                    {
                        // The cell is found by its field at bind time, so the tooltip follows the column
                        // if columns (also a generated button column) precede it; a removed column is skipped.
                        foreach (DataControlFieldCell cell in e.Row.Cells)
                            if (cell.ContainingField == col)
                                cell.ToolTip = Tooltip;
                    }
                };

            return col;
        }
        /// <summary>
        /// Fügt eine Spalte vom Typ CheckBoxField hinzu. Zurückgabewert ist das erzeugte Feld.
        /// </summary>
        /// <param name="gv">Der gewünschte GridView</param>
        /// <param name="HeaderText">Spaltenüberschrift</param>
        /// <param name="DataField">Name des Datenfeldes</param>
        public static CheckBoxField AddCheckBoxColumn(this GridView gv, String HeaderText, String DataField)
        {
            CheckBoxField cbf = new CheckBoxField();
            cbf.HeaderText = HeaderText;
            cbf.DataField = cbf.SortExpression = DataField;
            cbf.HeaderStyle.HorizontalAlign = HorizontalAlign.Center;
            cbf.HeaderStyle.VerticalAlign = VerticalAlign.Middle;

            gv.Columns.Add(cbf);

            return cbf;
        }
    }
}
