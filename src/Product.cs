/*
 * Exposes the active cached products, sorted by name, as flat Product objects for the POS.
 * Products.LoadAll reads SdlCache.Products and maps each entry field by field. An empty cache
 * gives an empty list, and any failure is rethrown wrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;

namespace StandalonePOS
{
   /// <summary>
   /// Plain data holder filled only by Products.mapToClass in this code.
   /// </summary>
   public class Product
   {
      public int ProductID { get; set; }
      /// <summary>
      /// Up to five subcategory slots are carried, copied as they are with no reordering or
      /// deduplication.
      /// </summary>
      public int SubCategoryID { get; set; }
      public int SubCategoryID2 { get; set; }
      public int SubCategoryID3 { get; set; }
      public int SubCategoryID4 { get; set; }
      public int SubCategoryID5 { get; set; }
      public int ProductTypeID { get; set; }
      public bool IsStockItem { get; set; }
      public string Name { get; set; }
      public string Description { get; set; }
      public decimal StockOnHand { get; set; }
      public bool IsSmallProduct { get; set; }
      public bool NeverSold { get; set; }
      public bool IsRecipe { get; set; }
      public bool OnlySoldSmallerUnits { get; set; }
      public int MasterProductID { get; set; }
      /// <summary>
      /// CategoryID2 to CategoryID5 sit alongside ProductTypeID and are copied unchanged by
      /// mapToClass.
      /// </summary>
      public int CategoryID2 { get; set; }
      public int CategoryID3 { get; set; }
      public int CategoryID4 { get; set; }
      public int CategoryID5 { get; set; }
      public bool IsPortioned { get; set; }
      public int PortionedProductID { get; set; }
      public bool SoldViaScale { get; set; }
      public int SmallUnitsProductID { get; set; }
      public bool IsBulkProduct { get; set; }
      public int MeasurementTypeID { get; set; }
      public decimal SalesQuantity { get; set; }
      /// <summary>
      /// This is the product's own scale ID. The venue-wide default is held separately as
      /// ActiveVenue.DefaultScaleProductID.
      /// </summary>
      public int ScaleProductID { get; set; }
   }

   public class Products
   {
      public static List<Product> LoadAll()
      {
         try
         {
            List<Product> productList = new List<Product>();

            if (SdlCache.Products.Count > 0)
            {
               // Sorting runs before filtering, so inactive products are dropped from a sequence
               // already in name order, and the rest keep that order.
               productList = SdlCache.Products.OrderBy(a => a.Name).Where(P => P.IsActive).Select(U => mapToClass(U)).ToList();
            }

            return productList;
         }
         catch (Exception ex)
         {
            throw new Exception("Could not Load Products", ex);
         }
      }
      /// <summary>
      /// Every field is copied from pProduct except StockOnHand, which is always set to 0. Callers
      /// must not read it as a real stock level.
      /// </summary>
      private static Product mapToClass(SdhProduct pProduct)
      {
         return new Product()
         {
            ProductID = pProduct.ProductID,
            ProductTypeID = pProduct.ProductTypeID,
            Name = pProduct.Name,
            Description = pProduct.Description,
            SubCategoryID = pProduct.SubCategoryID,
            SubCategoryID2 = pProduct.SubCategoryID2,
            SubCategoryID3 = pProduct.SubCategoryID3,
            SubCategoryID4 = pProduct.SubCategoryID4,
            SubCategoryID5 = pProduct.SubCategoryID5,
            IsStockItem = pProduct.IsStockItem,
            StockOnHand = 0,
            NeverSold = pProduct.NeverSold,
            IsSmallProduct = pProduct.IsSmallProduct,
            IsRecipe = pProduct.IsRecipe,
            OnlySoldSmallerUnits = pProduct.OnlySoldSmallerUnits,
            MasterProductID = pProduct.MasterProductID,
            CategoryID2 = pProduct.CategoryID2,
            CategoryID3 = pProduct.CategoryID3,
            CategoryID4 = pProduct.CategoryID4,
            CategoryID5 = pProduct.CategoryID5,
            IsPortioned = pProduct.IsPortioned,
            PortionedProductID = pProduct.PortionedProductID,
            SoldViaScale = pProduct.SoldViaScale,
            SmallUnitsProductID = pProduct.SmallUnitsProductID,
            IsBulkProduct = pProduct.IsBulkProduct,
            MeasurementTypeID = pProduct.MeasurementTypeID,
            SalesQuantity = pProduct.SalesQuantity,
            ScaleProductID = pProduct.ScaleProductID
         };
      }
   }
}
