/*
 * Builds the point-of-sale view of a tab's transactions and writes the payments, gratuities,
 * discounts, edits, voids and room or account allocations made against that tab. Reads run raw SQL
 * through DatabaseHandler readers. Writes go through SdhTransaction objects, and each new row is
 * funnelled through SaveNewTransaction, which settles any payment-device work before saving.
 * setChargedByUserID decides which user a change is charged to, and ActivityLog records the edit
 * and void actions. Most public methods wrap any failure in a new Exception with a short message,
 * so callers see that message with the real cause as the InnerException.
 */
using SdlUtils;
using SdlUtils.Enums;
using SdlUtils.Structs;
using SBase;
using DatabaseHandlers.DatabaseInterface;
using DatabaseHandlers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace StandalonePOS
{
    /// <summary>
    /// Stateless static helpers plus the nested Transaction display row; every member works on a
    /// tab identified by PosTabID.
    /// </summary>
    public class Transactions
    {
        /// <summary>
        /// Builds the display list for a tab from one three-statement SQL batch, read in order with
        /// NextResult. First come the live item rows, each followed by one row per non-empty line
        /// of its POS comment. Then come negative "Allocated To" rows for amounts transferred to
        /// reservations, and then for amounts transferred to accounts. TransactionID tells the rows
        /// apart: real IDs for items, -2 for comment lines and -1 for allocation lines.
        /// pClosedTable picks the second query, and only the closed form also matches the tab's
        /// external reservation or account.
        /// </summary>
        public static List<Transaction> GetTransactions(int pPosTabID, bool pClosedTable)
        {
            List<Transaction> Trans;
            Transaction T;
            DbDataReader DR;
            IDatabase myDB;
            string strAccountsTable;
            string[] TransComments;

            // The list is returned empty, not null, when the tab has no rows.
            Trans = new List<Transaction>();

            // The accounts table name is resolved at runtime and pasted into the SQL text, because
            // a table name cannot be passed as a parameter.
            strAccountsTable = SdlCache.GetSharedTableName("SdAccounts");

            // Column order matters: the reader below reads by position. 0 Comments, 2 Quantity, 3
            // UnitPrice, 4 Amount, 5 TransactionID, 6 IsPOSPrinted, 7 POSComment, 8 DateCreated,
            // 13 HasBeenPlated, 14 Modifier_TransactionID, 15 PlateControlled, 18 PaymentTypeID.
            // Adding or moving a column shifts every later index. Cancelled rows are excluded, and
            // rows come out oldest first.
            string sql = " SELECT Comments "
                        + " ,(SELECT ProductID FROM SdReservations (NOLOCK) WHERE ReservationId = Room_ProductID) AS ProductID "
                        + " ,Quantity "
                        + " ,UnitPrice "
                        + " ,Amount "
                        + " ,TransactionID "
                        + " ,IsPOSPrinted "
                        + " ,POSComment "
                        + " ,DateCreated "
                        + " ,(SELECT SellingOptions FROM SdlProducts P (NOLOCK) WHERE P.ProductID=SdTransactions.ProductID) "
                        + " AS SellingOptions "
                        + " ,ReservationID "
                        + " ,LevyID "
                        + " ,CategoryID "
                        + " ,HasBeenPlated "
                        + " ,Modifier_TransactionID "//14
                        + " ,(SELECT PT.PlateControl FROM SdlProductTypes PT (NOLOCK) WHERE PT.ProductTypeID=SdTransactions.CategoryID) " //15
                        + "  AS PlateControlled "
                        + " ,PosRateRuleID "
                        + " ,ProcessMessage "
                        + " ,PaymentTypeID "
                        + " FROM SdTransactions (NOLOCK) "
                        + " WHERE PosTabID=@PosTabID AND Cancel_TransactionID IS NULL ORDER BY DateCreated";

            // The closed-table form matches rows linked to a reservation, or every row when the
            // tab carries an external reservation. It adds column 5 with the tab's name, which the
            // reader uses to skip tabs named with "(CN)".
            if (pClosedTable)
            {
                sql += " SELECT AccountID "
                     + " ,ReservationID "
                     + " ,SUM(UnitPrice) "
                     + " ,SUM(Amount) "
                     + " ,(CASE WHEN SdTransactions.AccountID IS NOT NULL OR (((SELECT SdPosTabs.ExternalAccountID FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID) IS NOT NULL)) THEN (SELECT A.Name FROM " + strAccountsTable + " A (NOLOCK) WHERE A.AccountID=SdTransactions.AccountID OR ((SELECT SdPosTabs.ExternalAccountID FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID) IS NOT NULL)) END) AS AccountName "
                     + " ,(SELECT Name FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID)  AS PosTabName "
                     + " FROM SdTransactions (NOLOCK) "
                     + " WHERE (ReservationID IS NOT NULL OR ((SELECT SdPosTabs.ExternalReservationID FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID) IS NOT NULL)) AND PosTabID=@PosTabID AND IsTransferred=" + DatabaseHandler.SQLBoolean(false) + " AND Cancel_TransactionID IS NULL "
                     + " GROUP BY ReservationID,AccountID";
            }
            else
            {
                // The open-table form has only five columns (0 to 4) and needs a real
                // ReservationID. The reader must therefore never touch index 5 for an open table;
                // the short-circuit test further down ensures this.
                sql += " SELECT AccountID "
                     + " ,ReservationID "
                     + " ,SUM(UnitPrice) "
                     + " ,SUM(Amount) "
                     + " ,(CASE WHEN SdTransactions.AccountID IS NOT NULL THEN (SELECT A.Name FROM " + strAccountsTable + " A (NOLOCK) WHERE A.AccountID=SdTransactions.AccountID) END) AS AccountName "
                     + " FROM SdTransactions (NOLOCK) "
                     + " WHERE ReservationID IS NOT NULL AND PosTabID=@PosTabID AND IsTransferred=" + DatabaseHandler.SQLBoolean(false) + " AND Cancel_TransactionID IS NULL "
                     + " GROUP BY ReservationID,AccountID";
            }

            // load non product transactions against an account
            sql += " SELECT (SELECT A.Name FROM " + strAccountsTable + " A (NOLOCK) WHERE A.AccountID=SdTransactions.AccountID) "
                + " ,SUM(UnitPrice) "
                + " ,SUM(Amount) "
                + " ,(SELECT Name FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID)  AS PosTabName "
                + " ,(SELECT SdPosTabs.ExternalAccountID FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID) "
                + " FROM SdTransactions (NOLOCK) "
                + " WHERE (ReservationID IS NULL AND ((SELECT SdPosTabs.ExternalReservationID FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID) IS NULL)) AND (AccountID IS NOT NULL OR ((SELECT SdPosTabs.ExternalAccountID FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID) IS NOT NULL)) AND PosTabID=@PosTabID AND IsTransferred=" + DatabaseHandler.SQLBoolean(false) + " AND Cancel_TransactionID IS NULL AND ((SELECT SdPosTabs.CNOrigPosTabID FROM SdPosTabs WHERE SdPosTabs.PosTabID=@PosTabID) IS NULL) " /*don't add here cn orig table cause it will display cn next time as allocated to remote account*/
                + " GROUP BY AccountID";

            // All three statements run in one command, so @PosTabID is bound once and shared by
            // every subquery.
            using (myDB = DatabaseHandler.GetDatabaseHandler())
            {
                myDB.CreateCommand(sql);
                // Only the tab ID is a parameter; the SQLBoolean literals and the table name are
                // already embedded in the text.
                myDB.AddParameter("@PosTabID", DbType.Int32, pPosTabID, ParameterDirection.Input);

                using (DR = myDB.ExecuteReader())
                {
                    // First result set: one item row per live transaction.
                    while (DR.Read())
                    {
                        T = new Transaction();

                        T.Description = myDB.SQLGetString(DR, 0);
                        // GetInt16 expects the Quantity column to be a 16-bit integer; any other
                        // column type makes the read throw.
                        T.Quantity = DR.GetInt16(2);
                        T.UnitPrice = myDB.SQLGetDecimal(DR, 3);
                        T.Total = myDB.SQLGetDecimal(DR, 4);
                        T.TransactionID = myDB.SQLGetId(DR, 5);
                        T.DateCreated = myDB.SQLGetDateTime(DR, 8);
                        T.IsPOSPrinted = myDB.SQLGetBoolean(DR, 6);
                        T.Modifier_TransactionID = myDB.SQLGetId(DR, 14);
                        T.PlateControlled = myDB.SQLGetBoolean(DR, 15);
                        T.HasBeenPlated = myDB.SQLGetBoolean(DR, 13);
                        T.PaymentTypeID = myDB.SQLGetId(DR, 18);
                        Trans.Add(T);

                        // The POS comment is split on newlines, and each non-empty line becomes a
                        // separate pseudo-row placed right after its item. For example, "no
                        // ice\n\nextra lemon" yields two rows with ID -2.
                        TransComments = myDB.SQLGetString(DR, 7).Split('\n');

                        foreach (string s in TransComments)
                        {
                            if(!String.IsNullOrEmpty(s))
                            {
                                Transaction t = new Transaction();
                                t.TransactionID = -2;
                                t.Description = s;
                                Trans.Add(t);
                            }
                        }
                    }

                    /*transfer transactions against reservations */
                    if (DR.NextResult())
                    {
                        // Second result set: one row per ReservationID/AccountID group of
                        // untransferred amounts.
                        while (DR.Read())
                        {
                            // A group with an AccountID comes from an item transferred to an
                            // account even though it sits against a reservation.
                            int AccountID = myDB.SQLGetId(DR, 0); /* was a memeber product against a reservation transfered to an account*/
                            int ReservationID = myDB.SQLGetId(DR, 1);
                            // For an open table the first operand is true, so column 5, which
                            // exists only in the closed-table query, is never read. For a closed
                            // table, groups whose tab name ends in "(CN)" are left out.
                            if (!pClosedTable || !(myDB.SQLGetString(DR, 5).EndsWith("(CN)")))
                            {
                                string strAlloc = "Allocated To : ";

                                // The label is picked in priority order: the account name (column
                                // 4), then the guest name for the reservation, then the tab name.
                                if (AccountID > 0)
                                {
                                    strAlloc += myDB.SQLGetString(DR, 4);
                                }
                                else if (ReservationID > 0)
                                {
                                    // Looks up the guest name with a separate call for each
                                    // reservation group.
                                    strAlloc += SdlUtils.SdhReservation.GetGuestName(ReservationID);
                                }
                                else
                                    strAlloc += myDB.SQLGetString(DR, 5);

                                Transaction T_Trans = new Transaction();
                                T_Trans.TransactionID = -1;
                                T_Trans.Description = strAlloc;
                                T_Trans.Quantity = 1;
                                // The sums are negated so the allocation row offsets the items
                                // above it. Summed UnitPrice 45 and Amount 150 become -45 and -150
                                // with Quantity 1.
                                T_Trans.UnitPrice = myDB.SQLGetDecimal(DR, 2) * -1;
                                T_Trans.Total = myDB.SQLGetDecimal(DR, 3) * -1;
                                Trans.Add(T_Trans);
                            }
                        }
                    }

                    /* transfer transactions against accounts */
                    if (DR.NextResult())
                    {
                        // Third result set: untransferred amounts posted straight to an account,
                        // with no reservation on the row or the tab, grouped per AccountID.
                        while (DR.Read())
                        {

                            // Column 4 is the tab's ExternalAccountID. Any non-empty value marks
                            // the whole group as allocated to a remote account, and the local
                            // account name is not shown.
                            bool isRemote = !string.IsNullOrEmpty(myDB.SQLGetString(DR, 4));
                            string sAccountName = myDB.SQLGetString(DR, 0);
                            string strAlloc = "Allocated To : ";

                            if (isRemote)
                            {
                                // The remote label replaces the "Allocated To : " prefix entirely,
                                // not appends to it.
                                strAlloc = "Allocated To Remote Account";
                            }
                            else
                            {
                                // Local accounts whose name ends in "(CN)" get no allocation row
                                // at all.
                                if (sAccountName.EndsWith("(CN)"))
                                    continue;

                                strAlloc += sAccountName;
                            }
                            Transaction T_Trans = new Transaction();
                            T_Trans.TransactionID = -1;
                            T_Trans.Description = strAlloc;
                            T_Trans.Quantity = 1;
                            // Negated like the reservation rows: Amount 80 becomes -80.
                            T_Trans.UnitPrice = myDB.SQLGetDecimal(DR, 1) * -1;
                            T_Trans.Total = myDB.SQLGetDecimal(DR, 2) * -1;
                            Trans.Add(T_Trans); 
                        }
                    }
                }
            }

            return Trans;
        }

        /// <summary>
        /// Flat display row filled by GetTransactions. TransactionID -2 marks a comment line and -1
        /// an allocation line; these pseudo-rows fill only Description, and the allocation rows
        /// also fill Quantity, UnitPrice and Total.
        /// </summary>
        public class Transaction
        {
            /// <summary>
            /// A real row ID, or one of the -1 / -2 sentinel values described above.
            /// </summary>
            public int TransactionID { get; set; }
            public string Description { get; set; }
            public int Quantity { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal Total { get; set; }
            public DateTime DateCreated { get; set; }
            public bool IsPOSPrinted { get; set; }
            public int Modifier_TransactionID { get; set; }
            public bool PlateControlled { get; set; }
            public bool HasBeenPlated { get; set; }
            public int PaymentTypeID { get; set; }

        }

        /// <summary>
        /// This creates a payment transaction
        /// NB payments are between a minus value and 0
        /// </summary>
        /// <param name="pPayment"></param>
        /// <returns>true = payment capture sucessfully;false = payment was not addded</returns>
        public static POSResponseStruct AddPOSPayment(POSPaymentStruct pPayment, int pActiveUserID)
        {
            // Starts as success and is switched to failure only on the card-start or save failure
            // paths.
            POSResponseStruct response = new POSResponseStruct() { Result = true, ResponseMessage = "" };
            // The net amount paid is tendered minus change; for example, tendered 100 with change
            // 20 gives 80.
            decimal amountPaid = (pPayment.Tendered - pPayment.Change);
            // The payment is stored as a Sale transaction. Its Comments take the payment type's
            // description.
            SdhTransaction T = new SdhTransaction();
            T.Initialise(TransactionTypes.Sale);
            T.Comments = SdlCache.GetPaymentTypeDescription(pPayment.PaymentTypeID);
            T.PaymentTypeID = pPayment.PaymentTypeID;

            // Payments are kept at zero or below. For example, tendered 100 with change 20 gives
            // 80, stored as -80, while an amountPaid of -15 is stored unchanged.
            if (amountPaid > 0) T.Amount = amountPaid * (-1);
            else T.Amount = amountPaid;

            T.CashChangeAmount = pPayment.Change;
            T.PosTabID = pPayment.PosTabID;
            T.DateEffective = DateTime.Now;
            T.IsPOSPrinted = true;
            T.POSTerminalID = pPayment.PosTerminalID;

            // A fresh PaymentDevice supplies the default DeviceID. It is replaced only for payment
            // type 2 with a positive device ID from the caller, so other payment types keep the
            // default.
            PaymentDevice P = new PaymentDevice();

            if (pPayment.PaymentTypeID == 2 && pPayment.PaymentDeviceID > 0) P.DeviceID = pPayment.PaymentDeviceID;

            // The chosen device ID decides both the device-type check below and the path
            // SaveNewTransaction takes.
            T.PaymentDeviceID = P.DeviceID;

            // Stays 0 unless the amount comparison in the device branch sets it. Any positive
            // value is saved afterwards as an extra gratuity row.
            decimal ChangeFromDevice = 0;

            //
            // - Only add a payment if the terminal has tendered (terminal has not been cancelled )
            //
            if (PayBayInterface.GetPaymentDeviceType(T.PaymentDeviceID) == 2)
            {
                //
                // - prepare a card reader for a purchase/card swipe
                //
                string Ref = PayBayInterface.StartTransaction(T.PaymentDeviceID, PayBayTransactionType.Purchase, amountPaid, pActiveUserID);

                //
                // - proceed with the payment ,card approved
                //
                if (!String.IsNullOrEmpty(Ref))
                {
                    // T.Amount already holds the payment as a negative amount, so amountPaid is never
                    // below it and ChangeFromDevice stays at zero; the stored amount stays negative.
                    if (amountPaid < T.Amount)
                        ChangeFromDevice = ((amountPaid - T.Amount) * (-1));
                    else
                        T.Amount = -Math.Abs(amountPaid);

                    // The reference from the device is kept on the transaction. A device of type 2
                    // makes SaveNewTransaction save directly, without contacting the device again.
                    T.CreditCardReference = Ref;
                }
                else
                {
                    // An empty reference means the device step did not complete. The method
                    // returns before anything is saved, so no payment row exists.
                    response.Result = false;
                    response.ResponseMessage = "Could not process credit card transaction !";
                    return response;
                }
            }
            // The venue setting decides who is credited with the payment: the tab's waiter or the
            // user at the terminal.
            int chargeTo = SdlCache.ActiveVenue.AllocateSupervisorPaymentsToWaiter ? pPayment.PosTabUserID : pActiveUserID;

            // T is passed by ref, so any changes SaveNewTransaction makes to it, such as the
            // amount or card reference returned by a socket device, are visible afterwards.
            if (!SaveNewTransaction(ref  T, -1, -1, -1, T.PaymentTypeID, true, chargeTo))
            {
                // The failure message depends only on whether a payment device was set, not on
                // what failed.
                if (T.PaymentDeviceID > 0)
                {
                    response.Result = false;
                    response.ResponseMessage = "Could not process credit card transaction !";
                }
                else
                {
                    response.Result = false;
                    response.ResponseMessage = "Could not add a payment !";
                }
            }
            else
            {
                // credit card change amount returned in Gratuity field
                if (ChangeFromDevice > 0)
                    addPaymentGratuity(T, ChangeFromDevice, pPayment.PosTabUserID,pPayment.BuyerLPONumber, pPayment.TipUserID, pPayment.TipAccountID);

                // A requested gratuity is saved as its own row after the payment, and only when
                // the payment saved.
                if (pPayment.Gratuity > 0)
                    addPaymentGratuity(T, pPayment.Gratuity, pPayment.PosTabUserID, pPayment.BuyerLPONumber, pPayment.TipUserID, pPayment.TipAccountID);
            }
            return response;
        }

        /// <summary>
        /// Turns the payment transaction into a gratuity expense of pAmount and saves it through
        /// SaveNewTransaction, returning that result. The tip goes to the given tip user, else the
        /// given tip account, else the tab user.
        /// </summary>
        private static bool addPaymentGratuity(SdhTransaction pTran, decimal pAmount, int pPosTabUserID, string pBuyerLPONumber,int pTipUserID, int pTipAccountID)
        {
            // Starts from the payment's fields (tab, terminal, device and so on) and overwrites
            // only what makes it an expense.
            SdhTransaction G = pTran;
            G.Tip_UserID = -1;
            G.Tip_AccountID = -1;
            // The tip user takes priority over the tip account. When neither is positive, the
            // tab's user receives the tip.
            if (pTipUserID > 0 || pTipAccountID > 0)
            {
                if (pTipUserID > 0)
                    G.Tip_UserID = pTipUserID;
                else if (pTipAccountID > 0)
                    G.Tip_AccountID = pTipAccountID;
            }
            else
                G.Tip_UserID = pPosTabUserID;


            // Uses expense type 26, the same type AddPOSGratuity uses. The type, its description
            // and its tax list must stay in step.
            G.TransactionType = TransactionTypes.Expense;
            G.Comments = SdlCache.GetExpenseTypeDescription(26);
            G.TransactionID = -1;
            // The payment, product and levy links are cleared, and TransactionID is reset to -1
            // before the save, so the gratuity does not keep the payment's identity.
            G.LevyID = G.PaymentTypeID = G.ProductID = -1;
            G.ExpenseTypeID = 26;
            G.AmountInclLevies = 0;
            G.Amount = pAmount;
            G.Quantity = 1;
            G.DateEffective = DateTime.Now;
            G.IsPOSPrinted = true;

            // Only the first entry of the expense type's tax list matters. If it is inactive, no
            // tax is applied even if later entries are active; the later iterations do nothing.
            List<TaxInfo> Txs = SdlCache.GetExpenseTaxInfos(26);
            if (Txs != null)
            {
                for (int x = 0; x < Txs.Count; x++)
                {
                    // The tax is worked out on the gratuity amount. CalculateTax also returns the
                    // long-stay flag and may change the tax label.
                    if (x == 0 && Txs[x].mIsActive)
                    {
                        G.Tax1ID = Txs[x].mTaxID;
                        bool isLongStay;
                        string taxLabel = G.TaxLabel;
                        G.Tax1 = SdlCache.CalculateTax(out isLongStay, G.Amount, Txs[x].mTaxID, G.ProductID,
                            DateTime.Now.Date, ref taxLabel, G.Quantity, false, -1);
                        G.Tax1Perc = Txs[x].mPercentage;
                        G.IsLongStay = isLongStay;
                        G.TaxLabel = taxLabel;
                        // Remove tax from payment amount if using E.S. TimsCreditCard
                        if (!String.IsNullOrEmpty(pBuyerLPONumber) && SdlCache.Interfaces.ESDDeviceID == 2)
                        {
                            // With a buyer LPO number and ESD device 2, the tax is taken out of
                            // the stored amount and zeroed. If CalculateTax gave 1.30 on 10.00,
                            // the row is saved as 8.70 with no tax and the T label.
                            G.Amount = G.Amount - G.Tax1;
                            G.Tax1 = 0;
                            G.Tax1Perc = 0;
                            G.TaxLabel = TaxLabels.T.ToString();
                        }
                    }
                }
            }

            // The save is attributed to the tip user when set, otherwise to the tip account ID.
            return SaveNewTransaction(ref G, -1, -1, -1, -1, true, ((G.Tip_UserID != -1) ? G.Tip_UserID : G.Tip_AccountID));
        }

        /// <summary>
        /// Adds a gratuity expense (type 26) to a tab, either as a fixed amount or as a percentage
        /// of the tab's balance in the database. The amount is rounded to cents before tax is
        /// worked out. It returns the save result, and any failure is rethrown wrapped as "Could
        /// not add POS gratuity".
        /// </summary>
        public static bool AddPOSGratuity(POSTenderedStruct pTendered, int pPosTabID, string pPosTerminalNo, int pActiveUserID)
        {
            try
            {
                SdhTransaction T = new SdhTransaction();
                T.Initialise(TransactionTypes.Expense);
                T.Comments = SdlCache.GetExpenseTypeDescription(26);
                T.ExpenseTypeID = 26;

                // A positive Amount wins. Otherwise Percentage is applied to the tab balance, for
                // example 10 percent of 250 gives 25.
                if (pTendered.Amount > 0) T.Amount = pTendered.Amount;
                else T.Amount = getPercentageBalance(pTendered.Percentage, pPosTabID);
                // Rounding to 2 places away from zero turns 2.345 into 2.35 and -2.345 into -2.35.
                T.Amount = Math.Round(T.Amount, 2, MidpointRounding.AwayFromZero);
                T.PosTabID = pPosTabID;
                T.DateEffective = DateTime.Now;

                // As in addPaymentGratuity, only the first tax entry is used, and only when it is
                // active.
                List<TaxInfo> Txs = SdlCache.GetExpenseTaxInfos(26);
                if (Txs != null)
                {
                    for (int x = 0; x < Txs.Count; x++)
                    {
                        if (x == 0 && Txs[x].mIsActive)
                        {
                            T.Tax1ID = Txs[x].mTaxID;
                            bool isLongStay;
                            string taxLabel = T.TaxLabel;
                            T.Tax1 = SdlCache.CalculateTax(out isLongStay, T.Amount, Txs[x].mTaxID, T.ProductID,
                                DateTime.Now.Date, ref taxLabel, T.Quantity, false, T.RateNameID);
                            T.Tax1Perc = Txs[x].mPercentage;
                            T.IsLongStay = isLongStay;
                            T.TaxLabel = taxLabel;
                        }
                    }
                }
                // Returns the tab owner (or pActiveUserID as a fallback). It may also set
                // ChargedByUserID to the active user when that user is not the owner.
                int USERID = setChargedByUserID(ref T, pPosTabID, pActiveUserID);
                T.IsPOSPrinted = true;
                T.Tip_UserID = -1;
                T.Tip_AccountID = -1;
                // Tip routing: tip user, then tip account, then the tab owner from the line above.
                if (pTendered.TipUserID > 0)
                    T.Tip_UserID = pTendered.TipUserID;
                else if (pTendered.TipAccountID > 0)
                    T.Tip_AccountID = pTendered.TipAccountID;
                else
                    T.Tip_UserID = USERID;

                T.POSTerminalID = pPosTerminalNo;
                // The charged-to user follows the tip: the tip user when set, otherwise the tip
                // account ID.
                return SaveNewTransaction(ref T, -1, -1, -1, -1, true, ((T.Tip_UserID != -1) ? T.Tip_UserID : T.Tip_AccountID));
            }
            catch(Exception ex)
            {
                // Wraps any failure, keeping the original exception as the inner exception.
                throw new Exception("Could not add POS gratuity", ex);
            }
        }

        /// <summary>
        /// Adds a discount expense (type 5) to a tab. The reason text, when given, replaces the
        /// expense description. After a successful save it marks the tab's non-product rows as POS
        /// printed. Returns false when the save fails, and wraps any exception.
        /// </summary>
        public static bool AddPOSDiscount(POSTenderedStruct pTendered, int pPosTabID, string pPosTerminalNo, int pActiveUserID,string pReason)
        {
            
            bool updated = false;
            try
            {
                SdhTransaction T = new SdhTransaction(TransactionTypes.Expense);
                // An empty or null reason falls back to the expense type's description.
                T.Comments = String.IsNullOrEmpty(pReason)? SdlCache.GetExpenseTypeDescription(5):pReason;
                T.ExpenseTypeID = 5;
                T.Amount = pTendered.Amount * -1;
                if (pTendered.Amount > 0) T.Amount = pTendered.Amount;
                else T.Amount = getPercentageBalance(pTendered.Percentage, pPosTabID);
                //
                // - discount is negative value
                //
                if (T.Amount > 0) T.Amount *= -1;
                // The amount is made negative before rounding: 12.5 becomes -12.50, and 10 percent
                // of a 200 balance becomes -20.00.
                T.Amount = Math.Round(T.Amount, 2, MidpointRounding.AwayFromZero);

                T.PosTabID = pPosTabID;
                T.DateEffective = DateTime.Now;

                // Tax is worked out only for a non-zero discount whose expense type is in the
                // cache and marked taxable. The tax is computed on the negative amount.
                if (T.Amount != 0 && SdlCache.ExpenseTypes != null)
                {
                    foreach (SdlExpenseType ET in (from a in SdlCache.ExpenseTypes where a.ExpenseTypeID == T.ExpenseTypeID select a).ToList())
                    {
                        List<TaxInfo> Txs = SdlCache.GetExpenseTaxInfos(T.ExpenseTypeID);

                        // A non-taxable type or a missing tax list ends the search without setting
                        // any tax.
                        if (!ET.IsTaxable || Txs == null) break;

                        for (int x = 0; x < Txs.Count; x++)
                        {
                            if (Txs[x].mIsActive && x == 0)
                            {
                                T.Tax1ID = Txs[x].mTaxID;
                                T.Tax1 = SdlCache.CalculateTax(T.Amount, Txs[x].mTaxID);
                                T.Tax1Perc = Txs[x].mPercentage;
                            }
                        }
                        // Only the first matching expense type is examined.
                        break;
                    }
                }
                T.POSTerminalID = pPosTerminalNo;
                // Same charged-by rules as a gratuity; the returned tab owner is also passed to
                // the save as the acting user.
                int USERID = setChargedByUserID(ref T, pPosTabID, pActiveUserID);

                // The printed flag is updated only after a successful save, so a failed save
                // returns false without touching other rows.
                if (SaveNewTransaction(ref T, -1, -1, -1, T.PaymentTypeID, true, USERID))
                {
                    updated = UpdateNonProductPOSPrinted(pPosTabID);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not add POS discount", ex);
            }
            return updated;
        }

        /// <summary>
        /// Tab balance times a percentage. A balance of 250 at 10 gives 25. A negative balance
        /// gives a negative result.
        /// </summary>
        private static decimal getPercentageBalance(decimal pPercentage, int pPosTabID)
        {
            return (Tables.GetTabBalanceFromDatabase(pPosTabID) * pPercentage) / 100;

        }

        /// <summary>
        /// Reads the tab's owner (SdPosTabs.UserID) and returns it, falling back to pActiveUserID
        /// when there is no row or no positive owner. When the acting user is not the owner, it
        /// sets ChargedByUserID: to the owner for cancellations, otherwise to the acting user. When
        /// they match, ChargedByUserID is left alone.
        /// </summary>
        private static int setChargedByUserID(ref SdhTransaction refTran, int pPosTabID, int pActiveUserID,bool pIsCancelling=false)
        {
            int USERID = -1;
            try
            {
                // The tab ID is an int, so concatenating it into the SQL cannot inject text.
                string sql = "SELECT UserID FROM SdPosTabs WHERE PosTabID=" + pPosTabID.ToString();
                using (IDatabase myDB = DatabaseHandler.GetDatabaseHandler())
                {
                    myDB.CreateCommand(sql);

                    using (DbDataReader dr = myDB.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            // An owner ID of 0 or below counts as no owner, and the acting user is
                            // used instead.
                            USERID = myDB.SQLGetId(dr, 0) > 0 ? myDB.SQLGetId(dr, 0) : pActiveUserID;
                        }
                        else if (USERID <= 0)
                            USERID = pActiveUserID; //NB : client-pos app will always handle payments regardless of who it belongs to
                    }
                }

                // With owner 7 and acting user 3, an edit or void (pIsCancelling true) is charged
                // to 7, and a gratuity or discount is charged to 3.
                if (pActiveUserID != USERID)
                {
                    if (pIsCancelling)
                        refTran.ChargedByUserID = USERID;
                    else
                        refTran.ChargedByUserID = pActiveUserID;
                }
            }
            catch(Exception ex)
            {
                throw new Exception("Could not set charged by user", ex);
            }
            return USERID;
        }

        #region Edit pos transaction
        /// <summary>
        /// Changes the quantity or the unit price of each listed transaction and saves it with
        /// EditTransaction. For printed items whose quantity changed, the difference is returned to
        /// stock or recorded as a stock loss. One activity log entry is written after the loop.
        /// Returns the status of the latest edit that set it, and wraps any exception.
        /// </summary>
        public static bool EditPOSTransactions(POSEditTransStruct pTendered, bool pUpdateStock,int pActiveUserID)
        {
            string edited = "";
            decimal amt = 0;
            decimal pct = 0;
            bool updated = false;
            try
            {
                // An empty ID list does nothing and writes no activity log.
                if (pTendered.TranIDs.Count > 0)
                {
                    amt = pTendered.Tendered.Amount;
                    pct = pTendered.Tendered.Percentage;

                    foreach (int ID in pTendered.TranIDs)
                    {
                        
                        // A quantity edit to zero or below is skipped for transactions flagged
                        // IsPOSDouble, so those keep their quantity.
                        if (pTendered.IsQty && pTendered.NewVal <= 0)
                        {
                            //- this rule applies to all pos double furhter up ;A pos-double must keep its first qty when printed for the first time.
                            if(isPOSDouble(ID))
                            {
                                continue;
                            }
                        }
                        SdhTransaction Tran = new SdhTransaction();
                        Tran.Load(ID);

                        int OldVal = Tran.Quantity;

                        // The current per-unit price is AmountInclLevies divided by Quantity when
                        // that amount is positive, otherwise UnitPrice. For example, 30 over 3
                        // gives 10.
                        decimal Tender = (Tran.AmountInclLevies <= 0) ? Tran.UnitPrice : (Tran.AmountInclLevies / Tran.Quantity);
                        //
                        // - If Original Is Cr
                        //
                        bool OriginalIsCredit = Tender < 0;
                        //
                        // - If not changing quantity
                        //
                        if (!pTendered.IsQty) Tender = amt;

                        // The new quantity comes from Tendered.Percentage cast to short, which
                        // truncates: 2.9 becomes 2. A value of 0 leaves the quantity unchanged.
                        if ((short)pct != 0) Tran.Quantity = (short)pct;

                        // The sign of the original is kept. A credit at -10 edited to 12 becomes
                        // -12, and a charge edited to -12 becomes 12.
                        if (OriginalIsCredit && Tender > 0) Tender = Tender * -1;

                        if (!OriginalIsCredit && Tender < 0) Tender = Tender * -1;

                        // The amount and tax are recomputed from the new quantity and price, with
                        // the tax type already on the row.
                        Tran.UnitPrice = Tender;
                        Tran.Amount = (Tran.Quantity * Tran.UnitPrice);
                        Tran.Tax1 = SdlCache.CalculateTax(Tran.Amount, Tran.Tax1ID);

                        if (pTendered.IsQty)
                            edited = "- Qty changed";
                        // Unprinted items are only edited. Stock is adjusted only for printed
                        // items, further down.
                        if (!Tran.IsPOSPrinted)
                        {
                            setChargedByUserID(ref Tran, pTendered.PosTabID, pActiveUserID,true);
                            updated = Tran.EditTransaction(edited, pActiveUserID, false, pTendered.SupervisorUserID);

                         
                        }
                        else
                        {
                            setChargedByUserID(ref Tran, pTendered.PosTabID, pActiveUserID,true);
                           // - Edit transaction
                            if (Tran.EditTransaction(edited, pActiveUserID, false, pTendered.SupervisorUserID))
                            {
                                updated = true;
                                // Stock moves by the old quantity minus the new one. Going from 5
                                // to 3 returns 2 units; going from 3 to 5 gives -2.
                                if (Tran.IsPOSPrinted && pTendered.IsQty && Tran.ProductID > 0)
                                {
                                    if (pUpdateStock)
                                    {
                                        // With pUpdateStock, the difference goes back into the
                                        // row's storage area. Otherwise it is saved as a stock
                                        // loss against this transaction.
                                        SdhProduct.UpdateStockOnHand(Tran.ProductID, Tran.StorageAreaID, OldVal - Tran.Quantity, OldVal - Tran.Quantity, false, pActiveUserID);
                                    }
                                    else
                                    {
                                        StockLoss.Save(Tran.TransactionID, Tran.ProductID, Tran.StorageAreaID, Tran.SalesDepartmentID, Tran.PosTabID, OldVal - Tran.Quantity, edited);
                                    }

                                }
                            }
                        }

                    }
                    // Logged once per call with the last edit label. For a price-only edit the
                    // label is an empty string.
                    ActivityLog.AddPosActivity(edited, pTendered.PosTabID, pActiveUserID);
                }
            }
            catch(Exception ex)
            {
                throw new Exception("Could not edit POS transactions", ex);
            }
            return updated;
        }

        /// <summary>
        /// Returns the row's IsPOSDouble flag, or false when no row has that ID.
        /// </summary>
        private static bool isPOSDouble(int pTranID)
        {
            bool result = false;
            try
            {
                string sql = "SELECT IsPOSDouble FROM SdTransactions (NOLOCK) WHERE TransactionID=" + pTranID.ToString();
                using (IDatabase myDB = DatabaseHandler.GetDatabaseHandler())
                {
                    myDB.CreateCommand(sql);
                    using (DbDataReader dr = myDB.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            result = myDB.SQLGetBoolean(dr, 0);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                throw new Exception("Could not check pos double", ex);
            }
            return result;
        }
        #endregion

        #region Allocate table to room bill or account
        /// <summary>
        /// Moves a tab's eligible transactions (prepaid ones excluded) to the reservation or
        /// account in pReserTag, then closes the tab with a reason that names the folio or the
        /// account. Returns true only when CloseTable succeeds. The tab is closed even when there
        /// was nothing to transfer.
        /// </summary>
        public static bool TransferPOSTransToRoom(int pPosTabID, int pActiveUserID, RemoteReservations.ReserTagInfo pReserTag)
        {
            try
            {
                // Prepaid rows are left out by getTranIDs, so they stay on the tab.
                List<tranTag> TranIDs = getTranIDs(pPosTabID,true);

                List<int> TranP = new List<int>();

                foreach (tranTag TR in TranIDs)
                {
                    // With a real reservation tag, rows already linked to a reservation are
                    // skipped. With a remote tag (ResID 0 or below), every row is included.
                    if(TR.TranID>0)
                    {
                        //- if it is not demo allocation - must be prevented
                        if(pReserTag.ResID<=0 || TR.AlreadyLinkResID<=0)
                            TranP.Add(TR.TranID);
                    }
                }

                // The reservation type string is passed down to the transfer calls.
                string ReservationType = string.Empty;

                if (pReserTag.ResID > 0)
                {
                    if (pReserTag.IsConference) ReservationType = "Conf";
                    else ReservationType = "Acc";

                }
                else //remote tag
                {
                    // For remote tags, the type depends on which device applications may run:
                    // "Conf" only when app 128 is allowed and app 2 is not.
                    if (Devices.MayExecuteApp(128) && !Devices.MayExecuteApp(2))
                    {
                        ReservationType = "Conf";
                    }
                    else
                    {
                        ReservationType = "Acc";
                    }
                }

                // A reservation with an account ID goes to that account against the reservation,
                // otherwise to the tag's contact. A remote tag goes to the tag's account.
                if (TranP.Count > 0)
                {
                    if (pReserTag.ResID > 0)
                    {
                        if (pReserTag.AccountID > 0)
                            SdhTransaction.TransferPOSTrans(TranP, -1, pReserTag.AccountID, pReserTag.ResID, pActiveUserID, false, -1, ReservationType);
                        else
                            SdhTransaction.TransferPOSTrans(TranP, pReserTag.ContactID, -1, pReserTag.ResID, pActiveUserID, false, -1, ReservationType);
                    }
                    else
                    {
                        SdhTransaction.TransferToAccount(TranP, pReserTag.AccountID, pActiveUserID, false, false, -1, ReservationType);
                    }
                }

                // The tab is loaded after the transfers, so CloseTable sees the tab's current
                // state.
                SdhPosTab Tab = new SdhPosTab();
                Tab.Load(pPosTabID);
                string reason = "Closed to reservation";
                if (pReserTag.ResID > 0)
                {
                    reason = "Closed to reservation : folio# " + pReserTag.ResID.ToString();
                }
                else
                {
                    reason = "Closed to account : " + pReserTag.Name.Trim();
                }
                // A false result from CloseTable makes the method return false, even though the
                // transfers have already been made.
                if (Tables.CloseTable(Tab, pActiveUserID, false, reason))
                    return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not close to reservation", ex);
            }
            return false;
        }

        /// <summary>
        /// Loads every live transaction on the tab as (ID, Room_ProductID, ReservationID) tuples,
        /// optionally leaving prepaid rows out. Returns an empty list for a tab ID of 0 or below.
        /// </summary>
        private static List<tranTag> getTranIDs(int pPosTabID,bool pExcludePrePaid) /* 
                                                                              * - NB! exclude prepaid trans and never allocate them trans to accounts
                                                                              * _ cus if prepayment itself does not understand where it has come from - meaning it can neve be a room bill
                                                                              * - especially when payment was forwarded from multi res to single.Remember we use prepayment id sometimes to find out reservation information
                                                                              * - it will create questionmarks
                                                                              * */
        {
            List<tranTag> TranIDs = new List<tranTag>();
            try
            {
                if (pPosTabID > 0)
                {
                    // Cancelled rows are always excluded here.
                    string sql = "SELECT TransactionID,Room_ProductID,ReservationID FROM SdTransactions WHERE PosTabID=" + pPosTabID.ToString() + " AND Cancel_TransactionID IS NULL ";

                    // The filter on cancelled transactions applies whatever pExcludePrePaid is set
                    // to.
                    if(pExcludePrePaid)
                        sql += " AND IsPrePaid=" + DatabaseHandler.SQLBoolean(false);

                    using (IDatabase myDB = DatabaseHandler.GetDatabaseHandler())
                    {
                        myDB.CreateCommand(sql);
                        using (DbDataReader dr = myDB.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // ResID holds Room_ProductID, the room picked for the item.
                                // AlreadyLinkResID holds the ReservationID the row is already
                                // linked to.
                                tranTag T;
                                T.TranID = myDB.SQLGetId(dr, 0);
                                T.ResID = myDB.SQLGetId(dr, 1);
                                T.AlreadyLinkResID = myDB.SQLGetId(dr, 2);
                                TranIDs.Add(T);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                throw new Exception("Could not load the transactions", ex);
            }
            return TranIDs;
        }

        /// <summary>
        /// A row ID and its two reservation links. The callers treat an ID of 0 or below as "not
        /// set".
        /// </summary>
        struct tranTag
        {
            public int TranID;
            public int ResID;
            public int AlreadyLinkResID;
        }

        /// <summary>
        /// Sends each unlinked transaction to the reservation chosen in its own Room_ProductID, so
        /// one tab can be split across several rooms. It then closes the tab if it is still open.
        /// Returns false for a bad tab ID, an already closed tab or a failed close.
        /// </summary>
        public static bool TransferPOSTransDirectlyToRoom(int pPosTabID, int pActiveUserID)
        {
            if (pPosTabID <= 0)
                return false;

            try
            {
                SdhPosTab T = new SdhPosTab();
                T.Load(pPosTabID);
                // Prepaid rows are excluded, as in the single-reservation transfer.
                List<tranTag> TranIDs = getTranIDs(pPosTabID,true);
                foreach (tranTag TR in TranIDs)
                {
                    // A row needs a chosen room and no existing reservation link. Rows with no
                    // room pick stay on the tab.
                    if (TR.TranID > 0 && TR.ResID>0)
                    {
                        if(TR.AlreadyLinkResID<=0)  //- // - if it is not demo allocation - must be prevented
                            SdhTransaction.TransferToReservation(TR.TranID, TR.ResID, pActiveUserID);     
                    }
                }
                // A tab that was already closed still has its transfers done, but the method
                // returns false.
                if (T.Closed == false)
                {
                    if (Tables.CloseTable(T, pActiveUserID, false, "Closed to multiple reservations"))
                        return true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not transfer transactions to multiple reservations", ex);
            }
            return false;
        }
        #endregion

        #region Void unprocessed
        /// <summary>
        /// Returns the tab's live transactions, limited to unprinted ones when pOnlyUnProcessed is
        /// set. Returns an empty list for a tab ID of 0 or below.
        /// </summary>
        public static List<SdhTransaction> GetPosUnprocessedTransactions(bool pOnlyUnProcessed, int pPosTabID)
        {
            List<SdhTransaction> Trans = new List<SdhTransaction>();
            if (pPosTabID <= 0)
                return Trans;

            try
            {
                // The criteria text is handed to LoadTransactions, so it must start with WHERE.
                string Criteria = "WHERE PosTabID=" + pPosTabID.ToString() + " AND Cancel_TransactionID IS NULL";
                if (pOnlyUnProcessed)
                    Criteria += " AND IsPOSPrinted=" + DatabaseHandler.SQLBoolean(false);

                Trans = new SdhTransaction(TransactionTypes.Sale).LoadTransactions(Criteria);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get pos unprecessed transactions", ex);
            }
            return Trans;
        }
        #endregion

        /// <summary>
        /// True when no live transaction on the tab is without a Room_ProductID, including when the
        /// tab has no live rows at all. False for a tab ID of 0 or below.
        /// </summary>
        public static bool AllPOSTransactionsAllocated(int pPosTabID)
        {
            if (pPosTabID <= 0)
                return false;
            try
            {
                string Criteria = "WHERE PosTabID=" + pPosTabID.ToString() + " AND Cancel_TransactionID IS NULL AND Room_ProductID IS NULL";
                // The same criteria select the rows that AllocateTransDirectlyToRoom fills in.
                return (Utils.CountRows("SdTransactions", Criteria) <= 0);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not check if pos transactions were allocated",ex);
            }
        }

        /// <summary>
        /// Sets Room_ProductID to pResID on every live, unallocated transaction of the tab and
        /// edits each one. Returns false for a bad ID or a tentative reservation, otherwise true,
        /// even when no rows matched.
        /// </summary>
        public static bool AllocateTransDirectlyToRoom(int pResID, int pPosTabID, int pActiveUserID)
        {
            if (pResID <= 0)
                return false;

            try
            {

                List<int> ResIDs = new List<int>();
                ResIDs.Add(pResID);
                // The tentative check runs before the tab ID check, so a tentative reservation
                // returns false whatever the tab ID.
                if (Reservations.IsTableReservationsTentative(ResIDs))
                    return false;

                if (pPosTabID <= 0)
                    return false;


                // Rows that already have a room are left unchanged.
                string Criteria = "WHERE PosTabID=" + pPosTabID.ToString() + " AND Cancel_TransactionID IS NULL AND Room_ProductID IS NULL";

                foreach (SdhTransaction T in new SdhTransaction(TransactionTypes.Sale).LoadTransactions(Criteria))
                {
                    T.Room_ProductID = pResID;
                    T.EditTransaction("Allocated to room", pActiveUserID);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not allocate pos transactions to room",ex);
            }
            return true;
        }

        /// <summary>
        /// Cancels every unprinted transaction in the list together with its modifier rows. Printed
        /// ones are left alone and returned in R.Trans for the caller to handle. The activity log
        /// is written only when no printed transactions were found.
        /// </summary>
        public static POSVoidResponseStruct VoidPOSUnprocessed(List<SdhTransaction> pTrans, int pPosTabID, int pActiveUserID, int pSupervisorUserID)
        {

            POSVoidResponseStruct R = new POSVoidResponseStruct();
            R.VoidLog = "";
            R.Trans = new List<SdhTransaction>();
            List<SdhTransaction> Modifiers = new List<SdhTransaction>();
            if (pTrans == null || pTrans.Count <= 0)
                return R;

            // Rows with an ID of 0 or below are skipped and do not appear in R.Trans either.
            foreach (SdhTransaction T in pTrans)
            {
                if (T.TransactionID > 0)
                {
                    // Only unprinted rows are voided here. Their comments are appended with " ,"
                    // so the log can be trimmed later.
                    if (T.IsPOSPrinted == false)
                    {
                        R.VoidLog += T.Comments + " ,";

                        T.CancelTransaction("Cancelled (Unprocessed)",pActiveUserID);
                        //
                        // - Now cancel all modifier transactions (if any)
                        //
                        if (T.Modifier_TransactionID > 0)
                        {
                            // A row that has Modifier_TransactionID set is cancelled through that
                            // link. A row without one has its own child modifiers looked up and
                            // cancelled.
                            List<SdhTransaction> TempMod = SdhTransaction.CancelModifierExpenseTransaction(T.Modifier_TransactionID, "Cancelled (Unprocessed)",pActiveUserID);
                            if (TempMod != null && TempMod.Count > 0)
                            {
                                Modifiers.AddRange(TempMod);
                            }
                        }
                        else
                            voidModifierTransactions(T.TransactionID, "Cancelled (Unprocessed)", ref Modifiers, pActiveUserID,pSupervisorUserID);

                    }
                    else
                        R.Trans.Add(T);
                }
            }

            // If any printed row remains, nothing is logged and the caller gets the list back with
            // R.VoidLog holding only the unprocessed items.
            if (R.Trans.Count <= 0)
            {
                if (Modifiers != null && Modifiers.Count > 0)
                {
                    foreach (SdhTransaction M in Modifiers)
                        R.VoidLog += M.Comments + ", ";
                }

                // The last two characters are trimmed off. For "Burger ,Chips ," the entry ends
                // "Burger ,Chips". A log of two characters or fewer adds no suffix.
                ActivityLog.AddPosActivity("- Void Unprocessed Transaction(s)" + (R.VoidLog.Length > 2 ? ": " + R.VoidLog.Remove(R.VoidLog.Length - 2) : ""), pPosTabID, pActiveUserID);

                return R;
            }


            return R;
        }

        /// <summary>
        /// Cancels every live transaction whose Modifier_TransactionID or ModifierExpenseTranID
        /// points at pTranID. Each one is added to pModifiers so the caller can log it and handle
        /// its stock. The supervisor, when positive, is recorded as the canceller.
        /// </summary>
        private static void voidModifierTransactions(int pTranID, string pReason, ref List<SdhTransaction> pModifiers, int pActiveUserID,int pSupervisorUserID)
        {
            try
            {
                // Utils.SQLSetIdStr formats the ID for both comparisons.
                string sql = "SELECT TransactionID FROM SdTransactions WHERE Cancel_TransactionID IS NULL AND (Modifier_TransactionID=" + Utils.SQLSetIdStr(pTranID) + " OR ModifierExpenseTranID = " + Utils.SQLSetIdStr(pTranID) + ")";

                using (IDatabase myDB = DatabaseHandler.GetDatabaseHandler())
                {
                    myDB.CreateCommand(sql);

                    using (DbDataReader dr = myDB.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            int TranID = myDB.SQLGetId(dr, 0);
                            SdhTransaction T = new SdhTransaction(TransactionTypes.Sale);
                            T.Load(TranID);
                            // The row is added to the list before it is cancelled, so it still
                            // appears there if CancelTransaction throws.
                            pModifiers.Add(T);
                            T.CancelTransaction(pReason,pSupervisorUserID>0?pSupervisorUserID:pActiveUserID);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                throw new Exception("Could not void modifiers transactions", ex);
            }
        }

        /// <summary>
        /// Returns true as soon as one transaction's product qualifies for going back into stock.
        /// It only checks and changes no stock. An empty or null list gives false.
        /// </summary>
        public static bool ReEnterIntoStock(List<SdhTransaction> pTransList)
        {
            if (pTransList == null || pTransList.Count <= 0)
                return false;

            // Any stops at the first match, so later rows are not checked.
            if (pTransList.Any(T => reEnterStock(T.TransactionID, T.ProductID)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A product qualifies when it is found in the cache, is a stock, recipe or small product,
        /// and the transaction is not referenced as a recipe credit.
        /// </summary>
        private static bool reEnterStock(int pTransactionID, int pProductID)
        {
            if (pProductID <= 0) return false;

            SdhProduct P = SdlCache.GetProduct(pProductID);

            if (P == null) return false;

            // A transaction that another row points at through RecipeCredit_TransactionID never
            // qualifies.
            if (isRecipeExclusionCreditTran(pTransactionID))
                return false;

            return (P.IsStockItem || P.IsRecipe || P.IsSmallProduct);

        }

        /// <summary>
        /// True when at least one row has RecipeCredit_TransactionID equal to this transaction.
        /// </summary>
        private static bool isRecipeExclusionCreditTran(int pTransactionID)
        {
            return (Utils.CountRows("SdTransactions", "WHERE RecipeCredit_TransactionID=" + pTransactionID.ToString()) > 0);
        }


        /// <summary>
        /// Adjusts stock for each ingredient of a recipe product as listed today. Each ingredient
        /// is moved by pQty times its recipe quantity, with the sign set by pIsDeductStock. The
        /// storage area may be replaced by the terminal's mapping for the ingredient's category.
        /// </summary>
        private static void UpdateRecipeStockOnHand(int pStorageAreaID, int pQty, int pProductID, bool pIsDeductStock, int pActiveUserID, int pPosTerminalID)
        {
            int RecipeStorageArea = pStorageAreaID;
            foreach (int RProdID in Recipes.GetRecipeProductIDs(pProductID, DateTime.Now))
            {
                SdhProduct RecipeProduct = SdlCache.GetProduct(RProdID);
                if (RecipeProduct == null)
                    continue;
                decimal RecipeQty = Recipes.GetRecipeProductQty(pProductID, RProdID, DateTime.Now);
                RecipeStorageArea = pStorageAreaID;

                #region If Recipe Product has Sales Qty Set, then need to adjust RecipeQty with the sales qty (sales quantity)

                // A positive SalesQuantity divides the recipe quantity, so 2 over a sales quantity
                // of 4 gives 0.5. Otherwise, bulk products are scaled by measurement type: type 1
                // divides by 1000 (25 gives 0.025) and type 2 by 1,000,000.
                if (RecipeProduct.SalesQuantity > 0)
                {
                    RecipeQty = RecipeQty / RecipeProduct.SalesQuantity;
                }
                else if (RecipeProduct.IsBulkProduct)
                {
                    //
                    // - 5-Ml
                    //
                    if (RecipeProduct.MeasurementTypeID == 1)
                        RecipeQty = RecipeQty / 1000;
                    //
                    // - 5-L
                    //
                    else if (RecipeProduct.MeasurementTypeID == 2)
                        RecipeQty = RecipeQty / 1000000;
                }

                #endregion

                if (RecipeProduct != null)
                {
                    // Terminal settings are loaded for each ingredient. If several mappings match
                    // the category, the last one wins; if none match, pStorageAreaID is used.
                    foreach (CategoryStoragePrinter csp in SdhTerminals.Load(pPosTerminalID).CategoryStoragePrinterList.Where(a=>a.CategoryID == RecipeProduct.ProductTypeID))
                    {
                        RecipeStorageArea = csp.StorageAreaID;
                    }

                    // Returning 2 portions of an ingredient at 0.025 adds 0.05 when restocking, or
                    // removes 0.05 when deducting.
                    SdhProduct.UpdateStockOnHand(RecipeProduct.ProductID, RecipeStorageArea, pQty * RecipeQty * (pIsDeductStock ? -1 : 1),
                                                                  pQty * RecipeQty * (pIsDeductStock ? -1 : 1), false, pActiveUserID);
                }
            }
        }

        /// <summary>
        /// Cancels each listed transaction and its modifiers, then returns stock for product rows
        /// or records a stock loss, depending on pUpdateStock. The whole list is written to one
        /// activity log entry. Returns true, or throws the wrapped exception. An exception part way
        /// through leaves the earlier rows cancelled.
        /// </summary>
        public static bool VoidPOSTransactions(List<SdhTransaction> pTransList, string pTransLog, string pReason, bool pUpdateStock, int pPosTabID, int pPosTabUserID, int pPosTerminalID, int pActiveUserID, int pSuperVisorUserID)
        {
            if (pTransList == null || pTransList.Count <= 0) return false;

            List<SdhTransaction> Modifiers = new List<SdhTransaction>();
            try
            {
                foreach (SdhTransaction tran in pTransList)
                {

                    // Rows already cancelled as modifiers of an earlier item in this call are
                    // skipped.
                    if (Modifiers.Any(T => T.TransactionID == tran.TransactionID))
                        continue;

                    // The stock flags are set before the cancel, so CancelTransaction sees them
                    // and this method handles the stock itself below.
                    tran.StockUpdated = true;
                    tran.StockExcluded = true;
                    // Every processed row is logged with a ", " separator, including rows whose
                    // cancel fails.
                    pTransLog += tran.Comments + ", ";
                    //
                    // - we want to charge to the owner of the table
                    //
                    if (pActiveUserID != pPosTabUserID)
                        tran.ChargedByUserID = pPosTabUserID;
                    //
                    // - cancel it
                    //
                    if (tran.CancelTransaction(pReason, pActiveUserID,pSuperVisorUserID))
                    {
                        //
                        // - Now cancel all modifier transactions (if any)
                        //
                        if (tran.Modifier_TransactionID > 0)
                        {
                            List<SdhTransaction> TempMod = SdhTransaction.CancelModifierExpenseTransaction(tran.Modifier_TransactionID, "Cancelled (Unprocessed)",pActiveUserID);
                            if (TempMod != null && TempMod.Count > 0)
                            {
                                Modifiers.AddRange(TempMod);
                            }
                        }
                        else
                        {
                            voidModifierTransactions(tran.TransactionID, pReason, ref Modifiers, pActiveUserID, pSuperVisorUserID);
                        }
                        // Only real products move stock. Product 2 and expense type 26 rows are
                        // excluded.
                        if (tran.ProductID > 0 && tran.ProductID != 2 && tran.ExpenseTypeID != 26)
                        {
                            if (pUpdateStock)
                            {
                                SdhProduct P = SdlCache.GetProduct(tran.ProductID);
                                if (P != null)
                                {
                                    // Recipes restock their ingredients through
                                    // UpdateRecipeStockOnHand. Plain products restock their own
                                    // quantity at the row's cost price.
                                    if (P.IsRecipe)
                                        UpdateRecipeStockOnHand(tran.StorageAreaID, tran.Quantity, P.ProductID, false, pActiveUserID, pPosTerminalID);
                                    else
                                        SdhProduct.UpdateStockOnHand(tran.ProductID, tran.StorageAreaID, tran.Quantity,
                                                        tran.Quantity, false, pActiveUserID, tran.CostPrice);
                                }
                            }
                            else
                            {
                                // Without a stock update, the quantity is recorded as a loss
                                // against this transaction with the void reason.
                                StockLoss.Save(tran.TransactionID, tran.ProductID, tran.StorageAreaID, tran.SalesDepartmentID, tran.PosTabID, tran.Quantity, pReason);
                            }
                        }
                    }
                }
                pTransList = pTransList.Where(T => T.ExpenseTypeID <= 0 && T.PaymentTypeID<=0).ToList();

                 pSuperVisorUserID = 0;

                // Modifiers collected during the loop get the same stock treatment, without
                // passing a cost price.
                if (Modifiers != null && Modifiers.Count > 0)
                {
                    foreach (SdhTransaction M in Modifiers)
                    {
                        if (M.ProductID > 0 && M.ProductID != 2 && M.ExpenseTypeID != 26)
                        {
                            if (pUpdateStock)
                            {
                                SdhProduct P = SdlCache.GetProduct(M.ProductID);
                                if (P != null)
                                {
                                    if (P.IsRecipe)
                                        UpdateRecipeStockOnHand(M.StorageAreaID, M.Quantity, P.ProductID, false, pActiveUserID, pPosTerminalID);
                                    else
                                        SdhProduct.UpdateStockOnHand(M.ProductID, M.StorageAreaID, M.Quantity,
                                                        M.Quantity, false, pActiveUserID);
                                }
                            }
                            else
                            {
                                StockLoss.Save(M.TransactionID, M.ProductID, M.StorageAreaID, M.SalesDepartmentID, M.PosTabID, M.Quantity, pReason);
                            }
                        }
                    }
                }


                // Each modifier's comment is added to the log after the main items.
                if (Modifiers != null && Modifiers.Count > 0)
                {
                    foreach (SdhTransaction M in Modifiers)
                    {
                        pTransLog += M.Comments + ", ";

                        if (!pTransList.Any(T => T.TransactionID == M.TransactionID))
                            pTransList.Add(M);
                    }
                }
                // The trailing ", " is removed. For "Steak, Sauce, " the entry reads "- Void
                // Transaction(s) : Steak, Sauce".
                ActivityLog.AddPosActivity("- Void Transaction(s)" + (pTransLog.Length <= 2 ? "" : " : " + pTransLog.Remove(pTransLog.Length - 2)), pPosTabID, pActiveUserID);

                return true;
            }
            catch(Exception ex)
            {
                throw new Exception("Could not void pos app transactions", ex);
            }
        }

        /// <summary>
        /// Changes a stored payment's type and description with one UpdateID call and logs the
        /// change with the old and new descriptions. Returns the UpdateID result.
        /// </summary>
        public static bool EditPosPaymentTransaction(int pTranID, int pPaymentTypeID, int pPosTabID, int pActiveUserID)
        {
            bool updated = false;
            try
            {
                SdhTransaction S = new SdhTransaction();
                S.Load(pTranID);
                string from = S.Comments;
                // Find gives null for an unknown payment type ID. Reading Description then throws,
                // and the error reaches the caller as "Could not update pos payment type".
                S.Comments = SdlCache.PaymentTypes.Find(PT => PT.PaymentTypeID == pPaymentTypeID).Description;
                String edit = "User changed payment type from " + from + " to " + S.Comments;
                S.PaymentTypeID = pPaymentTypeID;
                // Only the payment type and comment are written. The rest of the loaded row is not
                // saved.
                updated = SdhTransaction.UpdateID(SdhTransaction.UpdateType.PaymentTypeComment, S.TransactionID, S.PaymentTypeID, S.OriginalReservationID);
                ActivityLog.AddPosActivity(edit, pPosTabID, pActiveUserID);

            }
            catch(Exception ex)
            {
                throw new Exception("Could not update pos payment type", ex);
            }
            return updated;
        }

        /// <summary>
        /// Central save for new transactions. Without both a device and a payment type it saves
        /// directly. A device of type 2 is saved directly as well, because its card step is done by
        /// the caller. Any other device must complete a purchase over its socket connection first,
        /// and the row is saved only if the purchase succeeds.
        /// </summary>
        public static bool SaveNewTransaction(ref SdhTransaction pTran, int pAccountID, int pResID, int pProductID, int pPaymentID, bool pIsCashSale, int pActiveUserID)
        {

            bool result = false;

            // Both IDs must be positive to take the device path.
            if (pTran.PaymentDeviceID > 0 && pTran.PaymentTypeID > 0)
            {
                // Type 2 devices have already been through PayBayInterface in AddPOSPayment, so no
                // device call is made here.
                if (SdlCache.GetPaymentDeviceType(pTran.PaymentDeviceID) == 2)
                {
                    result = pTran.SaveNew(pAccountID, pResID, pProductID, pPaymentID, pIsCashSale, pActiveUserID);
                }
                else
                {
                    string Reference = string.Empty;

                    // The result stays false when there are no socket connections, no matching
                    // device, or a failed purchase.
                    if (SdlCache.SocketConnections != null && SdlCache.SocketConnections.Count > 0)
                    {
                        for (int x = 0; x < SdlCache.SocketConnections.Count; x++)
                        {
                            if (SdlCache.SocketConnections[x].DeviceID == pTran.PaymentDeviceID)
                            {
                                if (SdlCache.SocketConnections[x].Handler.Connected)
                                {
                                    SuhPayBayInterface PB = new SuhPayBayInterface(SdlCache.SocketConnections[x].Handler);

                                    decimal NewAmount;
                                    decimal Gratuity;

                                    // The device may change the amount and return a gratuity. On
                                    // success both are applied before and after the save.
                                    if (PB.startTransaction(PayBayTransactionType.Purchase, pTran, out Reference, out NewAmount, out Gratuity))
                                    {
                                        // The amount from the device replaces the one the caller
                                        // set.
                                        pTran.Amount = NewAmount;
                                        pTran.CreditCardReference = Reference;
                                        result = pTran.SaveNew(pAccountID, pResID, pProductID, pPaymentID, pIsCashSale, pActiveUserID);
                                        if (result && Gratuity > 0)
                                            SdhTransaction.AddGratuity(pTran, Gratuity);
                                    }
                                    else //- Not Successful
                                    {
                                        Utils.WriteLog("Trans Failed",Utils.LogType.MenuSales);

                                        // A dropped connection after a failed purchase is
                                        // restarted for the next attempt. This call still returns
                                        // false.
                                        if (!PB.Handler.Connected)
                                            SdlCache.RestartSocketConection(SdlCache.SocketConnections[x]);
                                    }
                                }
                                else
                                {
                                    // A disconnected handler is restarted, but this call does not
                                    // retry the purchase, so the result is false.
                                    Utils.WriteLog("Handler NOT Connected", Utils.LogType.MenuSales);
                                    //
                                    // - Will give it one last try before giving up
                                    //
                                    SdlCache.RestartSocketConection(SdlCache.SocketConnections[x]);
                                }
                            }
                        }
                    }
                    else
                    {
                        Utils.WriteLog("NO Socket Connections", Utils.LogType.MenuSales);
                    }
                }
            }
            else
            {
                // The card reference is cleared for saves without a device.
                pTran.CreditCardReference = string.Empty;
                result = pTran.SaveNew(pAccountID, pResID, pProductID, pPaymentID, pIsCashSale, pActiveUserID);
            }

            return result;
        }

        /// <summary>
        /// Sets the tab's POS printed flag through SdhTransaction.UpdatePOSPrinted. Returns true,
        /// and wraps any exception in a new one.
        /// </summary>
        public static bool UpdateNonProductPOSPrinted(int pPosTabID)
        {
            bool updated = false;
            try
            {
                SdhTransaction.UpdatePOSPrinted(pPosTabID, true);
                updated = true;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not update POS Table Name", ex);
            }

            return updated;
        }
    }
}
