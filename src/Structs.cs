/*
 * Holds a date range and a closed flag as one search value.
 */
using System;

namespace StandalonePOS
{
    public class Structs
    {
        public struct ClosedSearchStruct
        {
            public DateTime StartDate;
            public DateTime EndDate;
            public bool ByClosed;
        }
    }
}
