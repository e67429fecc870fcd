// Stands in for the accounting product's data-objects engine: records of the ledger and cursors
// over them. A record's number is its 1-based position in its list; its fields are its JSON
// properties.

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SageDataObject220
{
    public class Field
    {
        readonly JObject record;
        readonly string name;

        public Field(JObject record, string name)
        {
            this.record = record;
            this.name = name;
        }

        public dynamic Value
        {
            get { return (record[name] as JValue)?.Value; }
            set { record[name] = value == null ? JValue.CreateNull() : JToken.FromObject((object)value); }
        }
    }

    /// <summary>
    /// One record; a new one is not in the ledger until it is posted.
    /// </summary>
    public class Record
    {
        public JObject Data = new JObject();

        public Field Fields(string name)
        {
            return new Field(Data, name);
        }
    }

    /// <summary>
    /// A cursor over the records of one list that pass a filter, in record order. Before it is
    /// moved, its fields are the search values that Find looks for.
    /// </summary>
    public class Records : Record
    {
        readonly JObject ledger;
        readonly string table;
        readonly List<int> numbers;
        int index = -1;

        public Records(JObject ledger, string table, Func<JToken, bool> filter)
        {
            this.ledger = ledger;
            this.table = table;
            numbers = Enumerable.Range(1, ledger[table].Count()).Where(n => filter(ledger[table][n - 1])).ToList();
        }

        public int RecordNumber
        {
            get { return numbers[index]; }
        }

        bool MoveTo(int i)
        {
            if (i < 0 || i >= numbers.Count)
                return false;
            index = i;
            Data = (JObject)ledger[table][RecordNumber - 1];
            return true;
        }

        public bool MoveFirst()
        {
            return MoveTo(0);
        }

        public bool MoveLast()
        {
            return MoveTo(numbers.Count - 1);
        }

        public bool MoveNext()
        {
            return MoveTo(index + 1);
        }

        public bool MovePrev()
        {
            return MoveTo(index - 1);
        }

        /// <summary>
        /// Moves to the first record whose fields equal every search value; false when none does.
        /// </summary>
        public bool Find(bool partial)
        {
            var search = Data;
            return MoveTo(numbers.FindIndex(n => search.Properties().All(p => JToken.DeepEquals(ledger[table][n - 1][p.Name], p.Value))));
        }

        /// <summary>
        /// A customer links to its headers, and a header to its splits.
        /// </summary>
        public Records Link()
        {
            if (table == "Customers")
                return new Records(ledger, "Headers", h => JToken.DeepEquals(h["ACCOUNT_REF"], Data["ACCOUNT_REF"]));
            var header = RecordNumber;
            return new Records(ledger, "Splits", s => (int)s["HEADER_NUMBER"] == header);
        }
    }

    /// <summary>
    /// The customers of the ledger.
    /// </summary>
    public class SalesRecord : Records
    {
        public SalesRecord(JObject ledger) : base(ledger, "Customers", c => true)
        {
        }
    }
}
