// Stand-in for the maker's SdlUtils.Structs: the row structs that the data layer reads.
using System;
using System.Collections.Generic;

namespace SdlUtils.Structs
{
    /// <summary>
    /// Declares row types as bare public fields and auto-properties with no constructors, checks or
    /// methods, so every value stays zero, false or null until a caller sets it.
    /// </summary>
    public struct AccountInfo
    {
        public int mAccountID;
        public int mAccountTypeID;
        public bool mIsActive;
        public string mName;
    }

    public struct TaxInfo
    {
        public int mTaxID;
        public string mName;
        public string mLabel;
        public double mPercentage;
        public bool mIsActive;
        public int mRuleDays;
        public double mRulePercentage;
        public bool mRuleActive;
        public bool mRuleInclPackages;
    }

    public struct LevyInfo
    {
        public int mLevyID;
        public string mName;
        public bool mIsActive;
        public bool mAccomOnly;
    }

    public struct DebtorAgeing
    {
        public int accountID;
        public decimal balance;
    }

    public class CategoryStoragePrinter
    {
        public int CategoryID { get; set; }
        public int StorageAreaID { get; set; }
    }

    public class PredefinedTable
    {
        public string Name { get; set; }
    }

    public struct ReservationProductDetails
    {
        public int ReservationID;
        public int ProductID;
        public bool IsPOSPrinted;
        public bool BlockPOS;
    }

    public class PosPlateDetails
    {
        public int PosTabID { get; set; }
        public List<SdhTransaction> TransToPlate { get; set; }
        public List<SdhTransaction> AllTrans { get; set; }
        public SdhTerminal PosTerminal { get; set; }
        public int ActiveUserID { get; set; }
    }

    /// <summary>
    /// An in-house guest of a remote reservation system.
    /// </summary>
    public class POSRemoteResInHouseGuests
    {
        public int ReservationID { get; set; }
        public string GuestName { get; set; }
        public string RoomName { get; set; }
    }

    /// <summary>
    /// An account of a remote reservation system.
    /// </summary>
    public class POSRemoteResAccount
    {
        public int AccountID { get; set; }
        public string Name { get; set; }
    }
}
