using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using NORDEREN.Sys;

namespace NORDEREN.GUI
{
    /// <summary>
    /// Helfer für Steuerelemente, die von ListControl erben.
    /// </summary>
    public static class ListControlEx
    {
        /// <summary>
        /// Fügt ein leeres Element am Anfang hinzu.
        /// </summary>
        public static void AddEmptyItem(this ListControl lc, bool Selected)
        {
            // Reuses an existing empty-value item so repeated calls never add a second one.
            ListItem li = lc.Items.FindByValue("");
            if (li == null)
                lc.Items.Insert(0, li = new ListItem("", ""));

            // Only sets this item's flag; other selected items are not cleared.
            li.Selected = Selected;
        }
        public static void AddEmptyItem(this ListControl lc) { AddEmptyItem(lc, false); }

        /// <summary>
        /// Fügt ein Dictionary hinzu.
        /// </summary>
        /// <param name="lc">Das generische Auswahlsteuerelement</param>
        /// <param name="d">Das Dictionary</param>
        /// <param name="Clear">Optional Alte Elemente löschen</param>
        public static void AddDictionary(this ListControl lc, System.Collections.IDictionary d, bool Clear = false, Object SelectedKey = null)
        {
            // Without Clear the entries are appended after the existing items, so duplicates are
            // possible.
            if (Clear)
                lc.Items.Clear();

            // Values become the item text and keys the item value, both via ToString, so a null
            // value throws NullReferenceException.
            foreach (Object key in d.Keys)
                lc.Items.Add(new ListItem()
                {
                    Text = d[key].ToString(),
                    Value = key.ToString(),
                    Selected = (SelectedKey != null && SelectedKey.Equals(key))
                });
        }
        /// <summary>
        /// Fügt eine Liste hinzu.
        /// </summary>
        /// <param name="lc">Das generische Auswahlsteuerelement</param>
        /// <param name="l">Die Liste</param>
        /// <param name="Clear">Optional altes Elemente löschen</param>
        public static void AddList(this ListControl lc, System.Collections.IList l, bool Clear = true, Object SelectedValue = null)
        {
            // Unlike AddDictionary, Clear defaults to true here.
            if (Clear) lc.Items.Clear();
            foreach (Object el in l)
                lc.Items.Add(new ListItem() { Selected = (SelectedValue != null && SelectedValue.Equals(el)), Text = el.ToString(), Value = el.ToString() });
        }

        /// <summary>
        /// Setzt ein Item der Liste auf selektiert ohne Beachtung der Groß-/Kleinschreibung
        /// </summary>
        public static void SetSelectedI(this ListControl lc, object val)
        {
            string sval = null;
            // A null val becomes a null string; matching then depends on Equali's handling of
            // null.
            if(val != null)
                sval = val.ToString();

            // Selects the first match only and keeps the list's own spelling of the value.
            foreach (ListItem li in lc.Items)
                if (li.Value.Equali(sval, StringComparison.InvariantCultureIgnoreCase))
                {
                    lc.SelectedValue = li.Value;
                    break;
                }
        }
    }
}
