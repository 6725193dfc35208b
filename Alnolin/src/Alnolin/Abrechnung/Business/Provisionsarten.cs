/*
 * Gathers commission-type codes as string constants. Each constant's value is the same as its own
 * name, so code can compare stored codes against these fields instead of typing literal strings.
 */
namespace Alnolin.Abrechnung.Business
{
	public static class Provisionsarten
	{
		public const string BP = "BP";
		public const string DYA = "DYA";
		public const string DYK = "DYK";
		public const string DYN = "DYN";
		public const string EAP = "EAP";
		public const string EIN = "EIN";
		public const string LAP = "LAP";
		public const string LFP = "LFP";
		public const string RAP = "RAP";
		public const string SAK = "SAK";
		public const string SBF = "SBF";
		public const string SGE = "SGE";
		public const string SIB = "SIB";
		public const string SP = "SP";
		public const string STS = "STS";
		public const string SVN = "SVN";
		public const string SWI = "SWI";
	}
}
