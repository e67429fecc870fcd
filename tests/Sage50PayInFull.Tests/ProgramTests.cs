/*
 * Runs the built Sage50PayInFull program in a child `dotnet` process against the stub engine and
 * checks both its console output and the ledger.json it leaves behind. Each test copies the
 * example ledger into its own temporary company folder, snapshots it, builds a request with
 * `Request`, feeds it through `Run`, and parses the trailing JSON with `Result`. Failure cases
 * compare the ledger afterwards with the snapshot to show nothing was written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Sage50PayInFull.Tests
{
    /// <summary>
    /// Runs the built program as its users do, on a scratch copy of the example company.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own scratch folder and
        /// ledger copy.
        /// </summary>
        readonly string company = Directory.CreateTempSubdirectory().FullName;
        readonly string ledgerFile;
        readonly JObject ledgerBefore;

        public ProgramTests()
        {
            ledgerFile = Path.Combine(company, "ledger.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ledger.json"), ledgerFile);
            // Snapshot taken before the program runs, for tests that expect the ledger unchanged.
            ledgerBefore = Ledger();
        }

        JObject Ledger()
        {
            return JObject.Parse(File.ReadAllText(ledgerFile));
        }

        string Request(params int[] splits)
        {
            // The empty password, user MANAGER, account ABS001 and bank 1200 are the defaults that
            // succeed against the example ledger.
            return Request("", "ABS001", "1200", splits);
        }

        string Request(string password, string account, string bank, params int[] splits)
        {
            return JsonConvert.SerializeObject(new SalesReceiptJSON
            {
                SageDataPath = company, SageUsername = "MANAGER", SagePassword = password, AccountRef = account,
                BankCode = bank, Reference = "REC001", Details = "Paid in full", Splits = new(splits)
            });
        }

        static string Run(string input, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Sage50PayInFull.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            process.StandardInput.Write(input);
            // Closing stdin ends the input, so a program reading to the end of its input does not
            // wait forever.
            process.StandardInput.Close();
            // Output is read to the end before `WaitForExit`, so a full output pipe cannot block
            // the child while the test waits.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        static SalesReceiptResultJSON Result(string output)
        {
            Assert.Contains("--JSON--\r\n", output);
            // The 10 skips the marker itself: eight characters of "--JSON--" plus "\r\n".
            return JsonConvert.DeserializeObject<SalesReceiptResultJSON>(output.Substring(output.IndexOf("--JSON--\r\n") + 10));
        }

        [Fact]
        public void PaysInvoiceSplitsFromRequestFile()
        {
            var requestFile = Path.Combine(company, "request.json");
            File.WriteAllText(requestFile, Request(1, 4));

            // The request path is passed as an argument, with nothing on stdin.
            var output = Run("", requestFile);

            // Header ID 6 follows because the ledger's five headers become six, and `Update`
            // numbers a posting as the header count plus one.
            Assert.Contains("# Posted receipt for amount 260. Header ID: 6", output);
            var result = Result(output);
            Assert.True(result.flag_imported);
            Assert.Equal(new[] { 4, 1 }, result.splits_allocated);
            Assert.Equal(260m, result.receiptValueTotal);
            Assert.Equal(260m, result.receiptValueAllocated);
            var ledger = Ledger();
            Assert.Equal(120m, (decimal)ledger["Splits"][0]["AMOUNT_PAID"]);
            Assert.Equal(240m, (decimal)ledger["Splits"][3]["AMOUNT_PAID"]);
            Assert.Equal(6, ledger["Headers"].Count());
            Assert.Equal(3, (int)ledger["Headers"][5]["TYPE"]);
            // Index 6 is where the test expects the receipt's own split, appended after the
            // existing splits, to be fully allocated.
            Assert.Equal(260m, (decimal)ledger["Splits"][6]["AMOUNT_PAID"]);
        }

        [Fact]
        public void PaysInvoiceSplitsFromPipe()
        {
            // Split 6 overpaid by 10: it must neither lower the receipt nor be allocated.
            var ledger = Ledger();
            ledger["Splits"][5]["AMOUNT_PAID"] = 40m;
            File.WriteAllText(ledgerFile, ledger.ToString());

            // With `--pipe` the request comes from stdin instead of a file.
            var result = Result(Run(Request(1, 2, 6), "--pipe"));

            Assert.True(result.flag_imported);
            Assert.Equal(180.6m, result.receiptValueTotal);
            Assert.Equal(180.6m, result.receiptValueAllocated);
            Assert.Equal(60.6m, (decimal)Ledger()["Splits"][1]["AMOUNT_PAID"]);
        }

        [Fact]
        public void PostsNothingForPaidSplits()
        {
            // No arguments at all: the request still goes in on stdin.
            var output = Run(Request(6));

            Assert.Contains("# No payment to make. Outstanding payment is nil.", output);
            Assert.False(Result(output).flag_imported);
            Assert.True(JToken.DeepEquals(ledgerBefore, Ledger()));
        }

        [Fact]
        public void ReportsUnreadableRequestFile()
        {
            var output = Run("", Path.Combine(company, "missing.json"));

            Assert.Contains("! Error: ", output);
            // The error must come before any connection attempt.
            Assert.DoesNotContain("# Connecting", output);
        }

        [Theory]
        [InlineData("wrong", "ABS001", "1200", 1, "! Couldn't connect to Sage: Connection failed")]
        [InlineData("", "NOONE", "1200", 1, "! Error: Couldn't find customer account: NOONE")]
        [InlineData("", "ABS001", "1200", 5, "! Error: Split is not a SI: 5")]
        [InlineData("", "ABS001", "1200", 3, "! Error: Header not found")]
        [InlineData("", "ABS001", "9999", 1, "! Receipt for 120 could not be posted")]
        public void ReportsErrorsAndLeavesLedgerUnchanged(string password, string account, string bank, int split, string error)
        {
            // Each row trips one check: a wrong password fails `Connect`'s user match, and bank
            // 9999 fails `Update`'s bank lookup, so nothing is posted.
            var output = Run(Request(password, account, bank, split));

            Assert.Contains(error, output);
            Assert.DoesNotContain("# Posted receipt", output);
            Assert.True(JToken.DeepEquals(ledgerBefore, Ledger()));
        }
    }
}
