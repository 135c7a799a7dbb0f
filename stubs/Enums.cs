// Stand-in for the enums of the maker's SdlUtils library that the data layer names. The numbers
// that go into SQL are the ids of this project's schema.
using System;

namespace SdlUtils.Enums
{
    public enum ActivityCategory
    {
        POS = 1
    }

    public enum TransactionTypes
    {
        Item = 1,
        Sale = 2,
        Expense = 3
    }

    public enum TaxLabels
    {
        T
    }

    public enum PayBayTransactionType
    {
        Purchase
    }

    public enum ShAppTypes
    {
        Pos
    }

    /// <summary>
    /// Current is a rate name id that no real rate has.
    /// </summary>
    public enum RateConsts
    {
        Current = 0
    }
}

namespace SdlUtils
{
    /// <summary>
    /// Values of SdAccounts.AccountTypeID.
    /// </summary>
    public enum PosAccountType
    {
        HotelClient = 3,
        HotelHousekeeping = 4
    }

    public static class Enumerators
    {
        [Flags]
        public enum AppsEnum
        {
            PointOfSale = 1
        }
    }

    public static class SdhReservationStatus
    {
        /// <summary>
        /// Values of SdReservations.ReservationStatusID.
        /// </summary>
        public enum ResStatus
        {
            Arrived = 2,
            CheckedOut = 3
        }
    }
}
