// Stand-in for the maker's SdlUtils cache. Each member reads its table when it is called, so
// there is no stale state; only Terminals keeps what is set into it (null reads the tills again),
// and SocketConnections keeps the open connection of each card terminal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using DatabaseHandlers;
using SdlUtils.Structs;

namespace SdlUtils
{
    public class SdlVenueInfo
    {
        public int VenueID { get; set; }
        public bool PromptReason { get; set; }
        public bool AllocateSupervisorPaymentsToWaiter { get; set; }
        public string CurrencySymbol { get; set; }
        public int DefaultRateNameID { get; set; }
        public int DefaultScaleProductID { get; set; }
        public string NightsBridgeBBID { get; set; }
        public bool ActiveOutsInPOS { get; set; }
        public string RemoteResHost { get; set; }
        public int RemoteResPort { get; set; }

        public RemoteResSettings POSRemoteRes
        {
            get { return new RemoteResSettings { IPAddressString = RemoteResHost, IPPort = RemoteResPort }; }
        }
    }

    public class RemoteResSettings
    {
        public string IPAddressString { get; set; }
        public int IPPort { get; set; }
    }

    public class InterfacesInfo
    {
        public bool ESDActive { get; set; }
        public int ESDDeviceID { get; set; }
    }

    public class ProductTypeInfo
    {
        public int ProductTypeID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool PlateControl { get; set; }
    }

    public class SubCategory
    {
        public int SubCategoryID { get; set; }
        public int ProductTypeID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int OnlineOrderingDisplayIndex { get; set; }
        public bool IsActive { get; set; }
    }

    public class SdhRateName
    {
        public int RateNameID { get; set; }
        public string Name { get; set; }
        public bool IsPackage { get; set; }
    }

    public static class SdhRateNames
    {
        /// <summary>
        /// The ids of the rate names flagged for the till.
        /// </summary>
        public static List<int> GetRateNameIDs(int pProductID, int pRoomID, Enums.RateConsts pRate, bool pPackagesOnly, bool pIncludeInactive, Enums.ShAppTypes pAppType)
        {
            return Rows.Ids("SELECT RateNameID FROM SdlRateNames WHERE IsPOS ORDER BY RateNameID");
        }
    }

    public class PaymentTypeInfo
    {
        public int PaymentTypeID { get; set; }
        public string Description { get; set; }
    }

    public class SdlExpenseType
    {
        public int ExpenseTypeID { get; set; }
        public string Description { get; set; }
        public bool IsTaxable { get; set; }
    }

    /// <summary>
    /// The open connection to one socket-type card terminal.
    /// </summary>
    public class SocketConnection
    {
        public int DeviceID { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public Socket Handler { get; set; }
    }

    public static class SdlCache
    {
        private static List<SdhTerminal> mTerminals;
        private static readonly List<SocketConnection> mSocketConnections = new List<SocketConnection>();

        public static SdlVenueInfo ActiveVenue
        {
            get { return Rows.LoadOne<SdlVenueInfo>("SELECT * FROM SdlVenues ORDER BY VenueID LIMIT 1"); }
        }

        public static int DefaultScaleProductID
        {
            get { return ActiveVenue?.DefaultScaleProductID ?? -1; }
        }

        public static InterfacesInfo Interfaces
        {
            get { return Rows.LoadOne<InterfacesInfo>("SELECT ESDActive, ESDDeviceID FROM SdlVenues ORDER BY VenueID LIMIT 1") ?? new InterfacesInfo(); }
        }

        public static List<AccountInfo> Accounts
        {
            get { return Rows.Load<AccountInfo>("SELECT * FROM SdAccounts ORDER BY AccountID"); }
        }

        public static List<SdlUser> Users
        {
            get { return SdlUsers.LoadAll(""); }
        }

        public static List<SdhProduct> Products
        {
            get { return Rows.Load<SdhProduct>("SELECT * FROM SdlProducts ORDER BY ProductID"); }
        }

        public static List<ProductTypeInfo> ProductTypes
        {
            get { return Rows.Load<ProductTypeInfo>("SELECT * FROM SdlProductTypes ORDER BY ProductTypeID"); }
        }

        public static List<SubCategory> SubCategories
        {
            get { return Rows.Load<SubCategory>("SELECT * FROM SdlSubCategories ORDER BY SubCategoryID"); }
        }

        public static List<SdhRateName> RateNames
        {
            get { return Rows.Load<SdhRateName>("SELECT * FROM SdlRateNames ORDER BY RateNameID"); }
        }

        public static List<LevyInfo> Levies
        {
            get { return Rows.Load<LevyInfo>("SELECT * FROM SdlLevies ORDER BY LevyID"); }
        }

        public static List<TaxInfo> Taxes
        {
            get { return Rows.Load<TaxInfo>("SELECT * FROM SdlTaxes ORDER BY TaxID"); }
        }

        public static List<PaymentTypeInfo> PaymentTypes
        {
            get { return Rows.Load<PaymentTypeInfo>("SELECT * FROM SdlPaymentTypes ORDER BY PaymentTypeID"); }
        }

        public static List<SdlExpenseType> ExpenseTypes
        {
            get { return Rows.Load<SdlExpenseType>("SELECT * FROM SdlExpenseTypes ORDER BY ExpenseTypeID"); }
        }

        public static List<PredefinedTable> PredefinedTables
        {
            get { return Rows.Load<PredefinedTable>("SELECT * FROM SdPredefinedTables ORDER BY PredefinedTableID"); }
        }

        public static List<SdhTerminal> Terminals
        {
            get { return mTerminals ?? SdhTerminals.LoadAll(); }
            set { mTerminals = value; }
        }

        /// <summary>
        /// A connection to each socket-type payment device (type other than 2), opened on first use.
        /// </summary>
        public static List<SocketConnection> SocketConnections
        {
            get
            {
                lock (mSocketConnections)
                {
                    foreach (SdlPaymentDevices lDevice in SdlPaymentDevices.LoadAll().Where(d => d.DeviceType != 2))
                    {
                        SocketConnection lConnection = mSocketConnections.FirstOrDefault(c => c.DeviceID == lDevice.PaymentDeviceID);
                        if (lConnection == null)
                        {
                            lConnection = new SocketConnection { DeviceID = lDevice.PaymentDeviceID };
                            mSocketConnections.Add(lConnection);
                        }
                        if (lConnection.Host != lDevice.HostAddress || lConnection.Port != lDevice.Port)
                        {
                            lConnection.Host = lDevice.HostAddress;
                            lConnection.Port = lDevice.Port;
                            RestartSocketConection(lConnection);
                        }
                    }
                    return mSocketConnections.ToList();
                }
            }
        }

        /// <summary>
        /// Closes the device's socket and connects it again; a device that does not answer is left
        /// not connected.
        /// </summary>
        public static void RestartSocketConection(SocketConnection pConnection)
        {
            pConnection.Handler?.Dispose();
            pConnection.Handler = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                pConnection.Handler.Connect(pConnection.Host, pConnection.Port);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The tax included in pAmount: amount × pct ÷ (100 + pct), to 2 places.
        /// </summary>
        public static decimal CalculateTax(decimal pAmount, int pTaxID)
        {
            return includedTax(pAmount, tax(pTaxID));
        }

        public static decimal CalculateTax(out bool pIsLongStay, decimal pAmount, int pTaxID, int pProductID, DateTime pDate,
                                           ref string pTaxLabel, int pQuantity, bool pIsPackage, int pRateNameID)
        {
            TaxInfo lTax = tax(pTaxID);
            pIsLongStay = false;
            pTaxLabel = lTax.mLabel;
            return includedTax(pAmount, lTax);
        }

        /// <summary>
        /// The tax row; an empty one (0%) when there is none.
        /// </summary>
        private static TaxInfo tax(int pTaxID)
        {
            return Rows.LoadOne<TaxInfo>("SELECT * FROM SdlTaxes WHERE TaxID=$1", pTaxID);
        }

        private static decimal includedTax(decimal pAmount, TaxInfo pTax)
        {
            decimal lPercentage = (decimal)pTax.mPercentage;
            return Math.Round(pAmount * lPercentage / (100 + lPercentage), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The tax of the expense type, in a list; empty when it has none.
        /// </summary>
        public static List<TaxInfo> GetExpenseTaxInfos(int pExpenseTypeID)
        {
            return Rows.Load<TaxInfo>("SELECT T.* FROM SdlTaxes T JOIN SdlExpenseTypes E ON E.Tax1ID=T.TaxID WHERE E.ExpenseTypeID=$1", pExpenseTypeID);
        }

        public static string GetExpenseTypeDescription(int pExpenseTypeID)
        {
            return ExpenseTypes.FirstOrDefault(e => e.ExpenseTypeID == pExpenseTypeID)?.Description ?? "";
        }

        public static string GetPaymentTypeDescription(int pPaymentTypeID)
        {
            return PaymentTypes.FirstOrDefault(p => p.PaymentTypeID == pPaymentTypeID)?.Description ?? "";
        }

        public static int GetPaymentDeviceType(int pPaymentDeviceID)
        {
            return SdlPaymentDevices.LoadAll().FirstOrDefault(d => d.PaymentDeviceID == pPaymentDeviceID)?.DeviceType ?? -1;
        }

        public static SdhProduct GetProduct(int pProductID)
        {
            return Rows.LoadOne<SdhProduct>("SELECT * FROM SdlProducts WHERE ProductID=$1", pProductID);
        }

        public static ProductTypeInfo GetProductType(int pProductTypeID)
        {
            return Rows.LoadOne<ProductTypeInfo>("SELECT * FROM SdlProductTypes WHERE ProductTypeID=$1", pProductTypeID);
        }

        public static string GetSharedTableName(string pTableName)
        {
            return pTableName;
        }

        public static bool IsNonAccommodation(int pProductID)
        {
            SdhProduct lProduct = GetProduct(pProductID);
            return lProduct != null && !lProduct.IsAccommodation;
        }

        public static bool ListIsNullOrEmpty<T>(List<T> pList)
        {
            return pList == null || pList.Count == 0;
        }

        public static string UserDisplayName(int pUserID)
        {
            SdlUser lUser = Rows.LoadOne<SdlUser>("SELECT * FROM SdlUsers WHERE UserID=$1", pUserID);
            return lUser == null ? "" : (lUser.Firstname + " " + lUser.Lastname).Trim();
        }
    }
}
