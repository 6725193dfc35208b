/*
 * Appends one cell per given value to a table row, in argument order. Each value becomes a Label,
 * plain cell text or a hyperlink.
 */
using System;
using System.Web.UI.WebControls;

namespace NORDEREN.GUI
{
    public static class TableRowEx
    {
        public static void AddLabels(this TableRow tr, params String[] Texte)
        {
            foreach (String s in Texte)
            {
                Label lbl = new Label();
                lbl.Text = s;
                TableCell tc = new TableCell();
                tc.Controls.Add(lbl);
                tr.Cells.Add(tc);
            }
        }
        /// <summary>
        /// Unlike AddLabels, the string becomes the cell's own Text, with no child control.
        /// </summary>
        public static void AddTexts(this TableRow tr, params String[] Texte)
        {
            foreach (String s in Texte)
            {
                TableCell tc = new TableCell();
                tc.Text = s;
                tr.Cells.Add(tc);
            }
        }
        /// <summary>
        /// Each string is "text;url" with an optional target: "text;url;target".
        /// </summary>
        public static void AddHyperlinks(this TableRow tr, params String[] Hyperlinks)
        {
            HyperLinkEx[] hls = new HyperLinkEx[Hyperlinks.Length];
            for (int i = 0; i < Hyperlinks.Length; i++)
                hls[i] = Hyperlinks[i];
            // A HyperLinkEx[] binds to the HyperLink[] overload through array covariance, not back
            // to this one.
            tr.AddHyperlinks(hls);
        }
        public static void AddHyperlinks(this TableRow tr, params HyperLink[] Hyperlinks)
        {
            foreach (HyperLink s in Hyperlinks)
            {
                TableCell tc = new TableCell();
                tc.Controls.Add(s);
                tr.Cells.Add(tc);
            }
        }

    }
}
