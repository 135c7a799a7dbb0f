/*
 * Exposes the active cached subcategories, sorted by name, as simple objects. Each keeps its
 * parent ProductTypeID and its online ordering display index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;

namespace StandalonePOS
{
   public class SubCategory
   {
      public int SubCategoryID { get; set; }
      public string Name { get; set; }
      public string Description { get; set; }
      public int ProductTypeID { get; set; }
      public int OnlineOrderingDisplayIndex { get; set; }
   }

   public class SubCategories
   {
      public static List<SubCategory> LoadAll()
      {
         try
         {
            List<SubCategory> subCategoryList = new List<SubCategory>();

            if (SdlCache.SubCategories.Count > 0)
            {
               // Ordering runs before the IsActive filter, so the name order survives filtering.
               // An empty cache skips the query and returns an empty list.
               subCategoryList = SdlCache.SubCategories.OrderBy(a => a.Name).Where(U => U.IsActive).Select(U => mapToClass(U)).ToList();
            }

            return subCategoryList;
         }
         catch (Exception ex)
         {
            throw new Exception("Could not Load Sub Categories", ex);
         }
      }
      /// <summary>
      /// Five fields are copied. Nothing else from the cached subcategory is carried over.
      /// </summary>
      private static SubCategory mapToClass(SdlUtils.SubCategory pSubCategory)
      {
         return new SubCategory()
         {
            SubCategoryID = pSubCategory.SubCategoryID,
            ProductTypeID = pSubCategory.ProductTypeID,
            Name = pSubCategory.Name,
            Description = pSubCategory.Description,
            OnlineOrderingDisplayIndex = pSubCategory.OnlineOrderingDisplayIndex
         };
      }
   }
}
