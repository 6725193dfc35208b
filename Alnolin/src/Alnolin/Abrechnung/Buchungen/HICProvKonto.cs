/*
 * Reads and writes commission accounts as XML under the root element ArrayOfKonto. ProvKonto and
 * HICProvKonto are passed as extra types to a List<Konto> serializer, so derived elements keep
 * their type when written and read back. Store and Load use the same type list and root name, so a
 * file from Store can be loaded again. Load expects every element to be an HICProvKonto.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Buchungen
{
    public class HICProvKonto : ProvKonto
    {

        public HICKategorien Kategorie { get; set; }

        public static IEnumerable<HICProvKonto> Load(string Filename)
        {
            // Only ProvKonto and HICProvKonto are registered here, unlike the GE accounts'
            // serializer.
            Type[] TypesArray = new Type[] { typeof(ProvKonto), typeof(HICProvKonto) };

            XmlSerializer xserializer = new XmlSerializer(typeof(List<Konto>),
                                                          null,
                                                          TypesArray,
                                                          new XmlRootAttribute("ArrayOfKonto"),
                                                          null);

            Object RootObject = null;

            // A missing file makes FileMode.Open throw before anything is deserialized.
            using (var stream = new FileStream(Filename, FileMode.Open))
            {
                RootObject = xserializer.Deserialize(stream);
            }

            // The cast runs lazily, so an element of another Konto type throws
            // InvalidCastException only during enumeration.
            return ((List<Konto>)RootObject).Cast<HICProvKonto>();
        }

        public static void Store(string Filename, List<Konto> l)
        {
            Type[] TypesArray = new Type[] { typeof(ProvKonto), typeof(HICProvKonto) };

            XmlSerializer xserializer = new XmlSerializer(typeof(List<Konto>),
                                                          null,
                                                          TypesArray,
                                                          new XmlRootAttribute("ArrayOfKonto"),
                                                          null);

            // FileMode.Create overwrites any existing file with the serialized list.
            using (var stream = new FileStream(Filename, FileMode.Create))
            {
                xserializer.Serialize(stream, l);
            }
        }
    }

}
