using System.Web.UI;

namespace NORDEREN.GUI
{
    /// <summary>
    /// Search helpers for Web Forms control trees.
    /// </summary>
    public static class ControlEx
    {
        /// <summary>
        /// DIe Find-Methode sucht immer nur eine Ebene tief, wenn sie ein Steuerelement findet. Diese Methode findet auch solche, die mehr als eine Ebene tief sind.
        /// </summary>
        public static Control RecursiveFindControl(this Control Parent, string controlName)
        {
            // Depth-first: each level tries FindControl first, then descends into children in
            // order, returning the first match.
            Control c = Parent.FindControl(controlName);
            if (c != null)
                return c;
            else
            {
                foreach (Control ctrl in Parent.Controls)
                {
                    c = RecursiveFindControl(ctrl, controlName);
                    if (c != null)
                        return c;
                }
            }
            return null;
        }

    }
}
