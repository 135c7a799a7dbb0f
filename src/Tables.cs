/*
 * Static helpers for point-of-sale tabs (tables): loading open or closed tabs, creating, renaming,
 * changing covers or staff, closing with optional invoicing, taking a hold, and reinstating closed
 * tabs. Most methods either call SdhPosTab's own Load and Save, where Save returns a list whose
 * first element is a bool success flag, or open a fresh IDatabase handler for each statement and
 * run SQL against SdPosTabs and SdTransactions. Writes that succeed are recorded through
 * ActivityLog.AddPosActivity with the tab ID and the acting user. Most methods rethrow data-layer
 * errors wrapped in a new Exception with a short message, keeping the original as the inner
 * exception.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using DatabaseHandlers;
using DatabaseHandlers.DatabaseInterface;
using SBase;
using SdlUtils;
using SdlUtils.Structs;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using static StandalonePOS.Structs;
using System.Threading;
using StandalonePOS.RemoteReservations;

#endregion

namespace StandalonePOS
{
    /// <summary>
    /// Holds no state of its own. Every member is static and reads or writes the database directly
    /// or through SdhPosTab, SdhTransaction and SdhInvoice.
    /// </summary>
    public class Tables
    {
        #region Public Methods

            #region LoadAll

        /// <summary>
        /// Returns the open tabs within today's window by passing the closed flag false and
        /// AllSales false to SdhPosTab.LoadPosTabs.
        /// </summary>
        public static List<SdhPosTab> LoadAll(int pActiveUserID)
        {
            List<SdhPosTab> lTabs = new List<SdhPosTab>();

            try
            {
                bool ClosedFlag = false;
                bool AllSales = false;

                // Both bounds come from the local clock and are truncated to midnight. At 15:30 on
                // any day, Today is that day's 00:00 and Tomorrow is the next day's 00:00, so the
                // window covers exactly one calendar day.
                DateTime Today = DateTime.Now.Date;
                DateTime Tomorrow = DateTime.Now.Date.AddDays(1);

                lTabs = SdhPosTab.LoadPosTabs(ClosedFlag, AllSales, Today, Tomorrow, pActiveUserID);
            }
            catch (Exception ex)
            {
                // The inner exception keeps the underlying database error for the caller to
                // inspect.
                throw (new Exception("Could not Load Table Info", ex));
            }

            return lTabs;
        }

            #endregion

            #region Load

        public static SdhPosTab Load(int pPosTabID)
        {
            // A new instance is filled in place by Load, so the returned object reflects whatever
            // Load found for that ID.
            SdhPosTab lTab = new SdhPosTab();

            try
            {
                lTab.Load(pPosTabID);
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not Load Table Info", ex));
            }

            return lTab;
        }

            #endregion

            #region CreateTable

        public static SdhPosTab CreateTable(SdhPosTab pTable)
        {
            // The ID is forced to -1 whatever the caller passed, so the supplied object is always
            // saved under a fresh ID rather than over an existing tab.
            pTable.PosTabID = -1;

            try
            {
                Boolean lSuccess;
                List<object> lObjects = pTable.Save();
                // Save's list carries the success flag at index 0 and, for a new row, the new ID
                // at index 1.
                lSuccess = (bool)lObjects[0];

                if (lSuccess)
                {
                    // The ID is copied back only on success, so a failed save returns the object
                    // with PosTabID still -1 and no activity logged.
                    pTable.PosTabID = (int)lObjects[1];
                    ActivityLog.AddPosActivity(" - Created", pTable.PosTabID, pTable.UserID);
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not Create POS Table", ex));
            }

            return pTable;
        }

            #endregion

            #region CloseTable

        public static bool CloseTable(SdhPosTab pTable, int pActiveUserID, bool pDoInvoice, string pActivityStr)
        {
            Boolean lSuccess = false;

            try
            {
                // The tab is reloaded by ID, so only pTable.PosTabID is used. Any unsaved edits on
                // the caller's object are not written by the close.
                SdhPosTab lTab = new SdhPosTab();
                lTab.Load(pTable.PosTabID);

                lTab.Closed_UserID = pActiveUserID;
                lTab.Closed_Date = DateTime.Now;
                lTab.Closed = true;
                // Setting HeldByUserID to -1 releases any hold. CheckHeldByUserID treats values of
                // 0 or below as not held.
                lTab.HeldByUserID = -1;

                List<object> lSaveObjects = lTab.Save();

                lSuccess = (bool)lSaveObjects[0];

                //Only if we managed to save the POS we may do this
                if (lSuccess)
                {
                    // This runs only after the closed state was saved. It reassigns
                    // Originator_UserID on every non-cancelled transaction of the tab to the user
                    // doing the close.
                    using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                    {
                        //We need to ensure that all transactions that have been attached to this POS is also from this user
                        lDB.CreateCommand(string.Format(@"UPDATE SdTransactions SET Originator_UserID={0} WHERE PosTabID={1} AND Cancel_TransactionID IS NULL", pActiveUserID, lTab.PosTabID), null);
                        lDB.SetCommandTimeout(0);
                        lDB.ExecuteNonQuery();
                    }

                    // The log entry uses the caller's text, so the same method records different
                    // close actions.
                    ActivityLog.AddPosActivity(pActivityStr, pTable.PosTabID, pActiveUserID);
                }
                               
                // Invoicing runs only after a successful close, and its result replaces lSuccess.
                // A false return can therefore mean the tab is closed but the invoice was not
                // created.
                if ((lSuccess) && (pDoInvoice))
                {
                    lSuccess = Invoice.CreateInvoice(lTab, pActiveUserID);                    
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not Close POS Table", ex));
            }

            return lSuccess;
        }

            #endregion

            #region ChangeStaff

        public static bool ChangeStaff(SdhPosTab pPosTab, string pActivity, int pActiveUserID)
        {
            Boolean lSuccess = false;
            
            // A null tab gives false without touching the database or throwing.
            if (pPosTab == null)
            {
                return lSuccess;
            }

            try
            {
                // The caller's object is saved as given, so it must already carry the new UserID.
                // That value is then copied to the tab's transactions.
                object lSave = pPosTab.Save()[0];

                if (Convert.ToBoolean(lSave))
                {
                    // The activity is logged as soon as the tab saves, before the transaction
                    // update runs.
                    ActivityLog.AddPosActivity(pActivity, pPosTab.PosTabID, pActiveUserID);

                    using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                    {   
                        string lSql = @"UPDATE SdTransactions SET UserID=" + pPosTab.UserID + " WHERE PosTabID=" + pPosTab.PosTabID + " AND Cancel_TransactionID IS NULL";
                        lDB.CreateCommand(lSql, null);
                        // True needs at least one non-cancelled transaction to be updated. A tab
                        // with none returns false even though its new staff member was saved and
                        // logged.
                        if (lDB.ExecuteNonQuery() > 0)
                        {
                            lSuccess = true;
                        }
                    }
                }

                return lSuccess;
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not Change Table Staff", ex));
            }
        }

            #endregion

            #region ChangeCovers

        /// <summary>
        /// Returns true when the covers were changed; the change is also logged in the activity log.
        /// </summary>
        public static Boolean ChangeCovers(int pPosTabID, int pCovers, int pActiveUserID)
        {
            Boolean lSuccess = false;
            string lSql = string.Empty;

            try
            {
                using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                {
                    // A PosTabID that matches no row updates nothing and gives false, and nothing
                    // is logged.
                    lSql = "UPDATE SdPosTabs SET Covers=" + pCovers + " WHERE PosTabID=" + pPosTabID;
                    lDB.CreateCommand(lSql, null);
                    if (lDB.ExecuteNonQuery() > 0)
                    {
                        lSuccess = true;
                        ActivityLog.AddPosActivity(" - Change Covers", pPosTabID, pActiveUserID);   
                    }
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not Change Table Covers", ex));
            }

            return lSuccess;
        }

            #endregion

            #region CheckHeldByUserID
        /// <summary>
        /// Returns the holder's display name when the tab is held by someone else, or by this user
        /// on another terminal. It returns an empty string when the caller may proceed.
        /// </summary>
        public static string CheckHeldByUserID(int pPosTabID, int pActiveUserID, string pTerminalNo)
        {
            SdhPosTab lPosTab = Tables.Load(pPosTabID);
            // Terminal IDs are compared after trimming. With HeldByUserID 7, active user 7,
            // OpenTerminalID "T2 " and terminal "T2", the result is empty; from terminal "T3" it
            // is the holder's name. HeldByUserID of 0 or below, or an empty OpenTerminalID for the
            // same user, never blocks. pTerminalNo must be non-null when the last comparison is
            // reached.
            if (lPosTab.HeldByUserID > 0 && (lPosTab.HeldByUserID != pActiveUserID || (lPosTab.HeldByUserID == pActiveUserID && !String.IsNullOrEmpty(lPosTab.OpenTerminalID) && lPosTab.OpenTerminalID.Trim() != pTerminalNo.Trim())))
            {
                return SdlContact.GetContactDisplayNames(new List<int> { lPosTab.HeldByUserID });
            }
            return string.Empty;
        }

            #endregion

            #region ChangeHeldByUserID
        public static bool ChangeHeldByUserID(int pPosTabID, bool pTakeHold, int pActiveUserID)
        {
            // Non-positive IDs are rejected at once, and no thread is started for them.
            if (pPosTabID <= 0 || pActiveUserID <= 0)
            {
                return false;
            }

            // The update runs on its own thread, so the caller is not held up. True means the
            // update was started, not that it finished, and anything thrown inside
            // UpdateHeldByUserID is not seen by this method.
            Thread lThread = new Thread(new ThreadStart(() =>
            {
                SdhPosTab.UpdateHeldByUserID(pPosTabID, pTakeHold, pActiveUserID);
            }))
            {
                // A background thread does not keep the process alive, so an update still running
                // at shutdown can be cut short.
                IsBackground = true,
                Priority = System.Threading.ThreadPriority.BelowNormal
            };
            lThread.Start();

            return true;
        }

            #endregion

            #region LoadClosed

        public static List<SdhPosTab> LoadAllClosed(int pActiveUserID, ClosedSearchStruct pSearchInfo)
        {
            List<SdhPosTab> lTabs = new List<SdhPosTab>();

            try
            {   
                // AllSales is the inverse of ByClosed. The end date gets one day added so the
                // whole last day is included: a search from day 1 at 09:00 to day 3 at 14:00
                // becomes day 1 00:00 up to day 4 00:00.
                lTabs = SdhPosTab.LoadPosTabs(true, !pSearchInfo.ByClosed, pSearchInfo.StartDate.Date, pSearchInfo.EndDate.Date.AddDays(1), pActiveUserID);
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not Load Closed Table Info", ex));
            }

            return lTabs;
        }

            #endregion

            #region TableNameExists

        public static bool TableNameExists(string pTableName, bool pPermitDuplicates, int pActiveUserID)
        {
            try
            {
                // Only open tabs count, and the name is trimmed with single quotes doubled for the
                // SQL literal: Joe's becomes 'Joe''s'. Stored names are not trimmed. When
                // pPermitDuplicates is true, only this user's tabs are counted, so another user's
                // tab with the same name does not count. A null pTableName throws, and the error
                // is wrapped below.
                if (Utils.CountRows("SdPosTabs", "WHERE Closed=" + DatabaseHandler.SQLBoolean(false) + " AND Name='" + pTableName.Trim().Replace("'", "''") + "'" + (pPermitDuplicates ? " AND UserID=" + pActiveUserID : "")) > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not check for duplicate table names", ex));
            }

            return false;
        }

            #endregion

            #region UpdateTableName

        public static bool UpdateTableName(string pTableName, int pPOSTabID, int pActiveUserID)
        {
            string lSql = string.Empty;
            bool lResult = false;

            try
            {
                using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                {
                    // The name is bound as a parameter, so quotes need no escaping here. A null
                    // name is stored as an empty string and is not trimmed.
                    lSql = "UPDATE SdPosTabs SET Name=@Name WHERE PosTabID=" + pPOSTabID;
                    lDB.CreateCommand(lSql, null);
                    lDB.AddParameter("@Name", DbType.String, pTableName ?? string.Empty, ParameterDirection.Input);
                    if (lDB.ExecuteNonQuery() > 0)
                    {
                        ActivityLog.AddPosActivity(" - Changed Table Name", pPOSTabID, pActiveUserID);
                        lResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not update POS Table Name", ex));
            }

            return lResult;
        }

            #endregion

            #region GetTabBalanceFromDatabase

        public static decimal GetTabBalanceFromDatabase(int pPosTabID)
        {
            decimal lTabBalance = 0.00M;

            try
            {
                // An ID of 0 or below skips the query and returns 0.00.
                if (pPosTabID > 0)
                {
                    // The balance sums only non-cancelled transactions that are not posted to a
                    // reservation or an account, so charges moved to a room or account are
                    // excluded.
                    string lSql = "SELECT SUM(Amount) FROM SdTransactions WHERE PosTabID=" + pPosTabID + " AND Cancel_TransactionID IS NULL AND SdTransactions.ReservationID IS NULL AND SdTransactions.AccountID IS NULL";
                    using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                    {
                        lDB.CreateCommand(lSql, null);
                        using (DbDataReader lReader = lDB.ExecuteReader())
                        {
                            // SUM yields a single row, so the loop assigns at most once.
                            while (lReader.Read())
                            {
                                lTabBalance = lDB.SQLGetDecimal(lReader,0);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not load the transactions", ex));
            }

            return lTabBalance;
        }

            #endregion
             
            #region MayReinstateTable

        public static bool MayReinstateTable(int pPosTabID)
        {
            // Whenever that flag is set, reinstating is refused without querying transactions.
            if (SdlCache.Interfaces.ESDActive)
            {
                return false;
            }

            // Otherwise reinstating is allowed only if no non-cancelled transaction already
            // carries a month-end, export or sales reconciliation ID. ReinstateClosedTable does
            // not call this, so callers check it separately.
            return !SBase.Utils.RowsExist("SdTransactions", "PosTabId", "WHERE PosTabId=" + pPosTabID + " AND Cancel_TransactionId IS NULL AND (MonthEndId IS NOT NULL OR Pastel_ExportId IS NOT NULL OR SalesReconID IS NOT NULL)");
        }

            #endregion            

            #region ReinstateClosedTable

        /// <summary>
        /// Order matters here: the duplicate-name check, the NightsBridge refusal and the Semper
        /// batch reversal all run before anything is changed locally, so a refusal leaves the
        /// closed tab exactly as it was. Result starts true with an empty message and is only set
        /// false by one of those exits or the invoice check below.
        /// </summary>
        public static POSResponseStruct ReinstateClosedTable(int pPosTabID, int pActiveUserID)
        {
            POSResponseStruct lResult = new POSResponseStruct{
                Result = true,
                ResponseMessage = ""
            };

            SdhPosTab lPosTab = new SdhPosTab();
            // The tab's Name is trimmed in the next query, so the loaded tab must have a non-null
            // name.
            lPosTab.Load(pPosTabID);

            //check if another tab with the same name is open
            int lCount = Utils.CountRows("SdPosTabs", "WHERE Closed=" + DatabaseHandler.SQLBoolean(false) + " AND UserID=" + pActiveUserID + " AND Name='" + lPosTab.Name.Trim().Replace("'", "''") + "'");

            if (lCount > 0)
            {
                lResult.ResponseMessage = "Tab/Table already exists !";
                lResult.Result = false;
                return lResult;
            }

            // The same remote reservations object is used for both system type checks and the
            // batch reversal.
            IRemoteReservations lRemote = RemoteReservationsWrapper.GetRemoteReservations();

            if (lRemote.IsActive() && lRemote.SystemType == RemoteResTypeEnum.NightsBridge)
            {
                lResult.ResponseMessage = "NightsBridge tables may not be re-instated.";
                lResult.Result = false;
                return lResult;
            }

            // The Semper batch is reversed with the remote system before the tab is reopened
            // locally; if that call fails the method returns without touching the database, so the
            // tab stays closed.
            if (lRemote.IsActive() && lRemote.SystemType == RemoteResTypeEnum.Semper && !lRemote.ReverseBatch(ref lPosTab))
            {
                lResult.ResponseMessage = "Client could not connect to Remote System!";
                lResult.Result = false;
                return lResult;
            }

            try
            {   
                bool SkipRest = false;
                // This table is used only as a flag for whether any transaction on the tab has a
                // ReservationID. Cancelled transactions count here too, because the query does not
                // filter on Cancel_TransactionID.
                DataTable lRemoteTransTable = null;
                DataSet lDataSet = new DataSet();
                string lSqlString = "SELECT ReservationID FROM SdTransactions WHERE PosTabID = " + pPosTabID + " AND ReservationID IS NOT NULL";
                using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                {
                    lDB.CreateCommand(lSqlString, null);
                    lDB.SetCommandTimeout(0);
                    using (var lAdapter = lDB.CreateAdapter())
                    {
                        lAdapter.Fill(lDataSet);
                        if (lDataSet.Tables.Count > 0)
                        {
                            lRemoteTransTable = lDataSet.Tables[0];
                        }
                    }
                }

                // This finds at most one non-cancelled invoice that is linked through
                // SxInvoiceTransaction to a non-cancelled transaction of this tab.
                lSqlString = "SELECT TOP 1 I.InvoiceID FROM SdInvoices I WHERE I.IsCancelled=" + DatabaseHandler.SQLBoolean(false) +
                                    " AND I.InvoiceID IN (SELECT X.InvoiceID FROM SxInvoiceTransaction X WHERE X.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + " AND X.TransactionID IN (SELECT T.Transactionid FROM SdTransactions T WHERE Cancel_TransactionID IS NULL AND T.PosTabID=" + pPosTabID + "))";

                using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                {
                    lDB.CreateCommand(lSqlString, null);
                    using (DbDataReader lReader = lDB.ExecuteReader())
                    {
                        while (lReader.Read())
                        {
                            int lInvoiceID = lDB.SQLGetId(lReader,0); 
                            // An invoice blocks the reinstatement only when reservation-linked
                            // transactions also exist. Otherwise the invoice is voided and the tab
                            // is reopened in memory.
                            if (lInvoiceID > 0 && lRemoteTransTable != null && lRemoteTransTable.Rows.Count > 0)
                            {
                                lResult.ResponseMessage = "This table has been invoiced on invoice #" + lInvoiceID + ".Please cancel the invoice first !";
                                lResult.Result = false; 
                                SkipRest = true;
                                break;
                            }
                            else
                            {
                                SdhInvoice lInv = new SdhInvoice();
                                lInv.Load(lInvoiceID); 
                                // The invoice is voided before the tab is saved, so a later failed
                                // save leaves the invoice voided while the tab stays closed.
                                lInv.VoidInvoice(lInvoiceID, "POS table re-instated", pActiveUserID, false);
                                SkipRest = true;
                                lPosTab.Closed = false;
                                lPosTab.Closed_UserID = -1;
                                // SqlDateTime.MinValue is used to reset the closed date, matching
                                // the -1 reset of Closed_UserID.
                                lPosTab.Closed_Date = SqlDateTime.MinValue.Value;
                                lResult.ResponseMessage = "POS table re-instated";
                                lResult.Result = true;
                            }

                            // Only the first row is handled; the query's TOP 1 already limits it
                            // to one.
                            break;
                        }
                    }
                }

                // Without an invoice row SkipRest stays false and the tab is reopened here. When
                // an invoice blocked it, Result is false and the tab is neither saved, logged nor
                // its transactions changed.
                if (!SkipRest)
                {
                    lPosTab.Closed = false;
                    lPosTab.Closed_UserID = -1;
                    lPosTab.Closed_Date = SqlDateTime.MinValue.Value; 
                }

                // The save happens only while Result is still true, and its flag at index 0
                // decides whether the log entry and transaction changes follow.
                if (lResult.Result && Convert.ToBoolean(lPosTab.Save()[0]))
                {
                    ActivityLog.AddPosActivity("- re-instated", lPosTab.PosTabID, pActiveUserID); 

                    //Mark all transactions on the table to be cash sales only, and prevent these
                    //from being attached to the monthend                     
                    SdhTransaction lTransMgr = new SdhTransaction();
                    List<SdhTransaction> lTransactions = lTransMgr.LoadTransactions("WHERE PosTabID=" + lPosTab.PosTabID + " AND Cancel_TransactionID IS NULL AND (ReservationID IS NOT NULL OR Conf_ReservationID IS NOT NULL OR AccountID IS NOT NULL)");
                    if (lTransactions != null && lTransactions.Count > 0)
                    {
                        foreach (SdhTransaction lItem in lTransactions)
                        {
                            // Each transaction is converted only if it has no invoice,
                            // reconciliation, month-end or export ID. IsInvoiced and a fresh
                            // database count of the export column are checked as well, so it is
                            // not enough for the loaded object alone to be clear.
                            if (lItem.InvoiceID <= 0 && lItem.SalesReconID <= 0 && lItem.MonthEndID <= 0 && lItem.Pastel_ExportID <= 0 && !SdhTransaction.IsInvoiced(lItem.TransactionID) &&
                                Utils.CountRows("SdTransactions", "WHERE Pastel_ExportID IS NOT NULL AND TransactionID = " + lItem.TransactionID) <= 0)
                            {
                                // The chained assignment sets all four links to -1 at once,
                                // detaching the sale from reservation, confirmed reservation,
                                // account and contact.
                                lItem.ReservationID = lItem.ConfResID = lItem.AccountID = lItem.ContactID = -1;
                                lItem.IsCashSale = true;

                                // EditTransaction records the change with the reinstatement reason
                                // and the acting user.
                                lItem.EditTransaction("POS table re-instated", pActiveUserID);
                            }
                        }
                    }
                } 
            }
            catch (Exception ex)
            {
                throw(new Exception("Could not check if all trans invoiced",ex));
            }
            return lResult;
        }


            #endregion

            #region HasPlateControlItem

        public static bool HasPlateControlItem(int pPosTabID)
        {
            // This delegates entirely to SdhPosTab, and nothing is wrapped or logged here.
            return SdhPosTab.PosTabHasPlateControlItem(pPosTabID);
        }

            #endregion

            #region GetPredefinedTables

        public static List<PredefinedTable> GetPredefinedTables()
        {
            // The list comes from SdlCache rather than a database query.
            return SdlCache.PredefinedTables;
        }

            #endregion

            #region HasTransactions

        public static bool HasTransactions(int pPosTabID)
        {
            bool lHasTransactions = false;
            try
            {
                // An ID of 0 or below returns false without querying.
                if (pPosTabID > 0)
                {
                    string lSql = "SELECT COUNT(TransactionID) FROM SdTransactions WHERE PosTabID=" + pPosTabID + " AND Cancel_TransactionID IS NULL";
                    using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                    {
                        lDB.CreateCommand(lSql, null);
                        using (DbDataReader lReader = lDB.ExecuteReader())
                        {
                            while (lReader.Read())
                            {
                                // COUNT returns one row, so the flag reflects whether at least one
                                // non-cancelled transaction exists.
                                lHasTransactions = (lDB.SQLGetId(lReader,0) > 0);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                throw (new Exception("Could not check table transactions exist", ex));
            }

            return lHasTransactions;
        }

            #endregion

            #region MayCloseTable

        public static bool MayCloseTable(int pPosTabID)
        {
            bool lSuccess = false;
            string lSql = string.Empty;

            try
            {
                // An ID of 0 or below leaves the result false, so such a tab is reported as not
                // closable.
                if (pPosTabID > 0)
                {
                    // The rule depends on whether remote reservations are active. When active, a
                    // tab linked to an external reservation may not be closed.
                    if (RemoteReservationsWrapper.GetRemoteReservations().IsActive())
                    {
                        lSql = @"SELECT COUNT(*) FROM SdPosTabs WHERE PosTabID=@PosTabID AND ExternalReservationID IS NOT NULL";
                        using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                        {

                            lDB.CreateCommand(lSql, null);
                            lDB.AddParameter("@PosTabID", DbType.Int32, pPosTabID, ParameterDirection.Input);
                            using (DbDataReader lReader = lDB.ExecuteReader())
                            {
                                if (lReader.Read())
                                {
                                    lSuccess = (lDB.SQLGetId(lReader, 0) <= 0);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without remote reservations, a tab may not be closed while any
                        // non-cancelled transaction is posted to a reservation. Cancelled ones are
                        // ignored.
                        lSql = @"SELECT COUNT(*) FROM SdTransactions WHERE PosTabID = @PosTabID AND ReservationID IS NOT NULL " +
                               "AND Cancel_TransactionID IS NULL";

                        using (IDatabase lDB = DatabaseHandler.GetDatabaseHandler(""))
                        {

                            lDB.CreateCommand(lSql, null);
                            lDB.AddParameter("@PosTabID", DbType.Int32, pPosTabID, ParameterDirection.Input);
                            using (DbDataReader lReader = lDB.ExecuteReader())
                            {
                                if (lReader.Read())
                                {
                                    // A count of 0 gives true. Any reservation-linked transaction
                                    // gives false.
                                    lSuccess = (lDB.SQLGetId(lReader, 0) <= 0);
                                }
                            }
                        }
                    }
                }
                return lSuccess;
            }
            catch (Exception ex)
            {
                throw (new Exception("Could not check MayCloseTable", ex));
            }
        }

            #endregion

        #endregion

    }

}
