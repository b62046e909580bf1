/*
 * Converts the register's text status reply into typed fields. The four state codes go through
 * ConverterHelp.TryEnum, the sale list count through TryInt, and the display text and receipt type
 * are copied unchanged.
 */
using VelleLia.Entity.Results;

namespace VelleLia.Entity
{
    public class Status
    {
        public AEEStateEnum AeeState { get; set; }
        public int SaleListNum { get; set; }
        public string receipt_type { get; set; }
        public string DisplayText { get; set; }
        public bool IsBusy { get; set; }
        public UpdateStateEnum UpdateState { get; set; }
        public BlockStateEnum BlockState { get; set; }
        public TableStateEnum TableState { get; set; }

        public Status() { }

        internal Status(FStatus input)
        {
            AeeState = ConverterHelp.TryEnum<AEEStateEnum>(input.aee_state);
            UpdateState = ConverterHelp.TryEnum<UpdateStateEnum>(input.update_state);
            BlockState = ConverterHelp.TryEnum<BlockStateEnum>(input.block_state);
            TableState = ConverterHelp.TryEnum<TableStateEnum>(input.table_state);

            // IsBusy is true only when busy is exactly "1"; "0", null or any other text gives
            // false without an error.
            IsBusy = input.busy == "1" ? true : false;
            DisplayText = input.line_text;
            // Errors from this parse are reported under the name "SaleListNumber", not the
            // property name.
            SaleListNum =  ConverterHelp.TryInt(input.sale_list_num, "SaleListNumber");

            receipt_type = input.receipt_type;
        }
    }
}
