/*
 * Holds three values that are set only through the constructor, since the setters are private.
 */
namespace Alnolin.Abrechnung.Business
{
  public class BavVertragsdaten
  {
    public string Finanzierungsart { get; private set; }
    public decimal? ArbeitgeberBetreuer { get; private set; }
    public decimal? ArbeitnehmerBetreuer { get; private set; }

    public BavVertragsdaten(string finanzierungsart, decimal? arbeitgeberBetreuer, decimal? arbeitnehmerBetreuer)
    {
      // Null stays null, and other values lose surrounding whitespace, so " X " is stored as "X".
      Finanzierungsart = finanzierungsart?.Trim();
      ArbeitgeberBetreuer = arbeitgeberBetreuer;
      ArbeitnehmerBetreuer = arbeitnehmerBetreuer;
    }
  }
}
