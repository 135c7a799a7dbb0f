/*
 * Carries a plate request from the POS and turns it into a PosPlateDetails call. PlateNow loads
 * every transaction in AllTransactions with one query and keeps only the requested ones that
 * qualify for plating. It then passes both lists, the matching cached terminal and the user to
 * SdhPosTab.PlateNow, and returns whatever message that call sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;
using SdlUtils.Enums;
using SdlUtils.Structs;

namespace StandalonePOS
{
    public class PlateControl
    {
        public int PosTabID { get; set; }
        public int PosTerminalID { get; set; }
        public List<int> TransactionsToPlate { get; set; }
        public List<int> AllTransactions { get; set; }
        public int ActiveUserID { get; set; }

        #region PlatePosItems
        /// <summary>
        /// Plate POS App Items via the database handler
        /// </summary>
        /// <param name="pPosPlateDetails">Plate control details</param>
        /// <returns>Failure message, or an empty string</returns>
        public static string PlateNow(PlateControl pPosPlateDetails)
        {
            try
            {
                List<SdhTransaction> transToPlate = new List<SdhTransaction>();
                // AllTransactions is joined into an IN list, so [5,6,7] gives IN (5,6,7).
                List<SdhTransaction> allTrans = new SdhTransaction(TransactionTypes.Item).LoadTransactions(" WHERE SdTransactions.TransactionID IN (" +
                                                    string.Join(",", pPosPlateDetails.AllTransactions.Select(x => x.ToString()).ToArray()) + ")");

                foreach (int P_TransactionID in pPosPlateDetails.TransactionsToPlate)
                {
                    var transToPost = allTrans.FirstOrDefault( T => T.TransactionID == P_TransactionID );

                    // A transaction qualifies only if it was loaded, printed at the POS, belongs
                    // to a plate-controlled category and has not been plated. A requested ID such
                    // as 9 that was not loaded gives null, the null-conditional comparison is
                    // false, and it is skipped.
                    if (transToPost?.TransactionID > 0 && transToPost.IsPOSPrinted
                        && IsCategoryPlateControlled( transToPost.CategoryID ) && !transToPost.HasBeenPlated)
                    {
                        transToPlate.Add(transToPost);
                    }
                }

                // PosTerminal is null when no cached terminal has the given ID.
                PosPlateDetails plateDetail = new PosPlateDetails()
                {
                    PosTabID = pPosPlateDetails.PosTabID,
                    TransToPlate = transToPlate,
                    AllTrans = allTrans,
                    PosTerminal = SdlCache.Terminals.FirstOrDefault( T => T.PosTerminalID == pPosPlateDetails.PosTerminalID ),
                    ActiveUserID = pPosPlateDetails.ActiveUserID
                };

                var message = string.Empty;
                SdhPosTab.PlateNow(plateDetail, ref message);

                if( !string.IsNullOrEmpty( message ) )
                {
                   return message;
                }
            }
            catch( Exception ex)
            {
                throw new Exception("Could not plate POS App Items", ex);
            }
            return string.Empty;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns false for a non-positive ID or a category that is not cached. Otherwise it
        /// returns the cached type's PlateControl flag.
        /// </summary>
        private static bool IsCategoryPlateControlled( int pCategoryID )
        {
            if( pCategoryID <= 0 )
            {
                return false;
            }

            var category = SdlCache.GetProductType( pCategoryID );
            if( category == null )
            {
                return false;
            }

            return category.PlateControl;
        }
        #endregion
    }
}
