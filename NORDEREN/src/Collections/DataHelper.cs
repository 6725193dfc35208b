/*
 * Empty abstract base from which JsonHelper, XmlHelper and DataSetInsertHelper derive.
 */
namespace NORDEREN.Collections {
    using NORDEREN.Formatting;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    public abstract class DataHelper {
        protected DataHelper() {}
    }
}
