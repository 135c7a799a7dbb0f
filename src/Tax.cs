/*
 * Holds one tax for the POS: its ID, name, percentage and active flag, plus a rule made of day
 * count, percentage, active flag and whether packages are included.
 */
using System;
using SdlUtils;
using DatabaseHandlers;
using SBase;

namespace StandalonePOS
{
    public class Tax
    {
        public Int32 TaxID { get; set; }
        public String Name { get; set; }
        public double Percentage { get; set; }
        public bool IsActive { get; set; }
        public Int32 RuleDays { get; set; }
        public double RulePercentage { get; set; }
        public bool RuleActive { get; set; }
        public bool RuleInclPackages { get; set; }
    }
}
