/*
 * Builds HTML form controls as strings: each field class derives from HtmlFeld and, in Render,
 * combines the shared label and id/name helpers with its own markup, followed by HtmlTrenner. Text
 * taken from the properties goes through WebUtility.HtmlEncode before it lands in an attribute or
 * element. HeaderData separately supplies an encoded title and an optional h1 headline for a page.
 */
namespace NORDEREN.Net.Html {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Xml.Schema;

    using NORDEREN.Collections;

    /// <summary>
    /// Name serves only as display text when LabelText is null; ID fills both the id and the name
    /// attribute, so ID decides the key under which a submitted value arrives.
    /// </summary>
    public abstract class HtmlFeld {

        /// <summary>
        /// Erzeugt den HTML-Code, der zum Rendern des Feldes benötigt wird
        /// </summary>
        /// <returns>Erzeugter HTML-Code</returns>
        public abstract string Render();

        public string Name { get; set; }
        public string ID { get; set; }
        /// <summary>
        /// Text, der in das Label geschrieben wird. Standard: Es wird der Text von <see cref="Name"/> benutzt
        /// </summary>
        public string LabelText { get; set; }
        /// <summary>
        /// HTML-Code, der hinter das Feld gepackt wird (Standard: &lt;br /&gt;).
        /// </summary>
        public string HtmlTrenner = "<br />";

        public HtmlFeld(string Name, string ID) {
            this.Name = Name; this.ID = ID;
        }
        public HtmlFeld(string NameOrID) : this(NameOrID, NameOrID) { }
        /// <summary>
        /// Without arguments, a new Guid string serves as both Name and ID, so every such field
        /// gets a distinct id.
        /// </summary>
        public HtmlFeld() : this(Guid.NewGuid().ToString()) { }

        /// <summary>
        /// Erzeugt die HTML-Anzeigen des Labels
        /// </summary>
        /// <returns>Erzeugter Code für das Label</returns>
        protected string renderLabel() {
            // The for attribute points at ID, which ties the label to its field; the text falls
            // back to Name when LabelText is null.
            return string.Format("<label for='{0}'>{1}</label> ", WebUtility.HtmlEncode(ID), WebUtility.HtmlEncode(LabelText ?? Name));
        }

        /// <summary>
        /// Erzeugt den HTML-Code für die IDUndName-Konstante
        /// </summary>
        /// <returns>Erzeugter Code der IDUndName-Konstanten</returns>
        protected string IDundName() {
            return string.Format("id='{0}' name='{0}'", WebUtility.HtmlEncode(ID));
        }
    }
    public class TextFeld : HtmlFeld {
        public string Default { get; set; }
        public TextFeld(string Name, string ID) : base(Name, ID) { }
        public TextFeld(string NameOrID) : base(NameOrID) { }
        public TextFeld() : base() { }

        public override string Render() {
            string erg = "";
            erg += renderLabel();
            // A null Default encodes to null, which string.Format writes as nothing, giving
            // value=''.
            erg += string.Format("<input type='text' {0} value='{1}' />{2}", IDundName() /* 0 */, WebUtility.HtmlEncode(Default) /* 1 */, HtmlTrenner); ;
            return erg;
        }
    }

    public class JaNeinFeld : HtmlFeld {
        /// <summary>
        /// Stays Radio, the enum's first member, when never set.
        /// </summary>
        public Feldtyp Typ { get; set; }

        public JaNeinFeld(string Name, string ID) : base(Name, ID) { }
        public JaNeinFeld(string NameOrID) : base(NameOrID) { }
        public JaNeinFeld() : base() { }

        public override string Render() {
            string erg;
            switch(Typ) {
                case Feldtyp.Checkbox:
                    // The checkbox has no separate label: its text sits between the tags, and a
                    // checked box submits the encoded Name as its value.
                    erg = string.Format("<input type='checkbox' {0} value='{1}'>{2}</input>{3}", IDundName() /* 0 */, WebUtility.HtmlEncode(Name) /* 1 */, WebUtility.HtmlEncode(LabelText ?? Name) /* 2 */, HtmlTrenner);
                    break;
                case Feldtyp.Dropdown:
                    erg = renderLabel();
                    // The options carry no value attribute, so the form submits their text, Ja or
                    // Nein.
                    erg += String.Format("<select {0} size='1'><option>Ja</option><option>Nein</option></select>{1}", IDundName(), HtmlTrenner);
                    break;
                case Feldtyp.Radio:
                    erg = renderLabel();
                    // Both buttons share the same name, so only one of Ja and Nein can be selected
                    // and only its value is submitted.
                    erg += String.Format("<input type='radio' {0} value='Ja'>Ja</input><input type='radio' {0} value='Nein'>Nein</input>{1}", IDundName() /* 0 */, HtmlTrenner /* 1 */);
                    break;
                default:
                    // Reached only for a value outside the enum, e.g. a cast such as (Feldtyp)5.
                    throw new InvalidOperationException(String.Format("Rendering für Feldtyp nicht implementiert: '{0}'", Typ.ToString()));
            }
            return erg;
        }

        public enum Feldtyp {
            Radio, Dropdown, Checkbox
        }
    }

    public class Werteliste : HtmlFeld {
        public Feldtyp Typ { get; set; }

        /// <summary>
        /// Keys become option values and dictionary values the visible text; Werte must be set
        /// before Render, because a null dictionary throws there.
        /// </summary>
        public IDictionary<string, string> Werte { get; set; }

        public Werteliste(string Name, string ID) : base(Name, ID) { }
        public Werteliste(string NameOrID) : base(NameOrID) { }
            public Werteliste() : base() { }

            public override string Render() {
                StringBuilder erg = new StringBuilder();
                erg.Append(renderLabel());
                // Dropdown adds size='1'; Listbox emits no size attribute.
                erg.AppendFormat("<select {0} {1}>", IDundName() /* 0 */, Typ == Feldtyp.Dropdown ? "size='1'" : "" /* 1 */);
                // Options appear in the order in which the dictionary enumerates its keys.
                foreach(string Wert in Werte.Keys)
                    erg.AppendFormat("<option value='{0}'>{1}</option>", WebUtility.HtmlEncode(Wert) /* 0 */, WebUtility.HtmlEncode(Werte[Wert]) /* 1 */);
                erg.AppendFormat("</select>{0}", HtmlTrenner);
                return erg.ToString();
        }

        public enum Feldtyp { Dropdown, Listbox }
    }

    public class HeaderData {
        public string Title;
        public string Headline;

        /// <summary>
        /// Gibt einen gültigen Titel zurück
        /// </summary>
        /// <returns>Der Titel oder ein Leerstring</returns>
        internal string getTitle() {
            return WebUtility.HtmlEncode(Title ?? "");
        }
        /// <summary>
        /// Gibt eine gültige Headline zurück
        /// </summary>
        /// <returns>Die Headline als h1 oder ein Leerstring</returns>
        internal string getHeadline() {
            // A null and an empty headline both yield no markup, while getTitle turns a null Title
            // into an empty string.
            if(string.IsNullOrEmpty(Headline)) return "";
            return string.Format("<h1>{0}</h1>", WebUtility.HtmlEncode(Headline));
        }
        
    }
}
