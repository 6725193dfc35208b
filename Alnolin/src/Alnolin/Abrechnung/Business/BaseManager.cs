/*
 * Base class that stores the DataManager given at construction as dm for the managers derived from
 * it.
 */
namespace Alnolin.Abrechnung.Business
{
  public class BaseManager
  {
    protected internal DataManager dm;
    public BaseManager(DataManager dm)
    {
      this.dm = dm;
    }
  }
}
