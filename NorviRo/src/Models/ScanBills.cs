/*
 * Stores a bill row holding an integer amount and a remark.
 */
using SQLite;

namespace com.ralsarix.ralsarix
{
    public class ScanBills
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int Amount { get; set; }
        public string Remark {get;set;}
    }
}
