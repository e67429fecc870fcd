/*
 * Carries one receipt request: the data path, username and password for connecting, the account,
 * bank, reference and details text, and a list of integer split identifiers.
 */
using System.Collections.Generic;

namespace Sage50PayInFull
{
    public class SalesReceiptJSON
    {
        public string SageDataPath;
        public string SageUsername;
        public string SagePassword;
        public string AccountRef;
        public string BankCode;
        public string Reference;
        public string Details;
        public List<int> Splits;
    }
}
