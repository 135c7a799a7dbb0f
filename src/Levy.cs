/*
 * Exposes the cached levies that apply to POS sales as simple objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;
using System.Transactions;
using DatabaseHandlers;
using SdlUtils.Structs;

namespace StandalonePOS
{
   public class Levy
   {
      public int LevyID { get; set; }
      public string Name { get; set; }
      public bool AccomOnly { get; set; }
   }

   public class Levies
   {
      public static List<Levy> LoadAll()
      {
         try
         {
            List<Levy> levyList = new List<Levy>();

            // The result is empty when no terminals are cached. Otherwise it holds the active
            // levies that are not accommodation-only, so every returned Levy has AccomOnly false.
            if (SdlCache.Terminals.Count > 0)
            {
               levyList = SdlCache.Levies.Where( L => L.mIsActive && !L.mAccomOnly ).Select( L => mapToClass( L ) ).ToList();
            }

            return levyList;
         }
         catch (Exception ex)
         {
            throw new Exception("Could not Load POS Levies", ex);
         }
      }
      private static Levy mapToClass(LevyInfo pLevy)
      {
         return new Levy()
         {
            LevyID = pLevy.mLevyID,
            Name = pLevy.mName,
            AccomOnly = pLevy.mAccomOnly,
         };
      }
   }
}
