/*
 * Concrete company type that adds nothing to the abstract base and only passes its constructor
 * arguments through.
 */
using System.Xml.Serialization;
using Erkennung.Base;

namespace Erkennung.Gesellschaften
{
    public class SGesellschaft : Gesellschaft
    {
        public SGesellschaft() { }
        public SGesellschaft(string Name, string Bafin, string[] Agenturnummern) : base(Name, Bafin, Agenturnummern)
        {
        }


    }
}
