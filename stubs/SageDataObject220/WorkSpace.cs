// Stands in for the accounting product's data-objects engine: a workspace over the company's
// ledger.json file.

using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SageDataObject220
{
    /// <summary>
    /// Loads the ledger on Connect and writes it back on Disconnect.
    /// </summary>
    public class WorkSpace : IWorkSpace
    {
        string file;
        JObject ledger;

        public bool Connect(string path, string user, string password, string unique)
        {
            file = Path.Combine(path, "ledger.json");
            if (!File.Exists(file))
                return false;

            ledger = JObject.Parse(File.ReadAllText(file));
            return ledger["Users"].Any(u => (string)u["NAME"] == user && (string)u["PASSWORD"] == password);
        }

        public dynamic CreateObject(string name)
        {
            if (name == "SalesRecord")
                return new SalesRecord(ledger);
            if (name == "TransactionPost")
                return new TransactionPost(ledger);
            return null;
        }

        public void Disconnect()
        {
            File.WriteAllText(file, ledger.ToString());
        }
    }
}
