// Stand-in for the maker's SdlUtils invoice: a row of SdInvoices and its SxInvoiceTransaction links.
using System;
using System.Collections.Generic;
using DatabaseHandlers;

namespace SdlUtils
{
    public class SdhInvoice
    {
        private readonly List<int> mTransactionIDs = new List<int>();

        public int InvoiceID { get; set; } = -1;
        public string Comments { get; set; }
        public string BuyerAddress { get; set; }
        public string BuyerLPONumber { get; set; }
        public string BuyerRegName { get; set; }
        public string BuyerTaxAccName { get; set; }
        public string BuyerTPIN { get; set; }
        public int UserID { get; set; }
        public DateTime DateCreated { get; set; }

        public void AddTransactions(List<int> pTransactionIDs)
        {
            mTransactionIDs.AddRange(pTransactionIDs);
        }

        /// <summary>
        /// Saves the invoice and links its transactions; pLink is the invoice number.
        /// </summary>
        public bool SaveInvoice(int pActiveUserID, out string pLink)
        {
            UserID = pActiveUserID;
            DateCreated = DateTime.Now;
            InvoiceID = Rows.Insert("SdInvoices", this);
            foreach (int lTransactionID in mTransactionIDs)
            {
                Rows.Execute("INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID) VALUES ($1, $2)", InvoiceID, lTransactionID);
            }
            pLink = InvoiceID.ToString();
            return InvoiceID > 0;
        }

        public void Load(int pInvoiceID)
        {
            Rows.Fill(this, "SELECT * FROM SdInvoices WHERE InvoiceID=$1", pInvoiceID);
        }

        /// <summary>
        /// Cancels the invoice and its links.
        /// </summary>
        public bool VoidInvoice(int pInvoiceID, string pReason, int pActiveUserID, bool pIsCreditNote)
        {
            Rows.Execute("UPDATE SxInvoiceTransaction SET IsCancelled=TRUE WHERE InvoiceID=$1", pInvoiceID);
            return Rows.Execute("UPDATE SdInvoices SET IsCancelled=TRUE, CancelReason=$2 WHERE InvoiceID=$1", pInvoiceID, pReason) > 0;
        }
    }
}
