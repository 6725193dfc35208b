/*
 * Base page that keeps per-control values and per-page data across postbacks. SetViewState and
 * GetViewState store a dictionary in the page's view state under the control's ID; reads return
 * the caller's default when the entry or key is absent. GUID puts a fresh identifier into view
 * state on first read. ViewBag uses that identifier as the session key of a dictionary, so each
 * rendered page instance has its own store within the shared session.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace NORDEREN.GUI
{
    public class WebPageEx : Page
    {
        /// <summary>
        /// Übergibt einen Wert an ein Websteuerelement.
        /// Achtung: Verwendbar für alle Steuerelemente, die von System.Web.UI.WebControls.WebControl erben!
        /// </summary>
        /// <param name="ctrl">Das Steuerelement</param>
        /// <param name="Key">Der Indexwert</param>
        /// <param name="Value">Der zu setzende Wert</param>
        /// <param name="Overwrite">Überschreiben, falls vorhanden?</param>
        public void SetViewState(WebControl ctrl, Object Key, Object Value, bool Overwrite = true)
        {
            // Without an ID there is no view-state key under which to group the control's values.
            if (string.IsNullOrEmpty(ctrl.ID))
                throw new InvalidOperationException("Das Steuerelement muss eine ID besitzen!");

            Object data = ViewState[ctrl.ID];
            if (data == null)
                ViewState[ctrl.ID] = data = new Dictionary<object, object>();

            if (data is IDictionary<object, object>)
            {
                IDictionary<object, object> d = (IDictionary<object, object>)data;
                // With Overwrite false, an existing key throws instead of being replaced; with
                // true, the value is replaced or added.
                if (!Overwrite && d.ContainsKey(Key))
                    throw new InvalidOperationException(String.Format("Der Wert unter dem Schlüssel {0} existiert bereits!", Key));
                d[Key] = Value;
            }
            else
                throw new InvalidOperationException(String.Format("Zu dem Websteuerelement sind bereits Daten hinterlegt. Es handelt sich aber um kein IDictionary<object, object>, sondern um '{0}'", data.GetType().Name));
        }

        /// <summary>
        /// Liefert den Wert eines Indexes des ViewStates eines Websteuerelements.
        /// </summary>
        /// <param name="ctrl">Das Websteuerelement. Nur Elemente, die von WebControl erben.</param>
        /// <param name="Key">Der Indexschlüssel (String oder Int)</param>
        public object GetViewState(WebControl ctrl, Object Key, Object Standard = null)
        {
            if (string.IsNullOrEmpty(ctrl.ID))
                throw new InvalidOperationException("Das Steuerelement muss eine ID besitzen!");

            Object data = ViewState[ctrl.ID];
            if (data == null)
                return Standard;    // wenn nichts vorhanden ist, wird das Standardobjekt zurück gegeben

            if (data is IDictionary<object, object>)
            {
                IDictionary<object, object> d = (IDictionary<object, object>)data;
                if (!d.ContainsKey(Key))
                    return Standard;

                return d[Key];
            }
            else
                throw new InvalidOperationException(String.Format("Zu dem Websteuerelement sind bereits Daten hinterlegt. Es handelt sich aber um kein IDictionary<object, object>, sondern um '{0}'", data.GetType().Name));
        }
        public T GetViewState<T>(WebControl ctrl, Object Key, T Standard = default(T))
        {
            if (string.IsNullOrEmpty(ctrl.ID))
                throw new InvalidOperationException("Das Steuerelement muss eine ID besitzen!");

            Object data = ViewState[ctrl.ID];
            if (data == null)
                return Standard;    // wenn nichts vorhanden ist, wird das Standardobjekt zurück gegeben

            if (data is IDictionary<object, object>)
            {
                IDictionary<object, object> d = (IDictionary<object, object>)data;
                if (!d.ContainsKey(Key))
                    return Standard;

                // The cast needs the exact stored type: an int stored under the key cannot be read
                // as long and throws InvalidCastException.
                return (T)d[Key];
            }
            else
                throw new InvalidOperationException(String.Format("Zu dem Websteuerelement sind bereits Daten hinterlegt. Es handelt sich aber um kein IDictionary<object, object>, sondern um '{0}'", data.GetType().Name));
        }

        protected Guid GUID
        {
            get
            {
                if (ViewState["GUID"] == null)
                    ViewState["GUID"] = Guid.NewGuid();
                // Because it is kept in view state, the same value returns on every postback of
                // this page, while a new page request starts without one.
                return (Guid)ViewState["GUID"];
            }
        }

        protected Dictionary<string, object> ViewBag
        {
            get
            {
                // Keyed by the GUID string, so two separately requested copies of the page each
                // get their own dictionary in one session.
                if (Session[GUID.ToString()] == null)
                    Session[GUID.ToString()] = new Dictionary<string, object>();
                return (Dictionary<string, object>)Session[GUID.ToString()];
            }
        }

        /// <summary>
        /// Missing keys give default(T), that is null, 0, 0m or DateTime.MinValue for GetS, GetD,
        /// GetM and GetT. Present values go through Convert.ChangeType, so a stored string "2.5"
        /// reads as 2.5 through GetD under a culture that uses a period as decimal point.
        /// </summary>
        private T GetVal<T>(string key) { if (ViewBag.ContainsKey(key)) return (T)Convert.ChangeType(ViewBag[key], typeof(T)); else return default(T); }
        protected String GetS(string key) { return GetVal<string>(key); }
        protected double GetD(string key) { return GetVal<double>(key); }
        protected Decimal GetM(string key) { return GetVal<Decimal>(key); }
        protected DateTime GetT(string key) { return GetVal<DateTime>(key); }

        public void ShowToastr(string message, string title, string type = "info")
        {
            // The fixed key registers at most one toast per page type per response, and a second
            // call is ignored. Message and title are escaped for a JavaScript string literal, and
            // type is lowercased to pick the method, so "Warning" calls toastr.warning.
            this.ClientScript.RegisterStartupScript(this.GetType(), "toastr_message",
                String.Format("toastr.{0}('{1}', '{2}');", type.ToLower(), HttpUtility.JavaScriptStringEncode(message), HttpUtility.JavaScriptStringEncode(title)), true);
        }
    }
}
