/*
 * Plain data holder for a rate name's ID, name and package flag.
 */
using SdlUtils;
using System.Transactions;

namespace StandalonePOS
{
   public class RateName
   {
      public int RateNameID { get; set; }
      public string Name { get; set; }
      public bool IsPackage { get; set; }
   }
}
