/*
 * Holds one line of a variable-item receipt as plain public fields. These are the objects stored
 * in CVariableItemReceipt.Details. There is no logic here; for example, Total is stored as given
 * rather than computed from Quantity and UnitPrice.
 */
namespace PrileLix.VariablePurchaseOrders
{
    public class CVariableItemReceiptDetail
    {
        public int DetailID;
        public int ReceiptID;
        public int CommitmentItemID;
        public int BudgetCommitmentItemID;
        /// <summary>
        /// Defaults to VARIABLE_CONCRETE, the same default as CVariableItemReceipt.ItemType.
        /// </summary>
        public CCommitmentItem.eItemType ItemType = CCommitmentItem.eItemType.VARIABLE_CONCRETE;
        public string Description = "";
        public bool Deleted;
        public string Job = "";
        public string UnitOfMeasure = "";
        public string Comments = "";
        public decimal UnitPrice;
        public decimal Quantity;
        public decimal Total;
        public decimal RentalMonthlyRate;
        public decimal RentalWeeklyRate;
        public decimal RentalDailyRate;
        public string SerialNumber = "";
        public string Extra = "";
        public string CostCode = "";
        public string Category = "";
    }
}
