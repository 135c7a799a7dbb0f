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


}
