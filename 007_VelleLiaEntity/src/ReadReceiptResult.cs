/*
 * Wraps the content of a read-back receipt file in a single Content property.
 */
namespace VelleLia.Entity
{
    public class ReadReceiptResult
    {
        public ReadReceiptFileContent Content { get; set; }

        public ReadReceiptResult() { }
        internal ReadReceiptResult(Results.FReadReceiptResult input)
        {
            
        }
    }
}
