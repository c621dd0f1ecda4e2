/*
 * Plain data shapes with lower-case property names. ListBanking wraps a code, a description and a
 * list of ObjectBanking entries in data, and BankingAccount describes one account. None of these
 * types raises change notices.
 */
using System.Collections.Generic;

namespace Lorrovan.Models
{
    public class ObjectBanking
    {
        public int id { get; set; }
        public string name { get; set; }
        public string code { get; set; }
        public string bin { get; set; }
        public string shortName { get; set; }
        public string logo { get; set; }
        /// <summary>
        /// The support flags are nullable ints, so a missing value stays null rather than becoming
        /// 0.
        /// </summary>
        public int? transferSupported { get; set; }
        public int? lookupSupported { get; set; }
        public string short_name { get; set; }
        public int? support { get; set; }
        public int? isTransfer { get; set; }
        public string swift_code { get; set; }
    }

    public class ListBanking
    {
        public string code { get; set; }
        public string desc { get; set; }
        public List<ObjectBanking> data { get; set; }
    }

    public class BankingAccount
    {
        public long id { get; set; }
        public string name { get; set; }
        public string accountName { get; set; }
        public string accountNum { get; set; }
        public string accId { get; set; }
        public string accountCode { get; set; }
    }
}
