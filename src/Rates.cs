/*
 * Builds the list of rate names offered at the point of sale from the cached rate names. It keeps
 * the cached entries whose IDs appear in the POS rate list from SdhRateNames, leaving out the
 * current-rate marker. If that leaves nothing, it falls back to the active venue's default rate.
 * mapToClass copies the three fields the POS needs into RateName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdlUtils;
using SdlUtils.Enums;

namespace StandalonePOS
{
    public class Rates
    {
        public static List<RateName> LoadAll()
        {
            List<RateName> result = new List<RateName>();

            // With no cached rate names, an empty list is returned here, before any lookup or
            // fallback runs.
            if (SdlUtils.SdlCache.RateNames.Count == 0)
            {
                return result;
            }

            List<Int32> productRates = SdhRateNames.GetRateNameIDs(-1, -1, RateConsts.Current, false, false, ShAppTypes.Pos);
            if (productRates != null)
            {
                // The exclusion stops the current-rate marker from appearing as a selectable rate,
                // even when GetRateNameIDs includes it.
                result = new List<RateName>( (from R in (from L in SdlUtils.SdlCache.RateNames where productRates.Contains(L.RateNameID) && L.RateNameID != (int)RateConsts.Current select L).ToList<SdhRateName>()
                    select mapToClass(R)));
            }

            // A null ID list, or one that matches nothing in the cache, ends here and falls back
            // to the single default rate of the active venue.
            if (result.Count <= 0)
            {
                SdhRateName rateName = SdlUtils.SdlCache.RateNames.Find(delegate(SdhRateName R)
                      {
                          return (SdlUtils.SdlCache.ActiveVenue.DefaultRateNameID == R.RateNameID);
                      });
                result.Add(mapToClass(rateName));
            }

            return result;
        }

        private static RateName mapToClass(SdlUtils.SdhRateName pRateName)
        {
            return new RateName
            {
                RateNameID = pRateName.RateNameID,
                Name = pRateName.Name,
                IsPackage = pRateName.IsPackage
            };
        }
    }
}
