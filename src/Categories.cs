/*
 * Builds the list of product categories for one POS terminal by joining the cached product types
 * with the terminal's category, storage and printer entries. Only active types are included, in
 * product type name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;
using SdlUtils.Structs;

namespace StandalonePOS
{
   public class Category
   {
      public int ProductTypeID { get; set; }
      public string Name { get; set; }
      public string Description { get; set; }
      public int StorageAreaID { get; set; }
      public bool PlateControl { get; set; }
   }

   public class Categories
   {
      public static List<Category> LoadAll( int pPOSTerminalID )
      {
         try
         {
            List<Category> categoryList = new List<Category>();
            SdhTerminal P_POSTerminal = SdhTerminals.Load(pPOSTerminalID);

            // An empty terminal number, no cached product types, or a null ProductTypes list each
            // give an empty result.
            if (!String.IsNullOrEmpty( P_POSTerminal.TermNo ) && SdlCache.ProductTypes.Count > 0
               && P_POSTerminal.ProductTypes != null)
            {
               foreach (var PT in SdlCache.ProductTypes.OrderBy(p => p.Name).ToList())
               {
                  if (PT.IsActive)
                  {
                     // One Category is built for each terminal entry whose CategoryID matches this
                     // product type.
                     foreach (var item in P_POSTerminal.CategoryStoragePrinterList.Where(ca => ca.CategoryID == PT.ProductTypeID).ToList())
                     {
                        var catDetails = new Category()
                        {
                           ProductTypeID = PT.ProductTypeID,
                           Name = PT.Name,
                           Description = PT.Description,
                           PlateControl = PT.PlateControl
                        };

                        // StorageAreaID is copied only when it is positive. Otherwise it stays 0.
                        if( item.StorageAreaID > 0 )
                        {
                           catDetails.StorageAreaID = item.StorageAreaID;
                        }

                        if (!categoryList.Contains(catDetails))
                        {
                           categoryList.Add(catDetails);
                        }
                     }
                  }
               }
            }

            return categoryList;
         }
         catch (Exception ex)
         {
            // Any failure, including one while loading the terminal, comes out as this one wrapped
            // exception.
            throw new Exception("Could not Load Categories", ex);
         }
      }
   }
}
