/*
 * Lets a HyperLink be written as a string "text;url" or "text;url;target", and converted back.
 */
using System;
using System.Web.UI.WebControls;

namespace NORDEREN.GUI
{
    public class HyperLinkEx : HyperLink
    {
        public static implicit operator HyperLinkEx(string s)
        {
            String[] ss = s.Split(';');
            // Any other part count yields an empty link.
            if (ss.Length < 2 || ss.Length > 3) return new HyperLinkEx();

            HyperLinkEx hle = new HyperLinkEx();
            hle.Text = ss[0];
            hle.NavigateUrl = ss[1];
            if (ss.Length > 2)
                hle.Target = ss[2];
            return hle;
        }
        public static implicit operator string(HyperLinkEx h)
        {
            // For example, "Home;/" gives Text "Home" and NavigateUrl "/", and it converts back as
            // "Home;/;".
            return String.Format("{0};{1};{2}", h.Text, h.NavigateUrl, h.Target);
        }
    }
}
