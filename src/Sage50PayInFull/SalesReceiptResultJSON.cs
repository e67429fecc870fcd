/*
 * Holds the outcome of one receipt: whether it was imported, which splits were allocated, and the
 * receipt's total value against the amount allocated.
 */
using System.Collections.Generic;

namespace Sage50PayInFull
{
    public class SalesReceiptResultJSON
    {
        public bool flag_imported;
        public List<int> splits_allocated;
        public decimal receiptValueTotal;
        public decimal receiptValueAllocated;

        /// <summary>
        /// Starts as not imported, with an empty list and both totals at zero, so callers can add
        /// to splits_allocated without a null check.
        /// </summary>
        public SalesReceiptResultJSON()
        {
            flag_imported = false;
            splits_allocated = new List<int>();
            receiptValueTotal = 0;
            receiptValueAllocated = 0;
        }
    }
}
