/*
 * Covers two logging helpers. A file logger appends one line per call. A journal subclass builds
 * the table that its CSV and XML exports are checked against. The journal test subscribes to
 * NewEntry before logging anything, so every logged item is recorded in the order it was logged.
 * Each test deletes its temporary files at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NORDEREN.Logging;
using Xunit;

namespace Tests.Core
{
    public class LoggingTests
    {
        [Fact]
        public void FileLogger_haengt_Zeilen_an()
        {
            // GetTempFileName creates an empty file, so two lines afterwards show that the logger
            // appended to the file rather than overwriting it.
            var datei = Path.GetTempFileName();
            var logger = new FileLogger(datei);
            logger.log("erste");
            logger.log("zweite");
            var zeilen = File.ReadAllLines(datei);
            Assert.Equal(2, zeilen.Length);
            // The start of each line is not fixed by the test, so only the ': ' separator and the
            // message are compared.
            Assert.EndsWith(": zweite", zeilen[1]);
            File.Delete(datei);
        }

        /// <summary>
        /// A minimal journal item that carries a single text for the table to show.
        /// </summary>
        class Eintrag : JournalItem { public string Text; }
        class TextJournal : Journal
        {
            protected override DataTable AsTable()
            {
                var dt = new DataTable("Journal");
                dt.Columns.Add("Nr", typeof(int));
                dt.Columns.Add("Text");
                // The number is the row count before the add plus one: the first entry gets 1, the
                // second 2, and so on, in the order of data.
                foreach (Eintrag e in data) dt.Rows.Add(dt.Rows.Count + 1, e.Text);
                return dt;
            }
        }

        [Fact]
        public void Journal_meldet_und_speichert()
        {
            var j = new TextJournal();
            var gemeldet = new List<string>();
            // The event argument carries the item in e.j, which is cast back to read its text.
            j.NewEntry += (s, e) => gemeldet.Add(((Eintrag)e.j).Text);
            j.log(new Eintrag { Text = "Müller" });
            j.log(new Eintrag { Text = "Meier" });
            // A semicolon and quotes inside the text exercise CSV quoting.
            j.log(new Eintrag { Text = "Schulz; \"Kiel\"" });
            Assert.Equal(new[] { "Müller", "Meier", "Schulz; \"Kiel\"" }, gemeldet);
            var csv = Path.GetTempFileName();
            j.SaveAsCsv(csv);
            // A field that contains the separator or quotes is wrapped in quotes, with each inner
            // quote doubled. The file is read with the journal's own encoding so the umlaut
            // compares.
            Assert.Equal(new[] { "Nr;Text", "1;Müller", "2;Meier", "3;\"Schulz; \"\"Kiel\"\"\"" }, File.ReadAllLines(csv, j.encoding));
            var xml = Path.GetTempFileName();
            j.SaveAsXml(xml);
            var ds = new DataSet();
            ds.ReadXml(xml);
            // The table name "Journal" set in AsTable becomes the DataSet table name; Rows[1] is
            // the second logged entry.
            Assert.Equal("Meier", ds.Tables["Journal"].Rows[1]["Text"]);
            File.Delete(csv);
            File.Delete(xml);
        }
    }
}
