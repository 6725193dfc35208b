/*
 * Collects HtmlFeld instances grouped by a Bereich name and renders them into a complete page.
 * Render wraps every named group in a collapsible fieldset and places unnamed fields bare. It
 * fills that markup into an HTML skeleton embedded as an assembly resource, then runs the page
 * through Tidy to produce indented XHTML in UTF-8.
 */
namespace NORDEREN.Net.Html {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    using NORDEREN.Net.Html;
    using NORDEREN.Reflection;

    using TidyManaged;

    public class Generator {
        public enum FieldsetOrder {
            Unordered, SetsFirst, SetsLast
        }

        public enum AggregationType {
            Unaggregated, Tabs, Toggle
        }

        public HeaderData HeaderData;

        Feldliste felder = new Feldliste();

        /// <summary>
        /// Fields are stored in Feldliste under Bereich; Render later wraps each non-empty Bereich
        /// in its own fieldset.
        /// </summary>
        public void Add(HtmlFeld feld, string Bereich = null) {
            felder.Add(feld, Bereich);
        }

        public string HtmlTrenner = "<br />";

        public bool GenerateWholePage = false;

        public FieldsetOrder UnorderedOrder = FieldsetOrder.Unordered;

        public AggregationType UnaggregatedType = AggregationType.Unaggregated;

        /// <summary>
        /// Anzahl der Felder in einer Fieldset-Gruppe
        /// </summary>
        public int FieldsetFieldsCount = 15;

        public string Render() {
            StringBuilder erg = new StringBuilder();

            foreach(var Bereich in felder.Bereiche.Keys) {
                if(!string.IsNullOrEmpty(Bereich)) erg.Append(renderFieldset(felder.Bereiche[Bereich], Bereich)); else erg.Append(renderFields(felder.Bereiche[Bereich]));
            }

            var assembly = Assembly.GetExecutingAssembly();
            // The skeleton is looked up as <assembly name>.Net.Html.Geruest.html, e.g.
            // NORDEREN.Net.Html.Geruest.html for an assembly named NORDEREN; a missing resource
            // yields a null stream, and the StreamReader constructor then throws.
            var sr = new System.IO.StreamReader(assembly.GetManifestResourceStream(String.Format("{0}.Net.Html.Geruest.html", assembly.GetName().Name)));
            var strHTML = sr.ReadToEnd();
            // Without HeaderData the page gets no title and no headline, but still its form.
            var kopf = HeaderData ?? new HeaderData();
            // Replace swaps every occurrence of %Title%, %Header%, %Action% and %Form%; if the
            // skeleton lacks a placeholder, that value simply does not appear.
            strHTML = strHTML.Replace("%Title%", kopf.getTitle()).Replace("%Header%", kopf.getHeadline());
            strHTML = strHTML.Replace("%Action%", "Tarifrechner.aspx").Replace("%Form%", erg.ToString());

            // Tidy liest UTF-8; der Text geht ohne Umweg über eine Codepage hinein, die Zeichen verlöre
            var ms           = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(strHTML));
            
            using(var doc = Document.FromStream(ms)) {
                doc.AddTidyMetaElement = false;
                doc.AddVerticalSpace = true;
                doc.IndentBlockElements = AutoBool.Auto;
                doc.IndentSpaces = 2;
                doc.LineBreakBeforeBR = true;
                doc.LowerCaseLiterals = true;
                doc.UseColorNames = true;
                doc.WrapAt = 128;
                doc.OutputXhtml = true;
                doc.Markup = true;
                doc.AddXmlDeclaration = true;
                doc.CharacterEncoding = TidyManaged.EncodingType.Utf8;
                doc.InputCharacterEncoding = TidyManaged.EncodingType.Utf8;
                doc.OutputCharacterEncoding = TidyManaged.EncodingType.Utf8;
                // The options set above come before CleanAndRepair, so they govern how Tidy
                // repairs and formats the markup.
                doc.CleanAndRepair();
                doc.AttributeSortType = SortStrategy.Alphabetical;
                strHTML = doc.Save();
                // Removes any DOCTYPE that Tidy wrote, while the XML declaration requested above
                // stays at the top of the output.
                strHTML = System.Text.RegularExpressions.Regex.Replace(strHTML, @"<!DOCTYPE[^>]*>", "", System.Text.RegularExpressions.RegexOptions.Multiline);
                return strHTML;
            }
        }

        private string renderFields(List<Feldliste.Element> elemente) {
            StringBuilder erg = new StringBuilder();
            foreach(var element in elemente) erg.Append(element.Feld.Render());
            return erg.ToString();
        }
        
        private string renderFieldset(List<Feldliste.Element> elemente, string Bereich) {
            StringBuilder erg = new StringBuilder();
            // The legend link calls a toggle script with the div's id, which is the Bereich name
            // plus Div; e.g. Bereich Adresse gives AdresseDiv.
            erg.AppendFormat("<fieldset><legend><a href='#' onclick='toggle(\"{0}Div\")'>{0}</a></legend><div ID='{0}Div'>", Bereich);
            erg.Append(renderFields(elemente));
            erg.AppendFormat("</div></fieldset> <!-- Ende Fieldset {0} -->", Bereich);
            return erg.ToString();
        }
    }
}
