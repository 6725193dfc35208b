/*
 * Drives Web Forms pages and control helpers without a web server. A SimpleWorkerRequest subclass
 * feeds a page either a GET or a POST form body, and the output is captured in a StringWriter. The
 * grid test makes two requests on fresh page instances. First it GETs the page and parses the
 * rendered inputs the way a browser would. Then it posts them back with one field changed. The
 * second test renders controls directly and checks the extension methods for tables, grid columns,
 * drop-down lists, tree views and control lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using NORDEREN.GUI;
using Xunit;

namespace Tests.Net
{
    /// <summary>Seite mit einem BulkEditGridView und seinem Speichern-Button; merkt sich, welche Zeilen gespeichert wurden.</summary>
    public class GridSeite : WebPageEx
    {
        public BulkEditGridView Grid;
        public List<string> Gespeichert = new List<string>();

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var form = new HtmlForm { ID = "form1" };
            Controls.Add(form);
            // SaveButtonID ties the grid to the button added below, by that button's ID.
            Grid = new BulkEditGridView { ID = "grid", AutoGenerateColumns = false, DataKeyNames = new[] { "ID" }, SaveButtonID = "speichern" };
            Grid.AddBoundColumn("Name", "Name");
            Grid.AddCheckBoxColumn("Aktiv", "Aktiv");
            // Records each row the grid saves as "ID:Name:Aktiv", with Aktiv taken from the
            // checkbox column.
            Grid.RowUpdating += (s, a) => { Gespeichert.Add($"{a.Keys["ID"]}:{a.NewValues["Name"]}:{a.NewValues["Aktiv"]}"); };
            form.Controls.Add(Grid);
            form.Controls.Add(new Button { ID = "speichern", Text = "Speichern" });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Data is bound only on the first request. On postback the rows and the "Stand" value
            // must come back from view state.
            if (!IsPostBack) {
                var dt = new DataTable();
                dt.Columns.Add("ID", typeof(int)); dt.Columns.Add("Name"); dt.Columns.Add("Aktiv", typeof(bool));
                dt.Rows.Add(1, "Müller", true); dt.Rows.Add(2, "Meier", false); dt.Rows.Add(3, "Schulz", true);
                Grid.DataSource = dt;
                Grid.DataBind();
                SetViewState(Grid, "Stand", "geladen");
            } else
                ShowToastr("Stand: " + GetViewState<string>(Grid, "Stand"), "Grid", "Success");
        }
    }

    public class WebFormsTests
    {
        /// <summary>Eine Anfrage an die Seite, ohne Webserver: GET, oder POST mit Formulardaten.</summary>
        class Anfrage : SimpleWorkerRequest
        {
            /// <summary>
            /// A null body marks a GET; otherwise the request is a POST carrying this form data.
            /// </summary>
            readonly byte[] body;
            public Anfrage(string formular, TextWriter output) : base("/", AppDomain.CurrentDomain.BaseDirectory, "seite.aspx", "", output)
            { body = formular == null ? null : Encoding.UTF8.GetBytes(formular); }
            public override string GetHttpVerbName() => body == null ? "GET" : "POST";
            public override string GetKnownRequestHeader(int index)
            {
                // Without the form content type and length, the runtime would not parse the posted
                // body into Request.Form.
                if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (body != null && index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
            public override string MapPath(string virtualPath) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('/'));
            public override byte[] GetPreloadedEntityBody() => body;
            /// <summary>
            /// The whole body is handed over up front, so the runtime never tries to read more from
            /// the request.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;
        }

        static WebFormsTests()
        {
            // die Anwendung, zu der die Seiten gehören: "/" im Ausgabeordner der Tests
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            // The static constructor runs before the first test in this class creates any request.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        static string Aufruf(Page seite, string formular = null)
        {
            var html = new StringWriter();
            // HttpContext.Current is set as well, for code that reads the current context instead
            // of the one passed in.
            var ctx = HttpContext.Current = new HttpContext(new Anfrage(formular, html));
            seite.ProcessRequest(ctx);
            // Flush pushes the buffered response through the worker request into html before html
            // is read.
            ctx.Response.Flush();
            return html.ToString();
        }

        /// <summary>Das Formular, wie ein Browser es absendet: versteckte Felder und Textfelder, angehakte Checkboxen.</summary>
        static Dictionary<string, string> Formular(string html)
        {
            var felder = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(html, "<input[^>]*>")) {
                // Attribute values are HTML-decoded, so values such as the view state are posted
                // as the browser would post them.
                string Attr(string n) { var a = Regex.Match(m.Value, n + "=\"([^\"]*)\""); return a.Success ? WebUtility.HtmlDecode(a.Groups[1].Value) : null; }
                string typ = Attr("type");
                // Like a browser, this skips unchecked checkboxes and sends a checked one as "on".
                // A missing value becomes "".
                if (typ == "hidden" || typ == "text" || (typ == "checkbox" && m.Value.Contains("checked")))
                    felder[Attr("name")] = typ == "checkbox" ? "on" : Attr("value") ?? "";
            }
            return felder;
        }

        /// <summary>
        /// Keys are URL-encoded too, because control names contain "$".
        /// </summary>
        static string Kodiert(Dictionary<string, string> felder) => string.Join("&", felder.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value)));

        [Fact]
        public void BulkEditGridView_speichert_nur_geaenderte_Zeilen()
        {
            string html = Aufruf(new GridSeite());
            var felder = Formular(html);
            // Text inputs of the grid are named with the prefix "grid$"; exactly one holds
            // "Meier".
            var textfelder = felder.Keys.Where(k => k.StartsWith("grid$")).Where(k => felder[k] == "Meier").ToList();
            Assert.Single(textfelder);
            // Three text inputs, one Name box per row, show that all rows render as editable at
            // once.
            Assert.Equal(3, Regex.Matches(html, "type=\"text\"").Count);

            felder[textfelder[0]] = "Meier-Lüdenscheid";
            // Posting the button's name makes this postback a click on the save button.
            felder["speichern"] = "Speichern";
            var seite = new GridSeite();
            html = Aufruf(seite, Kodiert(felder));
            // Only row 2 changed, so only row 2 is saved. Aktiv is False because its checkbox was
            // unchecked and therefore left out of the form.
            Assert.Equal(new[] { "2:Meier-Lüdenscheid:False" }, seite.Gespeichert);
            // "geladen" was stored in view state on the GET. Seeing it here shows that view state
            // survived the round trip.
            Assert.Contains("toastr.success('Stand: geladen', 'Grid');", html);
        }
    
        static string Html(Control c)
        {
            var sw = new StringWriter();
            c.RenderControl(new HtmlTextWriter(sw));
            return sw.ToString();
        }

        [Fact]
        public void Tabellen_Spalten_Listen_und_Baeume_werden_gefuellt()
        {
            var t = new Table();
            t.AddLabelsRow("Name", "Ort");
            t.AddTextsRow("Müller", "Kiel");
            // Each argument is "text;url[;target]". "kaputt" has no ";" and yields an empty
            // anchor, checked below.
            t.AddHyperlinkRow("Start;/start.aspx", "Hilfe;/hilfe.aspx;_blank", "kaputt");
            string html = Html(t);
            Assert.Contains("<td><span>Name</span></td><td><span>Ort</span></td>", html);
            Assert.Contains("<td>Müller</td><td>Kiel</td>", html);
            Assert.Contains("<a href=\"/start.aspx\">Start</a>", html);
            Assert.Contains("<a href=\"/hilfe.aspx\" target=\"_blank\">Hilfe</a>", html);
            Assert.Contains("<td><a></a></td>", html);
            // Converting the string to HyperLinkEx and back returns the same "text;url;target"
            // string.
            Assert.Equal("Hilfe;/hilfe.aspx;_blank", (string)(HyperLinkEx)"Hilfe;/hilfe.aspx;_blank");

            var dt = new DataTable();
            dt.Columns.Add("Betrag", typeof(decimal)); dt.Columns.Add("Aktiv", typeof(bool));
            dt.Rows.Add(1234.5m, true);
            var gv = new GridView { AutoGenerateColumns = false, AutoGenerateSelectButton = true };
            gv.AddBoundColumn("Betrag", "Betrag", "{0:N2} €", Tooltip: "in Euro");
            gv.AddCheckBoxColumn("Aktiv", "Aktiv");
            gv.DataSource = dt;
            gv.DataBind();
            html = Html(gv);
            Assert.Contains("<th title=\"in Euro\" align=\"left\" scope=\"col\">Betrag</th>", html);
            // The expected "1.234,50" needs a current culture with "." for groups and "," for
            // decimals. The amount cell is right-aligned.
            Assert.Contains("align=\"right\">1.234,50 €</td>", html);
            Assert.Contains("checked=\"checked\"", html);

            var dd = new DropDownList();
            dd.AddList(new[] { "A", "b" });
            dd.AddDictionary(new System.Collections.Hashtable { { "c", "Drei" } });
            dd.AddEmptyItem();
            dd.AddEmptyItem(true);
            dd.SetSelectedI("B");
            // The empty item was added twice and after the others, yet the list expects one empty
            // entry, placed first.
            Assert.Equal(new[] { ":", "A:A", "b:b", "c:Drei" }, dd.Items.Cast<ListItem>().Select(i => i.Value + ":" + i.Text));
            // SetSelectedI("B") selected the item whose value is "b".
            Assert.Equal("b", dd.SelectedValue);

            var tv = new TreeView();
            var wurzel = new TreeNode("Wurzel", "w") { Checked = true };
            var kind = new TreeNode("Kind", "k") { Checked = true };
            var enkel = new TreeNode("Enkel", "e");
            tv.Nodes.Add(wurzel); wurzel.ChildNodes.Add(kind); kind.ChildNodes.Add(enkel);
            // Find reaches the grandchild by its value; an unknown value yields null.
            Assert.Same(enkel, tv.Find("e"));
            Assert.Null(tv.Find("x"));
            Assert.Equal(new[] { wurzel }, tv.CheckedNodes(false));
            // With false only top-level nodes are considered. With true the search goes down the
            // tree, and the unchecked Enkel is left out.
            Assert.Equal(new[] { wurzel, kind }, tv.CheckedNodes(true));

            var seite = new Page();
            var uc = new UserControl();
            seite.Controls.Add(new Panel());
            seite.Controls[0].Controls.Add(uc);
            var lbl = new Label { ID = "lbl" };
            uc.Controls.Add(lbl);
            // The UserControl is a naming container, so Page.FindControl does not look inside it;
            // RecursiveFindControl does.
            Assert.Null(seite.FindControl("lbl"));
            Assert.Same(lbl, seite.RecursiveFindControl("lbl"));
        }
    }
}
