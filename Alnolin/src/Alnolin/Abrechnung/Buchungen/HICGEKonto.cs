/*
 * Reads and writes lists of accounts as XML under the root element ArrayOfKonto. GEKonto and
 * HICGEKonto are passed to the List<Konto> serializer as extra types, so derived elements keep
 * their type when written and read back. Load reads what Store writes and expects every element to
 * be an HICGEKonto. ToString builds a short label from Kategorie and the inherited USt flag.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Buchungen
{
    public class GEKonto : Konto
    {

    }

    public class HICGEKonto : GEKonto
    {
        public HICKategorien Kategorie { get; set; }

        public static IEnumerable<HICGEKonto> Load(string Filename)
        {
            // The extra types and the root name must match those used in Store, or files written
            // there cannot be read here.
            Type[] TypesArray = new Type[] { typeof(GEKonto), typeof(HICGEKonto) };
            XmlSerializer xserializer = new XmlSerializer(typeof(List<Konto>),
                                                          null,
                                                          TypesArray,
                                                          new XmlRootAttribute("ArrayOfKonto"),
                                                          null);

            Object RootObject = null;

            // FileMode.Open throws if the file does not exist, so no empty list is returned for a
            // missing file.
            using (var stream = new FileStream(Filename, FileMode.Open))
            {
                RootObject = xserializer.Deserialize(stream);
            }

            // Cast is lazy: an element that is not an HICGEKonto raises InvalidCastException when
            // the result is enumerated, not when Load returns.
            return ((List<Konto>)RootObject).Cast<HICGEKonto>();
        }

        public static void Store(string Filename, List<Konto> Konten)
        {
            Type[] TypesArray = new Type[] { typeof(GEKonto), typeof(HICGEKonto) };
            XmlSerializer xserializer = new XmlSerializer(typeof(List<Konto>),
                                                          null,
                                                          TypesArray,
                                                          new XmlRootAttribute("ArrayOfKonto"),
                                                          null);

            // FileMode.Create replaces an existing file and truncates it before writing.
            using (var stream = new FileStream(Filename, FileMode.Create))
            {
                xserializer.Serialize(stream, Konten);
            }
        }

        public override string ToString()
        {
            // A Kategorie label K with USt true yields "K mit USt"; with USt false it yields "K
            // ohne USt".
            return $"{Kategorie} {(USt ? "mit" : "ohne")} USt";
        }

    }
}
