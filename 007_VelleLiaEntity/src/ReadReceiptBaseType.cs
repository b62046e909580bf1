/*
 * Holds the fields shared by read-back receipt documents and extends XMLBase, whose constructor
 * receives the same raw input first. Nested objects are converted only when the raw input contains
 * them.
 */
using System.Collections.Generic;

namespace VelleLia.Entity
{
    public class ReadReceiptBaseType : XMLBase
    {
        public string BSR { get; set; }
        public string CompanyTaxNum { get; set; }
        public ReceiptCustomer CustomerData { get; set; }
        public List<SaleListItem> ItemList { get; set; }
        public string Summary { get; set; }
        public string Round { get; set; }
        public ReceiptPayment DRC { get; set; }
        public string NAVCode { get; set; }
        public List<string> PrintedRows { get; set; }
        public string Copy { get; set; }
        public string CNC { get; set; }

        internal ReadReceiptBaseType(Results.FReadReceiptBaseType input) : base(input)
        {
            BSR = input.BSR;
            CompanyTaxNum = input.CompanyTaxNum;

            // CustomerData, and DRC below, stay null when the raw value is missing. ItemList is
            // always created, so callers get an empty list rather than null.
            if (input.CustomerData != null)
            {
                CustomerData = new ReceiptCustomer(input.CustomerData);
            }

            ItemList = new List<SaleListItem>();
            if (input.ItemList != null)
            {
                foreach (var item in input.ItemList)
                {
                    ItemList.Add(new SaleListItem(item));
                }
            }

            Summary = input.Summary;
            Round = input.Round;
            if (input.DRC != null)
            {
                DRC = new ReceiptPayment(input.DRC);
            }

            NAVCode = input.NAVCode;

            // The printed rows are copied into a new list, so later changes to the raw list do not
            // show up here.
            PrintedRows = new List<string>(input.PrintedRows);

            this.Copy = input.Copy;
            this.CNC = input.CNC;
        }

        public ReadReceiptBaseType() { }
    }
}
