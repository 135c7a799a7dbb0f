// Stand-in for the maker's SdlUtils tills: rows of SdPosTerminals, with the categories each till
// sells and their storage areas (SxTerminalCategories).
using System.Collections.Generic;
using System.Linq;
using DatabaseHandlers;
using SdlUtils.Structs;

namespace SdlUtils
{
    public class SdhTerminal
    {
        public int PosTerminalID { get; set; }
        public string TermName { get; set; }
        public string TermNo { get; set; }
        public bool IsActive { get; set; }
        public int ChequeReplacementID { get; set; }
        public bool ExcludeResSystem { get; set; }
        public bool IgnorePrintWarnings { get; set; }
        public bool TableQuickClose { get; set; }
        public bool ShowGratuityInvoice { get; set; }
        public bool ShowGratuityProForma { get; set; }
        public bool ShowSignatureProForma { get; set; }
        public bool ShowSignatureInvoice { get; set; }
        public string FooterInvoice { get; set; }
        public string FooterProForma { get; set; }
        public bool PrintRaw { get; set; }
        public List<CategoryStoragePrinter> CategoryStoragePrinterList { get; set; } = new List<CategoryStoragePrinter>();

        public List<int> ProductTypes
        {
            get { return CategoryStoragePrinterList.Select(c => c.CategoryID).Distinct().ToList(); }
        }
    }

    public static class SdhTerminals
    {
        /// <summary>
        /// The till with its categories; an empty till when there is none.
        /// </summary>
        public static SdhTerminal Load(int pPosTerminalID)
        {
            return LoadAll().FirstOrDefault(t => t.PosTerminalID == pPosTerminalID) ?? new SdhTerminal();
        }

        public static List<SdhTerminal> LoadAll()
        {
            List<SdhTerminal> lTerminals = Rows.Load<SdhTerminal>("SELECT * FROM SdPosTerminals ORDER BY PosTerminalID");
            foreach (SdhTerminal lTerminal in lTerminals)
            {
                lTerminal.CategoryStoragePrinterList = Rows.Load<CategoryStoragePrinter>("SELECT CategoryID, StorageAreaID FROM SxTerminalCategories WHERE PosTerminalID=$1", lTerminal.PosTerminalID);
            }
            return lTerminals;
        }
    }
}
