// Stand-in for the card-payment terminal (a device, not rebuilt): CardTerminal listens on a
// loopback port that tests and tries start, and approves each purchase with a new reference and the
// amount asked, plus a tip it was told to add, unless it was told to decline the next one. The
// payment device row (SdlPaymentDevices) holds its host and port. PayBayInterface and
// SuhPayBayInterface stand in for the maker's terminal clients.
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Linq;
using SdlUtils.Enums;

namespace SdlUtils
{
    public class CardTerminal : LineServer
    {
        private int mReference;
        private bool mDeclineNext;
        private decimal mTipNext;

        public void DeclineNext()
        {
            lock (this)
            {
                mDeclineNext = true;
            }
        }

        public void AddTipToNext(decimal pTip)
        {
            lock (this)
            {
                mTipNext = pTip;
            }
        }

        /// <summary>
        /// "PURCHASE amount" gives "APPROVED reference amount tip" or "DECLINED".
        /// </summary>
        protected override IEnumerable<string> Answer(string pRequest)
        {
            if (mDeclineNext)
            {
                mDeclineNext = false;
                return new[] { "DECLINED" };
            }
            decimal lTip = mTipNext;
            mTipNext = 0;
            return new[] { string.Format(CultureInfo.InvariantCulture, "APPROVED CT{0:D6} {1} {2}", ++mReference, pRequest.Split(' ')[1], lTip) };
        }

        /// <summary>
        /// Asks the terminal to charge pAmount; true with its reference, amount and tip when approved.
        /// </summary>
        internal static bool Purchase(List<string> pAnswer, out string pReference, out decimal pAmount, out decimal pTip)
        {
            string[] lWords = pAnswer?.FirstOrDefault()?.Split(' ') ?? new string[0];
            bool lApproved = lWords.Length == 4 && lWords[0] == "APPROVED";
            pReference = lApproved ? lWords[1] : string.Empty;
            pAmount = lApproved ? decimal.Parse(lWords[2], CultureInfo.InvariantCulture) : 0;
            pTip = lApproved ? decimal.Parse(lWords[3], CultureInfo.InvariantCulture) : 0;
            return lApproved;
        }

        internal static string Request(decimal pAmount)
        {
            return "PURCHASE " + pAmount.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class PaymentDevice
    {
        public int DeviceID { get; set; } = -1;
    }

    public static class PayBayInterface
    {
        public static int GetPaymentDeviceType(int pPaymentDeviceID)
        {
            return SdlCache.GetPaymentDeviceType(pPaymentDeviceID);
        }

        /// <summary>
        /// Charges pAmount on the device; the reference when approved, else "".
        /// </summary>
        public static string StartTransaction(int pPaymentDeviceID, PayBayTransactionType pType, decimal pAmount, int pActiveUserID)
        {
            SdlPaymentDevices lDevice = SdlPaymentDevices.LoadAll().FirstOrDefault(d => d.PaymentDeviceID == pPaymentDeviceID);
            if (lDevice == null)
            {
                return string.Empty;
            }
            CardTerminal.Purchase(LineServer.Ask(lDevice.HostAddress, lDevice.Port, CardTerminal.Request(pAmount)), out string lReference, out decimal lAmount, out decimal lTip);
            return lReference;
        }
    }

    public class SuhPayBayInterface
    {
        public SuhPayBayInterface(Socket pHandler)
        {
            Handler = pHandler;
        }

        public Socket Handler { get; }

        /// <summary>
        /// Charges the transaction's amount on the connected device.
        /// </summary>
        public bool startTransaction(PayBayTransactionType pType, SdhTransaction pTransaction, out string pReference, out decimal pNewAmount, out decimal pGratuity)
        {
            return CardTerminal.Purchase(LineServer.Ask(Handler, CardTerminal.Request(pTransaction.Amount)), out pReference, out pNewAmount, out pGratuity);
        }
    }
}
