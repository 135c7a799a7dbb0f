/*
 * Defines the settings record of a POS terminal and two operations on terminals.
 * SavePosTerminalInfo writes some of those settings to the SdPosTerminals row and, on success,
 * reloads the terminal cache. GetPOSTerminals lists the active terminals from that cache by name,
 * without the built-in entries. The save therefore changes what later calls to GetPOSTerminals
 * see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;
using SBase;
using DatabaseHandlers;

namespace StandalonePOS
{
    public class Terminal
    {
        /// <summary>
        /// Carries per-terminal POS options such as display, printing, cash drawer and table
        /// behaviour. Only some of these fields are written by SavePosTerminalInfo.
        /// </summary>
        public struct POSTerminal
        {
            public int RateNameID;
            public int POSTerminalID;
            public string TerminalNo;
            public bool ShowCategoryProductsOnly;
            public bool ShowProductsPrice;
            public bool ShowProductsCode;
            public bool UseWordInvoice;
            public bool AddTextMessageOnProcess;
            public bool ForceCoversOnNewTable;
            public bool CashDrawerExist;
            public bool PermitDuplicateTables;
            public bool ShowSeparator;
            public bool DisableSales;
            public bool ShowStock;
            public string CombinedPrinter;
            public int Layout;
            public bool DescendingOrder;
            public bool UsePredefinedTables;
            public int ChequeRaplacementID;
            public bool ExcludeResSystem;
            public bool IgnorePrintWarnings;
            public bool TableQuickClose;
            public bool ShowGratuityInvoice;
            public bool ShowSignatureInvoice;
            public bool ShowGratuityProForma;
            public bool ShowSignatureProForma;
            public string FooterProForma;
            public string FooterInvoice;
            public bool EnablePlateControl;
            public bool PrintRaw;
            public bool PrintLocal;
            public bool OpenCashDrawerAllPayments;
            public int DefaultPaymentDeviceID;
            public int PosTheme;
            public bool TakeoutsRequireContactDetails;

            public long ZapperSiteID;

            public string ScalePort;

        }

        /// <summary>
        /// Writes only the cheque replacement, exclude-reservation, print-warning, quick-close,
        /// gratuity, signature, footer and PrintRaw settings. Other struct fields are left as
        /// stored. ChequeRaplacementID is written to the ChequeReplacementID column.
        /// </summary>
        public static bool SavePosTerminalInfo(POSTerminal pPosTerminal)
        {
            try
            {
                String SQL = "UPDATE SdPosTerminals SET " +
                    " ChequeReplacementID=" + pPosTerminal.ChequeRaplacementID.SQLSetIdStr() +
                    ",ExcludeResSystem=" + DatabaseHandler.SQLBoolean(pPosTerminal.ExcludeResSystem) +
                    ",IgnorePrintWarnings=" + DatabaseHandler.SQLBoolean(pPosTerminal.IgnorePrintWarnings) +
                    ",TableQuickClose=" + DatabaseHandler.SQLBoolean(pPosTerminal.TableQuickClose) +
                    ",ShowGratuityInvoice=" + DatabaseHandler.SQLBoolean(pPosTerminal.ShowGratuityInvoice) +
                    ",ShowGratuityProForma=" + DatabaseHandler.SQLBoolean(pPosTerminal.ShowGratuityProForma) +
                    ",ShowSignatureProForma=" + DatabaseHandler.SQLBoolean(pPosTerminal.ShowSignatureProForma) +
                    ",ShowSignatureInvoice=" + DatabaseHandler.SQLBoolean(pPosTerminal.ShowSignatureInvoice) +
                    ",FooterInvoice=" + (pPosTerminal.FooterInvoice.SQLString(true)) +
                    ",FooterProForma=" + (pPosTerminal.FooterProForma.SQLString(true)) +
                    ",PrintRaw=" + DatabaseHandler.SQLBoolean(pPosTerminal.PrintRaw) +
                    " WHERE PosTerminalID=" + pPosTerminal.POSTerminalID.ToString();

                using (DatabaseHandlers.DatabaseInterface.IDatabase db = DatabaseHandlers.DatabaseHandler.GetDatabaseHandler())
                {
                    db.CreateCommand(SQL);

                    // Zero affected rows, for example an unknown POSTerminalID, skips the cache
                    // reload and returns false.
                    if (db.ExecuteNonQuery() > 0)
                    {
                        // The cache is cleared before reloading, so if LoadAll throws, Terminals
                        // is left null and the error is wrapped below.
                        SdlCache.Terminals = null;
                        SdlCache.Terminals = SdhTerminals.LoadAll();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not save posterminal info", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns active terminals sorted by TermName. "TERMINAL 1", "TERMINAL 2" and "POSADMIN"
        /// are left out whatever their case. A null cache surfaces as the wrapped exception.
        /// </summary>
        public static List<SdhTerminal> GetPOSTerminals()
        {
            try
            {
                List<SdhTerminal> posTerminals = new List<SdhTerminal>();

                if (SdlCache.Terminals.Count > 0)
                {
                    List<SdhTerminal> sortedPOSTerminal = SdlCache.Terminals.OrderBy(a => a.TermName).ToList<SdhTerminal>();
                    foreach (SdhTerminal POSTerminal in sortedPOSTerminal)
                    {
                        // The Contains check stops the same terminal being added twice if the
                        // cache lists it more than once.
                        if (POSTerminal.IsActive && POSTerminal.TermName.ToUpper() != "TERMINAL 1" && POSTerminal.TermName.ToUpper() != "TERMINAL 2" && POSTerminal.TermName.ToUpper() != "POSADMIN" && !posTerminals.Contains(POSTerminal))
                        {
                            posTerminals.Add(POSTerminal);
                        }
                    }
                }

                return posTerminals;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not Load POS Active venue", ex);
            }
        }
    }
}
