/*
 * Reads a JSON request that names a customer account, a bank code and a list of split IDs. It then
 * posts one receipt for the total still owed on those splits and allocates that receipt against
 * each split. Main parses the input, registers the SDO engine if needed and connects a workspace.
 * It then builds one SplitInfo per split; each SplitInfo finds its split through a header cursor
 * for its account, and all instances share that cursor through a static cache. Progress goes to
 * stdout as lines prefixed with #, !, % or +, and once connected a result object is written after
 * a --JSON-- marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sage50PayInFull
{
    class Program
    {
        /// <summary>
        /// Both are set once in Main. The workspace is passed to every SplitInfo and disconnected
        /// in Main's finally block.
        /// </summary>
        static SageDataObject220.SDOEngine sdo;
        static SageDataObject220.WorkSpace ws;

        /// <summary>
        /// Holds the amounts of one split, read once in the constructor. Main posts and allocates
        /// the Outstanding value.
        /// </summary>
        public class SplitInfo
        {
            /// <summary>
            /// Keyed by account reference, it stores a header cursor that earlier lookups have
            /// already moved. Each later lookup for the same account resumes from that position
            /// instead of starting again at the last header.
            /// </summary>
            static Dictionary<string, dynamic> HeaderCache = new Dictionary<string, dynamic>();

            public SageDataObject220.WorkSpace ws;
            public Int32 ID;
            public Int16 TaxCode;
            public decimal NetAmount;
            public decimal TaxAmount;
            public decimal PaidAmount;
            public string Details;
            public decimal Outstanding;
            public string AccountRef;
            dynamic splitData;

            /// <summary>
            /// Throws if the account, header or split is not found, or if the split is not type 1.
            /// Main's catch then reports the error, and nothing is posted.
            /// </summary>
            public SplitInfo(Int32 spId, string accountRef, SageDataObject220.WorkSpace ws)
            {
                this.ws = ws;

                AccountRef = accountRef;

                ID = spId;

                // Get header (master) object
                dynamic so;

                if (!HeaderCache.ContainsKey(accountRef))
                {
                    dynamic salesRecord = ws.CreateObject("SalesRecord");

                    salesRecord.Fields("ACCOUNT_REF").Value = accountRef;

                    if (!salesRecord.Find(false))
                        throw new Exception("Couldn't find customer account: " + accountRef);

                    so = salesRecord.Link();

                    // Starts from the last header, because the header search below only ever moves
                    // backward with MovePrev.
                    so.MoveLast();

                    // The cached cursor keeps its position after MovePrev. With IDs in descending
                    // order, e.g. 120 then 45, the search for 45 carries on backward from the
                    // header that held 120. A split above the current header's range would hit the
                    // start of the records and throw "Header not found".
                    HeaderCache.Add(accountRef, so);
                }
                else
                {
                    so = HeaderCache[accountRef];
                }

                // Find the header that holds this split
                while (spId < so.Fields("FIRST_SPLIT").Value || spId > so.Fields("LAST_SPLIT").Value)
                {
                    // Move back one header object...
                    if (!so.MovePrev())
                        throw new Exception("Header not found");
                }

                // Move to first split in the list
                splitData = so.Link();

                // Scans the header's linked splits from the first one until RecordNumber equals
                // the requested split ID.
                splitData.MoveFirst();
                
                // Move through list looking for our split
                while (splitData.RecordNumber != spId)
                {
                    if (!splitData.MoveNext())
                        throw new Exception("Split not found");
                }

                // Only type 1 splits are accepted. Any other type aborts the whole run.
                if ((byte)splitData.Fields("TYPE").Value != 1)
                    throw new Exception("Split is not a SI: " + spId);

                // Get all the values from this split
                TaxCode = (Int16)splitData.Fields("TAX_CODE").Value;
                NetAmount = Convert.ToDecimal(splitData.Fields("NET_AMOUNT").Value);
                TaxAmount = Convert.ToDecimal(splitData.Fields("TAX_AMOUNT").Value);
                PaidAmount = Convert.ToDecimal(splitData.Fields("AMOUNT_PAID").Value);
                Details = (string)splitData.Fields("DETAILS").Value;

                // Example: net 100.00, tax 20.00 and paid 50.00 give 70.00. A zero or negative
                // value means nothing is owed, and Main skips that split.
                Outstanding = NetAmount + TaxAmount - PaidAmount;               
            }
        }

        static void Main(string[] args)
        {
            SalesReceiptResultJSON receiptJson = new SalesReceiptResultJSON();

            /* Parse JSON */

            SalesReceiptJSON config;

            try
            {
                string configJson;

                // Arg is either missing or pipe; read pipe
                if (args.Length < 1 || args[0] == "--pipe")
                {
                    Console.WriteLine("# Reading piped JSON");
                    configJson = Console.In.ReadToEnd();
                } else {
                    Console.WriteLine("# Reading file {0}", args[0]);
                    // Any other first argument is taken as a file path. An unreadable file throws
                    // and is reported by the catch below.
                    var f = File.OpenText(args[0]);
                    configJson = f.ReadToEnd();
                    f.Close();
                }

                // Bad JSON also lands in this catch. Every failure before the connection returns
                // without writing the --JSON-- result block.
                config = Newtonsoft.Json.JsonConvert.DeserializeObject<SalesReceiptJSON>(configJson);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("! Error: " + e.Message);
                return;
            }

            Console.WriteLine("# Input parsed");

            // Initialize SDO with activation code
            sdo = new SageDataObject220.SDOEngine();
            // Registers only when the engine reports it is not registered yet.
            if (!sdo.IsRegistered)
            {
                sdo.Register("DEVELOP", "ACTIVATION_KEY", "PayInFullApp", "Jane Developer", (int)SageDataObject220.enumLimitedToProduct.itw_line_SIL50);
            }

            // Get Workspace
            ws = sdo.Workspaces.Add("PayInFullApp");

            // Connect Sage Workspace
            try
            {
                Console.WriteLine("# Connecting");

                // A false return is turned into an exception so that it shares the catch's error
                // line and early return.
                if (!ws.Connect(config.SageDataPath, config.SageUsername, config.SagePassword, Environment.MachineName))
                    throw new Exception("Connection failed");
            }
            catch (Exception e)
            {
                Console.WriteLine("! Couldn't connect to Sage: " + e.Message);
                return;
            }

            Console.WriteLine("# Connected");

            // All of the rest of the code goes in here in case of an error
            try
            {
                List<SplitInfo> splits = new List<SplitInfo>();

                // Dedupe splits
                config.Splits = config.Splits.Distinct().ToList();

                // Sort list of split IDs
                config.Splits.Sort();

                // Go through entered splits in descending order
                // This keeps their relative record numbers in the cache
                config.Splits.Reverse();

                // Load splits and cache relevant info
                Console.WriteLine("% READ {0}", config.Splits.Count);
                // If a SplitInfo constructor throws, the loop stops and the outer catch skips
                // posting completely.
                foreach (var spId in config.Splits)
                {
                    splits.Add(new SplitInfo(spId, config.AccountRef, ws));
                    Console.WriteLine("+ READ {0}", spId);
                }
                Console.WriteLine("% READ END");

                // Create object
                SageDataObject220.TransactionPost cn = ws.CreateObject("TransactionPost");

                // Populate header fields
                cn.Header.Fields("ACCOUNT_REF").Value = config.AccountRef;
                cn.Header.Fields("BANK_CODE").Value = config.BankCode;
                // Both the transaction date and the posted date are set to the current day.
                cn.Header.Fields("DATE").Value = DateTime.Today;
                cn.Header.Fields("POSTED_DATE").Value = DateTime.Today;
                cn.Header.Fields("TYPE").Value = (byte)3; // Receipt
                cn.Header.Fields("INV_REF").Value = config.Reference;
                cn.Header.Fields("DETAILS").Value = config.Details;

                // Work out how much we will be receipting; an overpaid split owes nothing
                receiptJson.receiptValueTotal = 0;
                // Example: outstanding values of 70, 0 and -5 give a total of 70.
                foreach (var entry in splits)
                {
                    if (entry.Outstanding > 0)
                        receiptJson.receiptValueTotal += entry.Outstanding;
                }

                // Add item
                var item = cn.Items.Add();

                // Populate item fields
                item.Fields("TYPE").Value = (byte)3; // Normal item
                item.Fields("NOMINAL_CODE").Value = config.BankCode;
                item.Fields("TAX_CODE").Value = 9; // T9 - 0% / Zero Rated / Eligible
                // One item carries the whole total, and its value is converted to double for the
                // field.
                item.Fields("NET_AMOUNT").Value = (double)receiptJson.receiptValueTotal;
                item.Fields("TAX_AMOUNT").Value = 0;
                item.Fields("DATE").Value = DateTime.Today;
                item.Fields("DETAILS").Value = config.Details;

                // With a nil total nothing is posted, flag_imported is not set here, and the zero
                // total is still reported in the JSON.
                if (receiptJson.receiptValueTotal <= 0)
                {
                    Console.WriteLine("# No payment to make. Outstanding payment is nil.");
                }
                else if (cn.Update())
                {
                    Console.WriteLine("# Posted receipt for amount {0}. Header ID: {1}", receiptJson.receiptValueTotal, cn.PostingNumber);

                    // After Update, the header's FIRST_SPLIT gives the number of the posted
                    // receipt item, and every allocation below pays from it.
                    receiptJson.flag_imported = true;

                    // Get the item number (the first split)
                    var itemNo = (int)cn.Header.Fields("FIRST_SPLIT").Value;

                    // Allocate each split
                    Console.WriteLine("% ALLOC {0}", splits.Count);

                    foreach (var entry in splits)
                    {
                        // Applies the same test as the total loop, so the amounts allocated below
                        // add up to the posted total.
                        if (entry.Outstanding <= 0)
                        {
                            Console.WriteLine("+ ALLOC {0} : Split is already paid in full", entry.ID);
                            continue;
                        }

                        // XXX: AllocatePayment doesn't take decimal, so we do the best we can to convert it
                        if (cn.AllocatePayment(entry.ID, itemNo, Convert.ToDouble(entry.Outstanding), DateTime.Today))
                        {
                            Console.WriteLine("+ ALLOC {0}", entry.ID);

                            // Mark that we've allocated these pences
                            receiptJson.receiptValueAllocated += entry.Outstanding;
                            // A failed allocation leaves its split out of splits_allocated, so
                            // receiptValueAllocated can end below receiptValueTotal.
                            receiptJson.splits_allocated.Add(entry.ID);
                        }
                        else
                        {
                            Console.WriteLine("! ALLOC {0} : Failed to allocate payment of {1}", entry.ID, entry.Outstanding);
                        }
                    }

                    Console.WriteLine("% ALLOC END");
                }
                else
                {
                    // Update returned false, so no allocation is attempted.
                    Console.WriteLine("! Receipt for {0} could not be posted", receiptJson.receiptValueTotal);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("! Error: {0}", e.Message);
            }
            finally
            {
                // Runs after success or any caught error once connected, so the workspace is
                // released and the result JSON always follows the progress lines.
                ws.Disconnect();

                Console.Write("--JSON--\r\n" + Newtonsoft.Json.JsonConvert.SerializeObject(receiptJson));
            }
        }
    }
}
