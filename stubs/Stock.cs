// Stand-in for the maker's SdlUtils: products, stock on hand per storage area, stock loss,
// recipes, and the staff pricing of employee accounts.
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseHandlers;

namespace SdlUtils
{
    public class SdhProduct
    {
        public int ProductID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int ProductTypeID { get; set; }
        public int SubCategoryID { get; set; }
        public int SubCategoryID2 { get; set; }
        public int SubCategoryID3 { get; set; }
        public int SubCategoryID4 { get; set; }
        public int SubCategoryID5 { get; set; }
        public int CategoryID2 { get; set; }
        public int CategoryID3 { get; set; }
        public int CategoryID4 { get; set; }
        public int CategoryID5 { get; set; }
        public bool IsActive { get; set; }
        public bool IsStockItem { get; set; }
        public bool IsSmallProduct { get; set; }
        public bool NeverSold { get; set; }
        public bool IsRecipe { get; set; }
        public bool OnlySoldSmallerUnits { get; set; }
        public bool IsPortioned { get; set; }
        public bool SoldViaScale { get; set; }
        public bool IsBulkProduct { get; set; }
        public bool IsAccommodation { get; set; }
        public int MasterProductID { get; set; }
        public int PortionedProductID { get; set; }
        public int SmallUnitsProductID { get; set; }
        public int ScaleProductID { get; set; }
        public int MeasurementTypeID { get; set; }
        public decimal SalesQuantity { get; set; }

        /// <summary>
        /// Adds pQuantity to the product's stock in the storage area.
        /// </summary>
        public static void UpdateStockOnHand(int pProductID, int pStorageAreaID, decimal pQuantity, decimal pSalesQuantity, bool pIsTransfer,
                                             int pActiveUserID, decimal pCostPrice = 0)
        {
            Rows.Execute("INSERT INTO SdStock (ProductID, StorageAreaID, Quantity) VALUES ($1, $2, $3) " +
                         "ON CONFLICT (ProductID, StorageAreaID) DO UPDATE SET Quantity = SdStock.Quantity + EXCLUDED.Quantity",
                pProductID, pStorageAreaID, pQuantity);
        }
    }

    public static class SdhProducts
    {
        public static SdhProduct GetProduct(int pProductID)
        {
            return SdlCache.GetProduct(pProductID);
        }
    }

    public static class StockLoss
    {
        public static void Save(int pTransactionID, int pProductID, int pStorageAreaID, int pSalesDepartmentID, int pPosTabID, int pQuantity, string pReason)
        {
            Rows.Execute("INSERT INTO SdStockLoss (TransactionID, ProductID, StorageAreaID, SalesDepartmentID, PosTabID, Quantity, Reason) VALUES ($1, $2, $3, $4, $5, $6, $7)",
                pTransactionID, pProductID, pStorageAreaID, pSalesDepartmentID, pPosTabID, pQuantity, pReason);
        }
    }

    public static class Recipes
    {
        /// <summary>
        /// The ingredients of the recipe product.
        /// </summary>
        public static List<int> GetRecipeProductIDs(int pProductID, DateTime pDate)
        {
            return Rows.Ids("SELECT IngredientProductID FROM SdlRecipes WHERE ProductID=$1", pProductID);
        }

        public static decimal GetRecipeProductQty(int pProductID, int pIngredientProductID, DateTime pDate)
        {
            return Convert.ToDecimal(Rows.Scalar("SELECT Quantity FROM SdlRecipes WHERE ProductID=$1 AND IngredientProductID=$2", pProductID, pIngredientProductID) ?? 0m);
        }
    }

    public static class PosEmployeeAccount
    {
        public static bool AllowEmployeeAccount(int pUserID)
        {
            return SdlUsers.LoadAll("").Any(u => u.UserID == pUserID && u.AllowEmployeeAccount);
        }

        /// <summary>
        /// Staff accounts are of the housekeeping account type.
        /// </summary>
        public static bool IsStaffAcc(int pAccountID)
        {
            return SdlCache.Accounts.Any(a => a.mAccountID == pAccountID && a.mAccountTypeID == (int)PosAccountType.HotelHousekeeping);
        }

        /// <summary>
        /// What staff pay: the product's cost price in the storage area times the quantity on a staff
        /// account, else pAmount.
        /// </summary>
        public static decimal GetStaffAmount(SdhProduct pProduct, decimal pAmount, int pQuantity, int pPosTabID, int pStorageAreaID, int pAccountID)
        {
            if (pProduct == null || !IsStaffAcc(pAccountID))
            {
                return pAmount;
            }
            return costPrice(pProduct.ProductID, pStorageAreaID) * pQuantity;
        }

        /// <summary>
        /// Reprices the tab's live items at staff cost when the tab is on a staff account; true when
        /// any item changed.
        /// </summary>
        public static bool ApplyStaffAmountToTable(SdhPosTab pPosTab, int pActiveUserID)
        {
            bool lChanged = false;
            if (!IsStaffAcc(pPosTab.AccountID))
            {
                return false;
            }
            foreach (SdhTransaction lItem in Rows.Load<SdhTransaction>("SELECT * FROM SdTransactions WHERE PosTabID=$1 AND Cancel_TransactionID IS NULL AND ProductID IS NOT NULL", pPosTab.PosTabID))
            {
                decimal lAmount = GetStaffAmount(SdlCache.GetProduct(lItem.ProductID), lItem.Amount, lItem.Quantity, pPosTab.PosTabID, lItem.StorageAreaID, pPosTab.AccountID);
                if (lAmount != lItem.Amount)
                {
                    lItem.Amount = lAmount;
                    lItem.UnitPrice = lItem.Quantity != 0 ? lAmount / lItem.Quantity : lAmount;
                    lChanged |= lItem.EditTransaction("Staff rate applied", pActiveUserID);
                }
            }
            return lChanged;
        }

        private static decimal costPrice(int pProductID, int pStorageAreaID)
        {
            return Convert.ToDecimal(Rows.Scalar("SELECT CostPrice FROM SdStock WHERE ProductID=$1 AND StorageAreaID=$2", pProductID, pStorageAreaID) ?? 0m);
        }
    }
}
