/*
 * Holds one commitment line item as public fields and turns its item type into a short display
 * label. The label mapping is static, so callers can label any item type without an instance; the
 * option list and the receipt list in this namespace both use it.
 */
using System.Net.Http;
using Newtonsoft.Json;
using PrileLix.Utility;
using Raygun4Xamarin.Forms;

namespace PrileLix.VariablePurchaseOrders
{
    public class CCommitmentItem
    {
        /// <summary>
        /// Only the default NOT_READY is assigned in this class; nothing here moves an item to
        /// READY_TO_SEND or SENT.
        /// </summary>
        public enum eSyncStatus { NOT_READY, READY_TO_SEND, SENT }

        public int CommitmentItemID;
        public int CommitmentID;
        public string CommitmentNumber = "";
        public int ItemNumber;
        public int ItemDisplayNumber;
        public int CommitmentCONumber;
        /// <summary>
        /// A new item starts as FIXED, with UnitRateType BOTH and SyncStatus NOT_READY, unless
        /// deserialized data overwrites them.
        /// </summary>
        public eItemType ItemType = eItemType.FIXED;
        public eUnitRateType UnitRateType = eUnitRateType.BOTH;
        public eSyncStatus SyncStatus = eSyncStatus.NOT_READY;
        public bool Deleted;
        public bool Inactive;
        public string Description = "";
        public string ScopeOfWork = "";
        public string ExpenseAccount = "";
        public string Job = "";
        public string Extra = "";
        public string CostCode = "";
        public string Category = "";
        public string TaxGroup = "";
        public decimal TaxAmount;
        public string UnitOfMeasure = "";
        public decimal Quantity;
        public decimal UnitPrice;
        public decimal TotalAmountExcludingTax;
        public decimal TotalAmountIncludingTax;
        public decimal RentalMonthlyRate;
        public decimal RentalWeeklyRate;
        public decimal VariableEstimatedQuantity;
        public decimal RentalDailyRate;
        public decimal AccountingAdjustment_PreTax;
        public decimal AccountingAdjustment_Tax;
        public string AccountingNotes = "";

        public decimal OriginalQuantity;
        public decimal OriginalTaxAmount;
        public decimal OriginalTotalExcludingTax;
        public decimal OriginalTotalIncludingTax;

        public int TimberlineItemNumber { get; set; }

        /// <summary>
        /// The members run 0 to 5, then jump to 7 and 20. Any numeric value stored or exchanged for
        /// these members must keep those numbers, so reordering or renumbering them would change
        /// what existing data means.
        /// </summary>
        public enum eItemType { FIXED, VARIABLE_CONCRETE, VARIABLE_GRANULAR, VARIABLE_RENTAL, VARIABLE_EQUIP_LABOUR, VARIABLE_FUEL, VARIABLE_INSPECTION=7, VARIABLE_OTHER=20}

        public enum eUnitRateType { BUDGET, UNIT_RATE, BOTH}

        public enum eAllocationType { NONE, JOB, GL}

        /// <summary>
        /// Each declared eItemType member maps to a fixed label, for example VARIABLE_EQUIP_LABOUR
        /// gives "Equip Labour". Any other value, such as (eItemType)6, falls to the default branch
        /// and returns an empty string rather than throwing.
        /// </summary>
        public static string GetItemTypeText(eItemType ItemType)
        {
            string ItemTypeText = "";

            switch (ItemType)
            {
                case eItemType.FIXED:
                    ItemTypeText = "Fixed";
                    break;
                case eItemType.VARIABLE_CONCRETE:
                    ItemTypeText = "Concrete";
                    break;
                case eItemType.VARIABLE_GRANULAR:
                    ItemTypeText = "Granular";
                    break;
                case eItemType.VARIABLE_RENTAL:
                    ItemTypeText = "Rental";
                    break;
                case eItemType.VARIABLE_EQUIP_LABOUR:
                    ItemTypeText = "Equip Labour";
                    break;
                case eItemType.VARIABLE_FUEL:
                    ItemTypeText = "Fuel";
                    break;
                case eItemType.VARIABLE_INSPECTION:
                    ItemTypeText = "Inspection";
                    break;
                case eItemType.VARIABLE_OTHER:
                    ItemTypeText = "Other";
                    break;
                default:
                    break;
            }

            return ItemTypeText;
        }
    }
}
