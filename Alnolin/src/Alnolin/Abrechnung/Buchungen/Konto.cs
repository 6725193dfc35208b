/*
 * Describes a booking account as XML-serialized lists of debit (Soll) and credit (Haben)
 * account-number templates, each tagged with a kind. The kind-specific properties pair the Soll
 * and Haben template of one kind into an ArtenKonto. The matching methods expand both templates
 * with a placeholder dictionary into concrete account numbers.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Alnolin.Abrechnung.Buchungen
{
    /// <summary>
    /// Adds only a flag; template lookup and expansion come unchanged from Konto.
    /// </summary>
    public class ProvKonto : Konto
    {
        /// <summary>
        ///     Gibt an ob es sich um einen Kleinunternehmer handelt. 
        /// </summary>
        public bool Kleinunternehmer { get; set; }
    }

    public abstract class Konto
    {


        /// <summary>
        ///     Bestimmt, was angegeben wird wenn USt einbezogen wird.
        /// </summary>
        public bool USt { get; set; }
   
        [XmlElement("Soll")]
        public Kontovorlage[] Soll { get; set; }
        [XmlElement("Haben")]
        public Kontovorlage[] Haben { get; set; }

        /// <summary>
        /// The parameter Haben hides the property, so the property is read as this.Haben. The
        /// default true searches the Haben list and false the Soll list. The first template of the
        /// kind wins, or null if there is none.
        /// </summary>
        public Kontovorlage this[Kontovorlage.Arten Art, bool Haben = true]
        {
            get
            {
                var ks = Haben ? this.Haben : Soll;
                foreach(var k in ks)
                {
                    if(k.Art == Art) return k;
                }

                return null;
            }
        }

        /// <summary>
        /// Built anew on each read; unlike the indexer, it throws when a list holds two templates
        /// of the kind.
        /// </summary>
        public ArtenKonto NettoKonto
        {
            get
            {
                return new ArtenKonto(Soll, Haben, Kontovorlage.Arten.Netto);
            }
        }

        public ArtenKonto BruttoKonto
        {
            get
            {
                return new ArtenKonto(Soll, Haben, Kontovorlage.Arten.Brutto);
            }
        }

        public ArtenKonto StoResKonto
        {
            get
            {
                return new ArtenKonto(Soll, Haben, Kontovorlage.Arten.Stornoreserve);
            }
        }

        public ArtenKontonummern NettoKonten(IDictionary<string, string> p)
        {
            return NettoKonto.Expand(p);
        }

        public ArtenKontonummern BruttoKonten(IDictionary<string, string> p)
        {
            return BruttoKonto.Expand(p);
        }

        public ArtenKontonummern StoResKonten(IDictionary<string, string> p)
        {
            return StoResKonto.Expand(p);
        }
    }
}
