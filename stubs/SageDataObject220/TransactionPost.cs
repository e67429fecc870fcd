// Stands in for the accounting product's data-objects engine: posting a header with its items,
// and allocating a receipt to invoice splits.

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SageDataObject220
{
    public class Items : List<Record>
    {
        public Record Add()
        {
            var item = new Record();
            base.Add(item);
            return item;
        }
    }

    public class TransactionPost
    {
        readonly JObject ledger;
        public Record Header = new Record();
        public Items Items = new Items();
        public int PostingNumber;

        public TransactionPost(JObject ledger)
        {
            this.ledger = ledger;
        }

        /// <summary>
        /// Appends the header and its items to the ledger; false when the account is no customer
        /// or the bank is unknown.
        /// </summary>
        public bool Update()
        {
            if (!ledger["Customers"].Any(c => JToken.DeepEquals(c["ACCOUNT_REF"], Header.Data["ACCOUNT_REF"]))
                || !ledger["Banks"].Any(b => JToken.DeepEquals(b, Header.Data["BANK_CODE"])))
                return false;

            var headers = (JArray)ledger["Headers"];
            var splits = (JArray)ledger["Splits"];
            PostingNumber = headers.Count + 1;
            Header.Data["FIRST_SPLIT"] = splits.Count + 1;
            Header.Data["LAST_SPLIT"] = splits.Count + Items.Count;
            headers.Add(Header.Data);
            foreach (var item in Items)
            {
                item.Data["HEADER_NUMBER"] = PostingNumber;
                item.Data["AMOUNT_PAID"] = 0;
                splits.Add(item.Data);
            }
            return true;
        }

        /// <summary>
        /// Pays amount off the invoice split from the receipt split; false when either split is
        /// missing or the amount is more than the invoice still owes or the receipt still holds.
        /// </summary>
        public bool AllocatePayment(int invoiceSplit, int receiptSplit, double amount, DateTime date)
        {
            var splits = (JArray)ledger["Splits"];
            if (invoiceSplit < 1 || receiptSplit < 1 || invoiceSplit > splits.Count || receiptSplit > splits.Count)
                return false;

            var invoice = splits[invoiceSplit - 1];
            var receipt = splits[receiptSplit - 1];
            var paid = (decimal)amount;
            if (paid > (decimal)invoice["NET_AMOUNT"] + (decimal)invoice["TAX_AMOUNT"] - (decimal)invoice["AMOUNT_PAID"]
                || paid > (decimal)receipt["NET_AMOUNT"] - (decimal)receipt["AMOUNT_PAID"])
                return false;

            invoice["AMOUNT_PAID"] = (decimal)invoice["AMOUNT_PAID"] + paid;
            receipt["AMOUNT_PAID"] = (decimal)receipt["AMOUNT_PAID"] + paid;
            return true;
        }
    }
}
