// Stand-in for the maker's SdlUtils tab: a row of SdPosTabs, and the tab queries the data layer
// calls. The kitchen printer is a device: plating marks the lines and prints nothing.
using System;
using System.Collections.Generic;
using DatabaseHandlers;
using SdlUtils.Structs;

namespace SdlUtils
{
    public class SdhPosTab
    {
        public int PosTabID { get; set; } = -1;
        public string Name { get; set; }
        public int Covers { get; set; }
        public int UserID { get; set; }
        public DateTime DateCreated { get; set; }
        public bool Closed { get; set; }
        public DateTime Closed_Date { get; set; }
        public int Closed_UserID { get; set; }
        public int HeldByUserID { get; set; }
        public string OpenTerminalID { get; set; }
        public int AccountID { get; set; }
        public int ContactID { get; set; }
        public int OnlineOrderID { get; set; }
        public int ExternalAccountID { get; set; }
        public int ExternalReservationID { get; set; }
        public string BuyerAddress { get; set; }
        public string BuyerLPONumber { get; set; }
        public string BuyerRegName { get; set; }
        public string BuyerTaxAccName { get; set; }
        public string BuyerTPIN { get; set; }
        public List<int> Rooms { get; set; } = new List<int>();

        public void Load(int pPosTabID)
        {
            Rows.Fill(this, "SELECT * FROM SdPosTabs WHERE PosTabID=$1", pPosTabID);
        }

        /// <summary>
        /// Inserts the tab when it has no id yet, else updates it; gives { saved, id }.
        /// </summary>
        public List<object> Save()
        {
            if (PosTabID <= 0)
            {
                if (DateCreated == DateTime.MinValue)
                {
                    DateCreated = DateTime.Now;
                }
                PosTabID = Rows.Insert("SdPosTabs", this);
                return new List<object> { true, PosTabID };
            }
            return new List<object> { Rows.Update("SdPosTabs", this) > 0, PosTabID };
        }

        /// <summary>
        /// Tabs whose Closed is pClosed, in [pFrom, pTo) by their creation date for open tabs or all
        /// sales, else by their closing date.
        /// </summary>
        public static List<SdhPosTab> LoadPosTabs(bool pClosed, bool pAllSales, DateTime pFrom, DateTime pTo, int pActiveUserID)
        {
            string lDate = (!pClosed || pAllSales) ? "DateCreated" : "Closed_Date";
            return Rows.Load<SdhPosTab>("SELECT * FROM SdPosTabs WHERE Closed=$1 AND " + lDate + ">=$2 AND " + lDate + "<$3 ORDER BY PosTabID", pClosed, pFrom, pTo);
        }

        public static void UpdateHeldByUserID(int pPosTabID, bool pTakeHold, int pActiveUserID)
        {
            Rows.Execute("UPDATE SdPosTabs SET HeldByUserID=$2 WHERE PosTabID=$1", pPosTabID, pTakeHold ? pActiveUserID : null);
        }

        /// <summary>
        /// True when a live line of the tab is in a plate-controlled category and not yet plated.
        /// </summary>
        public static bool PosTabHasPlateControlItem(int pPosTabID)
        {
            return Convert.ToInt64(Rows.Scalar("SELECT COUNT(*) FROM SdTransactions T JOIN SdlProductTypes PT ON PT.ProductTypeID=T.CategoryID " +
                                               "WHERE T.PosTabID=$1 AND T.Cancel_TransactionID IS NULL AND PT.PlateControl AND NOT T.HasBeenPlated", pPosTabID)) > 0;
        }

        public static void PlateNow(PosPlateDetails pPlateDetails, ref string pMessage)
        {
            foreach (SdhTransaction lTran in pPlateDetails.TransToPlate)
            {
                Rows.Execute("UPDATE SdTransactions SET HasBeenPlated=TRUE WHERE TransactionID=$1", lTran.TransactionID);
            }
        }

        /// <summary>
        /// The products booked on the stay.
        /// </summary>
        public static List<ReservationProductDetails> GetResUnProcessedProducts(int pReservationID, int pProductID, int pPosTabID)
        {
            return Rows.Load<ReservationProductDetails>("SELECT * FROM SdReservationProducts WHERE ReservationID=$1", pReservationID);
        }
    }
}
