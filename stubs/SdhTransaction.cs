// Stand-in for the maker's SdlUtils transaction: a row of SdTransactions, and the moves, cancels
// and updates of transaction rows that the data layer calls.
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseHandlers;
using SdlUtils.Enums;

namespace SdlUtils
{
    public class SdhTransaction
    {
        public enum UpdateType
        {
            PaymentTypeComment
        }

        public int TransactionID { get; set; } = -1;
        public TransactionTypes TransactionType { get; set; }
        public int PosTabID { get; set; }
        public int UserID { get; set; }
        public int Originator_UserID { get; set; }
        public int ChargedByUserID { get; set; }
        public string Comments { get; set; }
        public string POSComment { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateEffective { get; set; }
        public int ProductID { get; set; }
        public int CategoryID { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountInclLevies { get; set; }
        public decimal CostPrice { get; set; }
        public decimal CashChangeAmount { get; set; }
        public int Tax1ID { get; set; }
        public decimal Tax1 { get; set; }
        public double Tax1Perc { get; set; }
        public string TaxLabel { get; set; }
        public bool IsLongStay { get; set; }
        public int LevyID { get; set; }
        public int ExpenseTypeID { get; set; }
        public int PaymentTypeID { get; set; }
        public int PaymentDeviceID { get; set; }
        public string CreditCardReference { get; set; }
        public string POSTerminalID { get; set; }
        public int RateNameID { get; set; }
        public int StorageAreaID { get; set; }
        public int SalesDepartmentID { get; set; }
        public int AccountID { get; set; }
        public int ContactID { get; set; }
        public int ReservationID { get; set; }
        public int Conf_ReservationID { get; set; }
        public int OriginalReservationID { get; set; }
        public int Room_ProductID { get; set; }
        public int Tip_UserID { get; set; }
        public int Tip_AccountID { get; set; }
        public int Modifier_TransactionID { get; set; }
        public int ModifierExpenseTranID { get; set; }
        public int Cancel_TransactionID { get; set; }
        public string CancelReason { get; set; }
        public int InvoiceID { get; set; }
        public int MonthEndID { get; set; }
        public int Pastel_ExportID { get; set; }
        public int SalesReconID { get; set; }
        public bool IsCashSale { get; set; }
        public bool IsPrePaid { get; set; }
        public bool IsPOSPrinted { get; set; }
        public bool IsPOSDouble { get; set; }
        public bool HasBeenPlated { get; set; }
        public bool StockUpdated { get; set; }
        public bool StockExcluded { get; set; }

        public int ConfResID
        {
            get { return Conf_ReservationID; }
            set { Conf_ReservationID = value; }
        }

        public SdhTransaction()
        {
        }

        public SdhTransaction(TransactionTypes pType)
        {
            Initialise(pType);
        }

        public void Initialise(TransactionTypes pType)
        {
            TransactionType = pType;
        }

        public void Load(int pTransactionID)
        {
            Rows.Fill(this, "SELECT * FROM SdTransactions WHERE TransactionID=$1", pTransactionID);
        }

        /// <summary>
        /// The transactions that the WHERE clause selects.
        /// </summary>
        public List<SdhTransaction> LoadTransactions(string pWhere)
        {
            return Rows.Load<SdhTransaction>("SELECT * FROM SdTransactions " + pWhere + " ORDER BY TransactionID");
        }

        /// <summary>
        /// Inserts the transaction; each positive argument sets its column.
        /// </summary>
        public bool SaveNew(int pAccountID, int pReservationID, int pProductID, int pPaymentTypeID, bool pIsCashSale, int pActiveUserID)
        {
            if (pAccountID > 0) AccountID = pAccountID;
            if (pReservationID > 0) ReservationID = pReservationID;
            if (pProductID > 0) ProductID = pProductID;
            if (pPaymentTypeID > 0) PaymentTypeID = pPaymentTypeID;
            if (pActiveUserID > 0) UserID = Originator_UserID = pActiveUserID;
            IsCashSale = pIsCashSale;
            DateCreated = DateTime.Now;
            TransactionID = Rows.Insert("SdTransactions", this);
            return TransactionID > 0;
        }

        public bool EditTransaction(string pReason, int pActiveUserID)
        {
            return Rows.Update("SdTransactions", this) > 0;
        }

        public bool EditTransaction(string pReason, int pActiveUserID, bool pIsCancelling, int pSupervisorUserID)
        {
            return EditTransaction(pReason, pActiveUserID);
        }

        /// <summary>
        /// Adds the reversing row and links it and this one through Cancel_TransactionID.
        /// </summary>
        public bool CancelTransaction(string pReason, int pActiveUserID)
        {
            SdhTransaction lReverse = (SdhTransaction)MemberwiseClone();
            lReverse.Quantity = -Quantity;
            lReverse.Amount = -Amount;
            lReverse.AmountInclLevies = -AmountInclLevies;
            lReverse.Tax1 = -Tax1;
            lReverse.Cancel_TransactionID = TransactionID;
            lReverse.CancelReason = CancelReason = pReason;
            lReverse.Originator_UserID = pActiveUserID;
            lReverse.DateCreated = DateTime.Now;
            Cancel_TransactionID = Rows.Insert("SdTransactions", lReverse);
            return Rows.Update("SdTransactions", this) > 0;
        }

        public bool CancelTransaction(string pReason, int pActiveUserID, int pSupervisorUserID)
        {
            return CancelTransaction(pReason, pSupervisorUserID > 0 ? pSupervisorUserID : pActiveUserID);
        }

        /// <summary>
        /// Cancels the live rows whose ModifierExpenseTranID is pTransactionID and gives them.
        /// </summary>
        public static List<SdhTransaction> CancelModifierExpenseTransaction(int pTransactionID, string pReason, int pActiveUserID)
        {
            List<SdhTransaction> lRows = Rows.Load<SdhTransaction>("SELECT * FROM SdTransactions WHERE ModifierExpenseTranID=$1 AND Cancel_TransactionID IS NULL", pTransactionID);
            lRows.ForEach(t => t.CancelTransaction(pReason, pActiveUserID));
            return lRows;
        }

        /// <summary>
        /// Moves the rows to a stay's bill, charged to the contact or the account given.
        /// </summary>
        public static void TransferPOSTrans(List<int> pTransactionIDs, int pContactID, int pAccountID, int pReservationID, int pActiveUserID,
                                            bool pIsPrePaid, int pPosTabID, string pReservationType)
        {
            Rows.Execute("UPDATE SdTransactions SET ReservationID=$2, Conf_ReservationID=$3, ContactID=$4, AccountID=$5, IsCashSale=FALSE WHERE TransactionID=ANY($1)",
                pTransactionIDs.ToArray(), pReservationID, pReservationType == "Conf" ? pReservationID : null,
                pContactID > 0 ? pContactID : null, pAccountID > 0 ? pAccountID : null);
        }

        public static void TransferToAccount(List<int> pTransactionIDs, int pAccountID, int pActiveUserID, bool pIsPrePaid, bool pIsTransfer,
                                             int pPosTabID, string pReservationType)
        {
            Rows.Execute("UPDATE SdTransactions SET AccountID=$2, IsCashSale=FALSE WHERE TransactionID=ANY($1)", pTransactionIDs.ToArray(), pAccountID);
        }

        public static void TransferToReservation(int pTransactionID, int pReservationID, int pActiveUserID)
        {
            Rows.Execute("UPDATE SdTransactions SET ReservationID=$2, IsCashSale=FALSE WHERE TransactionID=$1", pTransactionID, pReservationID);
        }

        /// <summary>
        /// Sets the payment type of the row and the payment type's description as its comment.
        /// </summary>
        public static bool UpdateID(UpdateType pUpdateType, int pTransactionID, int pPaymentTypeID, int pOriginalReservationID)
        {
            return Rows.Execute("UPDATE SdTransactions SET PaymentTypeID=$2, Comments=$3 WHERE TransactionID=$1",
                pTransactionID, pPaymentTypeID, SdlCache.GetPaymentTypeDescription(pPaymentTypeID)) > 0;
        }

        /// <summary>
        /// Marks the tab's rows that are not product sales as printed.
        /// </summary>
        public static void UpdatePOSPrinted(int pPosTabID, bool pPrinted)
        {
            Rows.Execute("UPDATE SdTransactions SET IsPOSPrinted=$2 WHERE PosTabID=$1 AND ProductID IS NULL", pPosTabID, pPrinted);
        }

        public static bool IsInvoiced(int pTransactionID)
        {
            return Convert.ToInt64(Rows.Scalar("SELECT COUNT(*) FROM SxInvoiceTransaction WHERE TransactionID=$1 AND NOT IsCancelled", pTransactionID)) > 0;
        }

        /// <summary>
        /// Adds a tip row (expense type 26) to the transaction's tab.
        /// </summary>
        public static void AddGratuity(SdhTransaction pTransaction, decimal pAmount)
        {
            SdhTransaction lTip = new SdhTransaction(TransactionTypes.Expense)
            {
                PosTabID = pTransaction.PosTabID,
                ExpenseTypeID = 26,
                Comments = SdlCache.GetExpenseTypeDescription(26),
                Amount = pAmount,
                UnitPrice = pAmount,
                Quantity = 1,
                DateEffective = DateTime.Now,
                IsPOSPrinted = true,
                POSTerminalID = pTransaction.POSTerminalID
            };
            lTip.SaveNew(-1, -1, -1, -1, true, pTransaction.UserID);
        }
    }
}
