using System.Collections.Generic;
using SdlUtils;

namespace StandalonePOS
{
    /// <summary>
    /// Account details as shown at the point of sale.
    /// </summary>
    public struct Account
    {
        public string AccountNumber;
        public string Name;
        public int AccountID;
        public decimal CreditLimit;
        public decimal BalanceAvail;
        public decimal TotalAvail;
        public bool HasCreditLimit;
    }

    /// <summary>
    /// Contact details for a take-out order.
    /// </summary>
    public struct TakeOutContact
    {
        public int ContactID;
        public int TitleID;
        public string FirstName;
        public string LastName;
        public string CellNo;
        public string Email;
        public bool PersonalAuth;
    }

    /// <summary>
    /// Result of a till request and the message shown when it fails.
    /// </summary>
    public struct POSResponseStruct
    {
        public bool Result;
        public string ResponseMessage;
    }

    /// <summary>
    /// A payment taken at the till.
    /// </summary>
    public struct POSPaymentStruct
    {
        public int PosTabID;
        public int PosTabUserID;
        public string PosTerminalID;
        public int PaymentTypeID;
        public int PaymentDeviceID;
        public decimal Tendered;
        public decimal Change;
        public decimal Gratuity;
        public string BuyerLPONumber;
        public int TipUserID;
        public int TipAccountID;
    }

    /// <summary>
    /// An amount or a percentage tendered for a tip, a discount or an edit, with the tip's owner.
    /// </summary>
    public struct POSTenderedStruct
    {
        public decimal Amount;
        public decimal Percentage;
        public int TipUserID;
        public int TipAccountID;
    }

    /// <summary>
    /// A quantity or price edit of tab lines.
    /// </summary>
    public struct POSEditTransStruct
    {
        public List<int> TranIDs;
        public bool IsQty;
        public decimal NewVal;
        public POSTenderedStruct Tendered;
        public int PosTabID;
        public int SupervisorUserID;
    }

    /// <summary>
    /// Printed lines handed back by a void of unprocessed lines, and the void's log text.
    /// </summary>
    public struct POSVoidResponseStruct
    {
        public List<SdhTransaction> Trans;
        public string VoidLog;
    }
}
