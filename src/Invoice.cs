/*
 * Turns a POS tab into a saved invoice. CreateInvoice fills the invoice header from the tab's
 * name, covers and buyer fields. It then gets the tab's non-prepaid, non-cancelled transactions
 * from getTranIDs, attaches their positive IDs and saves under the acting user. Both methods
 * rethrow failures wrapped in their own message.
 */
using System;
using System.Collections.Generic;
using DatabaseHandlers;
using SdlUtils;

namespace StandalonePOS
{
    public class Invoice
    {
        public static bool CreateInvoice( SdhPosTab pTable, int pActiveUserID )
        {
            bool invoiceCreated = false;

            try
            {
                SdhInvoice P_NewInvoice = new SdhInvoice();
                // A tab named Bar 2 with 4 covers gives "Sale : Table : Bar 2   Covers : 4".
                P_NewInvoice.Comments = "Sale : Table : " + pTable.Name + "   Covers : " + pTable.Covers.ToString();
                P_NewInvoice.BuyerAddress = pTable.BuyerAddress;
                P_NewInvoice.BuyerLPONumber = pTable.BuyerLPONumber;
                P_NewInvoice.BuyerRegName = pTable.BuyerRegName;
                P_NewInvoice.BuyerTaxAccName = pTable.BuyerTaxAccName;
                P_NewInvoice.BuyerTPIN = pTable.BuyerTPIN;

                List<int> P_TranIDs = new List<int>();

                var P_TranInfo = getTranIDs( pTable.PosTabID, true );

                foreach( var P_Tran in P_TranInfo )
                {
                    // Rows without a positive transaction ID are skipped.
                    if( P_Tran.TranID > 0 )
                    {
                        P_TranIDs.Add( P_Tran.TranID );
                    }
                }

                // Transactions are attached only when there are some. The invoice is saved either
                // way, and SaveInvoice's result is returned.
                if( P_TranIDs.Count > 0 )
                {
                    P_NewInvoice.AddTransactions( P_TranIDs );
                }

                string resLink;
                invoiceCreated = P_NewInvoice.SaveInvoice( pActiveUserID, out resLink );
            }
            catch( Exception ex )
            {
                throw new Exception( "Could not create POS invoice", ex );
            }

            return invoiceCreated;
        }

        /// <summary>
        /// Holds one row of the tab's transactions: the three IDs that getTranIDs reads.
        /// </summary>
        private struct tranTag
        {
            public int TranID;
            public int ResID;
            public int AlreadyLinkResID;
        }
        /// <summary>
        /// Returns an empty list when pPosTabID is zero or below; reversed transactions
        /// (Cancel_TransactionID set) are always left out.
        /// </summary>
        private static List<tranTag> getTranIDs(int pPosTabID, bool pExcludePrePaid)
        {
            List<tranTag> P_TranIDs = new List<tranTag>();

            try
            {
                if (pPosTabID > 0)
                {
                    using (DatabaseInterface.IDatabase DB = DatabaseHandler.GetDatabaseHandler())
                    {
                        string sql = "SELECT TransactionID,Room_ProductID,ReservationID FROM SdTransactions" +
                                     " WHERE PosTabID=" + pPosTabID.ToString() +
                                     " AND Cancel_TransactionID IS NULL";

                        // When pExcludePrePaid is set, prepaid rows are also left out.
                        // CreateInvoice always passes true.
                        if (pExcludePrePaid)
                        {
                            sql += " AND IsPrePaid=" + DatabaseHandler.SQLBoolean( false );
                        }

                        DB.CreateCommand( sql );

                        using (System.Data.Common.DbDataReader Reader = DB.ExecuteReader())
                        {
                            while (Reader.Read())
                            {
                                tranTag temp = new tranTag();
                                // Columns are read by position: TransactionID, then Room_ProductID
                                // into ResID, then ReservationID into AlreadyLinkResID.
                                temp.TranID = DB.SQLGetId( Reader, 0 );
                                temp.ResID = DB.SQLGetId( Reader, 1 );
                                temp.AlreadyLinkResID = DB.SQLGetId( Reader, 2 );

                                P_TranIDs.Add( temp );
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception( "Could not load the transactions for POS invoice", ex );
            }

            return P_TranIDs;
        }
    }
}
