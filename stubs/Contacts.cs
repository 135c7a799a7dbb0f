// Stand-in for the maker's SdlUtils: users, contacts, accounts, stays, payment devices and the
// activity log, each read from and written to its table.
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseHandlers;
using SdlUtils.Enums;
using SdlUtils.Structs;

namespace SdlUtils
{
    public class SdlUser
    {
        public int UserID { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string LoginPassword { get; set; }
        public bool IsActive { get; set; }
        public bool IsSuperUser { get; set; }
        public Enumerators.AppsEnum AuthApps { get; set; }
        public bool AllowEmployeeAccount { get; set; }
    }

    public static class SdlUsers
    {
        /// <summary>
        /// The users that the given WHERE clause selects.
        /// </summary>
        public static List<SdlUser> LoadAll(string pWhere)
        {
            return Rows.Load<SdlUser>("SELECT * FROM SdlUsers " + pWhere + " ORDER BY UserID");
        }
    }

    public class SdlContact
    {
        public int ContactID { get; set; } = -1;
        public int TitleID { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string TelNumberCell { get; set; }
        public string EmailAddress { get; set; }
        public bool PersonalAuth { get; set; }
        public bool GuestConsent { get; set; }

        public static SdlContact getContact(int pContactID)
        {
            return Rows.LoadOne<SdlContact>("SELECT * FROM SdContacts WHERE ContactID=$1", pContactID);
        }

        /// <summary>
        /// The display names of the given users, comma separated.
        /// </summary>
        public static string GetContactDisplayNames(List<int> pUserIDs)
        {
            return string.Join(", ", pUserIDs.Select(SdlCache.UserDisplayName));
        }

        public void Load(int pContactID)
        {
            Rows.Fill(this, "SELECT * FROM SdContacts WHERE ContactID=$1", pContactID);
        }

        /// <summary>
        /// Inserts the contact when it has no id yet, else updates it.
        /// </summary>
        public bool Save(int pActiveUserID)
        {
            if (ContactID <= 0)
            {
                ContactID = Rows.Insert("SdContacts", this);
                return true;
            }
            return Rows.Update("SdContacts", this) > 0;
        }
    }

    public static class SdlAccount
    {
        public static string GetName(int pAccountID)
        {
            return Convert.ToString(Rows.Scalar("SELECT Name FROM SdAccounts WHERE AccountID=$1", pAccountID)) ?? "";
        }

        /// <summary>
        /// True when the account has a credit limit and its balance plus pTotal is over it.
        /// </summary>
        public static bool CreditLimitExceeded(int pAccountID, decimal pTotal)
        {
            AccountLimit lAccount = Rows.LoadOne<AccountLimit>("SELECT CreditLimit, HasCreditLimit FROM SdAccounts WHERE AccountID=$1", pAccountID);
            if (lAccount == null || !lAccount.HasCreditLimit)
            {
                return false;
            }
            decimal lBalance = SdhDebtor.GetDebtorAgeingDebtors().FirstOrDefault(d => d.accountID == pAccountID).balance;
            return lBalance + pTotal > lAccount.CreditLimit;
        }

        private class AccountLimit
        {
            public decimal CreditLimit { get; set; }
            public bool HasCreditLimit { get; set; }
        }
    }

    public static class SdhDebtor
    {
        /// <summary>
        /// Each account's balance: the sum of its live transactions.
        /// </summary>
        public static List<DebtorAgeing> GetDebtorAgeingDebtors()
        {
            return Rows.Load<DebtorAgeing>("SELECT AccountID, SUM(Amount) AS Balance FROM SdTransactions WHERE AccountID IS NOT NULL AND Cancel_TransactionID IS NULL GROUP BY AccountID");
        }
    }

    public static class SdhReservation
    {
        /// <summary>
        /// The names of the stay's contact.
        /// </summary>
        public static string GetGuestName(int pReservationID)
        {
            return Convert.ToString(Rows.Scalar("SELECT concat_ws(' ', C.Firstname, C.Lastname) FROM SdReservations R JOIN SdContacts C ON C.ContactID=R.ContactID WHERE R.ReservationID=$1", pReservationID)) ?? "";
        }
    }

    public static class SdlActivityLog
    {
        public static void AddActivity(string pDescription, ActivityCategory pCategory, int pPosTabID, int pUserID)
        {
            Rows.Execute("INSERT INTO SdActivityLog (Description, CategoryID, PosTabID, UserID) VALUES ($1, $2, $3, $4)",
                pDescription, (int)pCategory, pPosTabID > 0 ? pPosTabID : null, pUserID > 0 ? pUserID : null);
        }
    }

    public class SdlPaymentDevices
    {
        public int PaymentDeviceID { get; set; }
        public string Name { get; set; }
        public int DeviceType { get; set; }
        public string HostAddress { get; set; }
        public int Port { get; set; }

        public static List<SdlPaymentDevices> LoadAll()
        {
            return Rows.Load<SdlPaymentDevices>("SELECT * FROM SdlPaymentDevices ORDER BY PaymentDeviceID");
        }
    }
}
