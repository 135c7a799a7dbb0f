/*
 * Turns the cached tax records into Tax objects for the POS by copying each field across
 * one-for-one. A null or empty tax cache yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseHandlers;
using System.Data;
using SdlUtils.Structs;
using SBase;
using SdlUtils;

namespace StandalonePOS
{
    public class TaxInfos
    {
        public static List<Tax> LoadAll()
        {
            List<Tax> result = new List<Tax>();

            try
            {
                // Reads the taxes from the shared cache, not the database, so the result reflects
                // whatever the cache currently holds.
                List<SdlUtils.Structs.TaxInfo> taxes = SdlCache.Taxes;

                if (taxes != null && taxes.Count > 0)
                {
                    // Order is kept as in the cache: each TaxInfo becomes exactly one Tax.
                    result = taxes.Select(T => mapToClass(T)).ToList();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading the cache or mapping are wrapped with the cause as inner
                // exception.
                throw new Exception("Could not load Tax Info's", ex);
            }

            return result;
        }

        private static Tax mapToClass(TaxInfo pTax)
        {
            return new Tax
            {
                TaxID = pTax.mTaxID,
                Name = pTax.mName,
                Percentage = pTax.mPercentage,
                IsActive = pTax.mIsActive,
                RuleDays = pTax.mRuleDays,
                RulePercentage = pTax.mRulePercentage,
                RuleActive = pTax.mRuleActive,
                RuleInclPackages = pTax.mRuleInclPackages
            };
        }
    }
}
