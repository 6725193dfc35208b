/*
 * Turns the lines of a page layout description into page objects. Seite.CreateInstance takes one
 * line per call: it ignores lines starting with "--" and collects lines from "TABELLE " to "ENDE
 * TABELLE" in static fields. A collected table becomes a SeitenTabelle, which feeds its inner
 * lines back through Seite.CreateInstance. Any other line becomes a SeitenLinie when it starts
 * with "Linie", and a SeitenText otherwise. The typed collections reject any value that is not of
 * their element type. Because the table state is static, lines must be fed one after another in
 * order.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Diagnostics;
using System.Linq;

namespace NORDEREN.Text.Seiten
{
	[Serializable()]
	public class SeitenParserFehler : Exception
	{
		public SeitenParserFehler(string Message)
			: base(Message) {}
	}

	[System.Diagnostics.DebuggerNonUserCode]
	public class SeitenObjektCollection : System.Collections.CollectionBase
	{
		public SeitenObjekt this[int index]
		{
			get { return (SeitenObjekt)(this.List[index]); }
			set { this.List[index] = value; }
		}
		public int Add(SeitenObjekt value)
		{
			return this.List.Add(value);
		}
		public int IndexOf(SeitenObjekt value)
		{
			return this.List.IndexOf(value);
		}
		public void Insert(int index, SeitenObjekt value)
		{
			this.List.Insert(index, value);
		}
		public void Remove(SeitenObjekt value)
		{
			this.List.Remove(value);
		}

		public bool Contains(SeitenObjekt value)
		{
			return this.List.Contains(value);
		}

		/// <summary>
		/// These hooks also guard the untyped IList members, so a value that is not a SeitenObjekt
		/// throws ArgumentException however it is added, set or removed.
		/// </summary>
		protected override void OnInsert(int index, Object value)
		{
			if (!(value is SeitenObjekt))
				throw new ArgumentException("value must be of type SeitenObjekt.",
										"value");
		}
		protected override void OnRemove(int index, Object value)
		{
			if (!(value is SeitenObjekt))
				throw new ArgumentException("value must be of type SeitenObjekt.",
										"value");
		}
		protected override void OnSet(int index, Object oldValue,
										  Object newValue)
		{
			if (!(newValue is SeitenObjekt))
				throw new ArgumentException("newValue must be of type SeitenObjekt.",
										"newValue");
		}
		protected override void OnValidate(Object value)
		{
			if (!(value is SeitenObjekt))
				throw new ArgumentException("value must be of type SeitenObjekt.");
		}
	}

	public class Seite
	{
        public int PageWidth;
        public int PageHeight;

        public int BorderLeft;
        public int BorderRight;
        public int BorderTop;
        public int BorderBottom;

        /// <summary>
        /// inTabelle is above zero while a table's lines are being collected, and buffer holds
        /// those lines, one per "\n".
        /// </summary>
        static int inTabelle = 0;
        static string buffer;
        /// <summary>
        /// Saves inTabelle while the table constructor runs, because that constructor calls
        /// CreateInstance again and may change it.
        /// </summary>
        static Stack context = new Stack(5);
		public static SeitenObjekt CreateInstance(string s)
		{
			// Lines starting with "--" give null, as does every line taken into a table before its
			// end; callers skip null results.
			if (s.StartsWith("--")) return null;

            if (inTabelle > 0)
            {
                // Inside a table, every line is buffered, a nested "TABELLE " line too, and the
                // first "ENDE TABELLE" closes it.
                buffer += (s + "\n");
                if (s.StartsWith("ENDE TABELLE"))
                {
                    context.Push(inTabelle);
                    context.Push(buffer);
                    inTabelle = 0;
                    buffer = "";
                    // The buffer is popped straight back, and its trailing "\n" is trimmed so the
                    // last line split off is "ENDE TABELLE".
                    SeitenTabelle sT = new SeitenTabelle(((string)context.Pop()).Trim("\n".ToCharArray()));
                    inTabelle = (int)context.Pop();
                    // The counter restored from the stack is lowered, so collection ends after
                    // this table.
                    inTabelle--;
                    buffer = "";
                    return sT;
                }
            }
            else
            if (s.StartsWith("TABELLE "))
            {
                inTabelle++;
                buffer += (s + "\n");
            }
            else
                return SeitenElement.CreateInstance(s);
            return null;


		}

        public SeitenObjektCollection liste = new SeitenObjektCollection();
	}

	/// <summary>
	/// Abstrakte Klasse "SeitenObjekt"
	/// </summary>
	public class SeitenObjekt
	{
        /// <summary>
        /// Wer sich hier reinquaelt ist selbst schuld!!!
        /// </summary>
        protected SeitenObjekt() { }
	}
	
	/// <summary>
	/// Abstrakte Klasse das jedes Element repräsentiert
	/// </summary>
	public class SeitenElement : SeitenObjekt
	{	
		/// <summary>
		/// X-Koordiante
		/// </summary>
		public int x;
		/// <summary>
		/// Y-Koordiante
		/// </summary>
		public int y;
		/// <summary>
		/// Die Seite auf der das Element dargestellt werden soll
		/// </summary>
		public int page;
		/// <summary>
		/// Die Farbe in der das Element erscheinen soll;
		/// Wird momentan ignoriert, bzw ist schwarz
		/// </summary>
		public Color color = Color.Black;
		/// <summary>
		/// maximale Breite des Elements
		/// </summary>
		public int maxWidth = Int32.MaxValue;
		/// <summary>
		/// maximale Höhe des Elements
		/// </summary>
		public int maxHeight = Int32.MaxValue;
        /// <summary>
        /// Set from field 7 of a text line; an empty field leaves it false.
        /// </summary>
        public bool relative = false;
		
		public SeitenElement()
		{}

		/// <summary>
		/// Lines starting with "Linie" give a line; every other line is read as text.
		/// </summary>
		public static SeitenElement CreateInstance(string s)
		{
			if (s.StartsWith("Linie")) {return new SeitenLinie(s);}
			else return new SeitenText(s);
		}
	}

	/// <summary>
	/// Konkrete Implementation des Elements Linie
	/// </summary>
	public class SeitenLinie : SeitenElement
	{
		/// <summary>
		/// Fields after the first give page, x and y; a missing field gives 0. A non-numeric field
		/// throws FormatException from Convert.ToInt32.
		/// </summary>
		public SeitenLinie(string s){
			string[] zerlegt = s.Split(";".ToCharArray());

			this.page = zerlegt.Length > 1 ? Convert.ToInt32(zerlegt[1]) : 0;
			this.x = zerlegt.Length > 2 ? Convert.ToInt32(zerlegt[2]) : 0;
			this.y = zerlegt.Length > 3 ? Convert.ToInt32(zerlegt[3]) : 0;
		}
	}

	/// <summary>
	/// Konkrete Implementation des Elements Text
	/// </summary>
	public class SeitenText : SeitenElement
	{
		public enum eAlignment {alLeft, alRight, alCenter};
		public enum eDataType {eString, eDateTime, eCurrency}

		public string Text = null;
		public string Prefix = null;
		public string Postfix = null;
		public eAlignment Alignment = eAlignment.alLeft;
		public eDataType Datentyp = eDataType.eString;
		public string Format = null;
		public string FontName = "Times-Roman";
		public int FontSize = 12;
		public int Gruppe = -1;

		/// <summary>
		/// Fields split on ';' are read by position: 0 text, 1 page, 2 x, 3 y, 4 max width, 5 font
		/// size, 6 font name, 7 relative, 8 data type, 9 format, 10 group, 11 colour. Fields that
		/// are missing keep their defaults, and more than twelve fields throw.
		/// </summary>
		public SeitenText(string s)
		{
			string[] zerlegt = s.Split(";".ToCharArray());

			for (int i = 0; i < zerlegt.Length; ++i)
			{
                switch (i)
                {
                    case 0:
                        // Quoted parts are searched in the first field only.
                        // Example: "\"Nr. \"Kunde" gives Prefix "Nr. " and Text "Kunde".
                        System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"\""[^\""]*\""");
                        System.Text.RegularExpressions.MatchCollection mC = r.Matches(zerlegt[0]);
                        switch (mC.Count)
                        {
                            case 0:
                                this.Text = zerlegt[0];
                                break;
                            case 1:
                                // With one quoted part, a line starting with a quote has it as
                                // prefix; otherwise the part is a postfix and the text is what
                                // precedes it.
                                if (s.StartsWith("\""))
                                {
                                    this.Prefix = mC[0].Value.Trim("\"".ToCharArray());
                                    this.Text = zerlegt[0].Substring(mC[0].Value.Length);
                                }
                                else
                                {
                                    this.Postfix = mC[0].Value.Trim("\"".ToCharArray());
                                    this.Text = zerlegt[0].Substring(0, mC[0].Index);
                                }
                                break;
                            // Example: "\"<\"Name\">\"" gives Prefix "<", Text "Name" and Postfix
                            // ">". Three or more quoted parts throw.
                            case 2:
                                this.Postfix = mC[1].Value.Trim("\"".ToCharArray());
                                this.Prefix = mC[0].Value.Trim("\"".ToCharArray());
                                this.Text = zerlegt[0].Substring(mC[0].Value.Length, zerlegt[0].Length - mC[0].Value.Length - mC[1].Value.Length);
                                break;
                            default: throw new SeitenParserFehler("Ungültige Anzahl von Terminalen: " + zerlegt[0]);
                        }
                        break;
                    case 1:
                        try { this.page = Int32.Parse(zerlegt[i]); }
                        catch { throw new SeitenParserFehler("Seitennummer ungültig: " + zerlegt[i]); }
                        break;
                    case 2:
                        try { this.x = Int32.Parse(zerlegt[i]); }
                        catch { throw new SeitenParserFehler("x-Koordinate ungültig: " + zerlegt[i]); }
                        break;
                    case 3:
                        try { this.y = Int32.Parse(zerlegt[i]); }
                        catch { throw new SeitenParserFehler("y-Koordinate ungültig: " + zerlegt[i]); }
                        break;
                    case 4:
                        try
                        {
                            this.maxWidth = Int32.Parse(zerlegt[i]);
                            // A negative width means right alignment, e.g. "-200" gives maxWidth
                            // 200 with alRight. An empty or unparsable field gives 1000.
                            if (this.maxWidth < 0)
                            {
                                this.maxWidth = -this.maxWidth;
                                this.Alignment = eAlignment.alRight;
                            }
                        }
                        catch { this.maxWidth = 1000; }
                        break;
                    case 5:
                        try { this.FontSize = Int32.Parse(zerlegt[i]); }
                        catch { throw new SeitenParserFehler("Fontgroesse ungültig: " + zerlegt[i]); }
                        break;
                    case 6:
                        // An empty field keeps Times-Roman.
                        try { this.FontName = zerlegt[i] == "" ? "Times-Roman" : zerlegt[i]; }
                        catch { throw new SeitenParserFehler("Ungültiger Font: " + zerlegt[i]); }
                        break;
                    case 7:
                        // An empty field gives false; any other text goes to Convert.ToBoolean.
                        try { this.relative = !(zerlegt[i] == "") && Convert.ToBoolean(zerlegt[i]); }
                        catch { throw new SeitenParserFehler("Ungültige Angabe: " + zerlegt[i]); }
                        break;
                    case 8:
                        // Only "Date" and "Currency" are recognised; any other value means a
                        // string.
                        switch (zerlegt[i])
                        {
                            case "Date": this.Datentyp = eDataType.eDateTime; break;
                            case "Currency": this.Datentyp = eDataType.eCurrency; break;
                            default: this.Datentyp = eDataType.eString; break;
                        }
                        break;
                    case 9:
                        this.Format = zerlegt[9];
                        break;
                    case 10:
                        try { this.Gruppe = Int32.Parse(zerlegt[i]); }
                        catch { throw new SeitenParserFehler("Gruppennummer ungültig: " + zerlegt[i]); }
                        break;
                    case 11:
                        try { this.color = Color.FromName(zerlegt[i]); }
                        catch { throw new SeitenParserFehler("Farbenname ungültig: " + zerlegt[i]); }
                        break;
                    default: throw new SeitenParserFehler("Ungültige Anzahl an Argumenten: " + s);

                }
            }
		}
	}

	public class SeitenTabelle : SeitenElement
	{
		public string TabellenName;
		public int Startseite;
		public int Zeilenabstand;
		public int StartY;
		public int AnzahlElemente;
		public int Absatzabstand;
		public int Elementabstand;
		public int Step;
		public int cAnfang;
        public bool letztenExtra;
		public SeitenObjektCollection liste = new SeitenObjektCollection();

		/// <summary>
		/// The first line is the header "TABELLE
		/// name;startpage;startY;linespacing;paragraphspacing;elementspacing;step;start;lastextra",
		/// with defaults 1, 789, 15, 25, 20, 1, 1 and false. The last line is "ENDE TABELLE".
		/// </summary>
		public SeitenTabelle(string s)
		{
			string[] zeilen = s.Split("\n".ToCharArray());
			string[] zerlegt = zeilen[0].Split(";".ToCharArray());
			// Substring(8) drops the "TABELLE " prefix.
			this.TabellenName = zerlegt[0].Substring(8);
			this.Startseite = zerlegt.Length > 1 ? Convert.ToInt32(zerlegt[1]) : 1;
            this.StartY = zerlegt.Length > 2 ? Convert.ToInt32(zerlegt[2]) : 789;
			this.Zeilenabstand = zerlegt.Length > 3 ? Convert.ToInt32(zerlegt[3]) : 15;
			this.Absatzabstand = zerlegt.Length > 4 ? Convert.ToInt32(zerlegt[4]) : 25;
			this.Elementabstand = zerlegt.Length > 5 ? Convert.ToInt32(zerlegt[5]) : 20;
			this.Step = zerlegt.Length > 6 ? Convert.ToInt32(zerlegt[6]) : 1;
			this.cAnfang = zerlegt.Length > 7 ? Convert.ToInt32(zerlegt[7]) : 1;
            this.letztenExtra = zerlegt.Length > 8 ? Convert.ToBoolean(zerlegt[8]) : false;

			// Counts every line between the header and the end line, those giving null included.
			this.AnzahlElemente = zeilen.Length-2;

			// Skips the header and the end line; each remaining line is parsed like a top-level
			// line.
			for (int i = 1; i < zeilen.Length - 1; ++i)
			{
				SeitenObjekt b = Seite.CreateInstance(zeilen[i]);
				if (b == null) continue;
				Debug.WriteLine(b.ToString());
				this.liste.Add(b);
			}
		}
	}
}
