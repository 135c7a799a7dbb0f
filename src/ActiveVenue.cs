/*
 * Exposes the cached active venue as a simple settings object for the POS. It copies four venue
 * fields plus the cached default scale product ID.
 */
using System;
using SdlUtils;

namespace StandalonePOS
{
    public class ActiveVenue
    {
        public int VenueID { get; set; }
        public bool PromptReason { get; set; }
        public bool AllocateSupervisorPaymentsToWaiter { get; set; }
        public string CurrencySymbol { get; set; }
        public int DefaultScaleProductID { get; set; }

        /// <summary>
        /// When no venue is cached, this returns a new ActiveVenue with default values rather than
        /// null. Any exception is rethrown wrapped.
        /// </summary>
        public static ActiveVenue GetPOSVenue()
        {
            try
            {
                ActiveVenue P_PosVenue = new ActiveVenue();

                if (SdlCache.ActiveVenue != null)
                {
                    P_PosVenue = mapToClass(SdlCache.ActiveVenue);
                }

                return P_PosVenue;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not Load POS Active venue", ex);
            }
        }

        private static ActiveVenue mapToClass(SdlVenueInfo pVenue)
        {
            // DefaultScaleProductID comes from the cache itself, not from pVenue.
            return new ActiveVenue()
            {
                VenueID = pVenue.VenueID,
                PromptReason = pVenue.PromptReason,
                AllocateSupervisorPaymentsToWaiter = pVenue.AllocateSupervisorPaymentsToWaiter,
                CurrencySymbol = pVenue.CurrencySymbol,
                DefaultScaleProductID = SdlUtils.SdlCache.DefaultScaleProductID
            };
        }
    }
}
