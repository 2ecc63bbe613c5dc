/*
 * Pairs an id with a status; Print writes the ToString form, id then a space then status, to the
 * console.
 */
namespace QopsModule
{
  public class DetachedReloadResult
  {
    public string Id { get; set; }
    public string Status { get; set; }

    public void Print()
    {
      System.Console.WriteLine(this);
    }

    public override string ToString()
    {
      return Id + " " + Status;
    }
  }
}
