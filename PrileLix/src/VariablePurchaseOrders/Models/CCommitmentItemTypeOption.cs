/*
 * Builds the list of item-type choices, each pairing an eItemType value with its display label.
 * The list has one entry for each of the eight declared eItemType members, in declaration order.
 * Each label comes from CCommitmentItem.GetItemTypeText, so the text shown for a choice stays in
 * step with that switch.
 */
using System.Collections.Generic;

namespace PrileLix.VariablePurchaseOrders
{
    /// <summary>
    /// Has no access modifier, so it is internal and usable only inside this assembly.
    /// </summary>
    class CCommitmentItemTypeOption
    {
        public CCommitmentItem.eItemType Category { get; set; }
        public string DisplayName { get; set; } = "";

        /// <summary>
        /// Returns a new list on every call, so a caller may reorder or filter its copy without
        /// affecting other callers. Adding a member to eItemType without adding an entry here
        /// leaves that type out of the choices.
        /// </summary>
        public static List<CCommitmentItemTypeOption> GetCommitmentItemTypeOptionList()
        {
            List<CCommitmentItemTypeOption> OptionList = new List<CCommitmentItemTypeOption>
            {
                new CCommitmentItemTypeOption(){ DisplayName = CCommitmentItem.GetItemTypeText(CCommitmentItem.eItemType.FIXED), Category = CCommitmentItem.eItemType.FIXED },
                new CCommitmentItemTypeOption(){ DisplayName = CCommitmentItem.GetItemTypeText(CCommitmentItem.eItemType.VARIABLE_CONCRETE), Category = CCommitmentItem.eItemType.VARIABLE_CONCRETE },
                new CCommitmentItemTypeOption(){ DisplayName = CCommitmentItem.GetItemTypeText(CCommitmentItem.eItemType.VARIABLE_GRANULAR), Category = CCommitmentItem.eItemType.VARIABLE_GRANULAR },
                new CCommitmentItemTypeOption(){ DisplayName = CCommitmentItem.GetItemTypeText(CCommitmentItem.eItemType.VARIABLE_RENTAL), Category = CCommitmentItem.eItemType.VARIABLE_RENTAL },
                new CCommitmentItemTypeOption(){ DisplayName = CCommitmentItem.GetItemTypeText(CCommitmentItem.eItemType.VARIABLE_EQUIP_LABOUR), Category = CCommitmentItem.eItemType.VARIABLE_EQUIP_LABOUR },
                new CCommitmentItemTypeOption(){ DisplayName = CCommitmentItem.GetItemTypeText(CCommitmentItem.eItemType.VARIABLE_FUEL), Category = CCommitmentItem.eItemType.VARIABLE_FUEL },
                new CCommitmentItemTypeOption(){ DisplayName = CCommitmentItem.GetItemTypeText(CCommitmentItem.eItemType.VARIABLE_INSPECTION), Category = CCommitmentItem.eItemType.VARIABLE_INSPECTION },
                new CCommitmentItemTypeOption(){ DisplayName = CCommitmentItem.GetItemTypeText(CCommitmentItem.eItemType.VARIABLE_OTHER), Category = CCommitmentItem.eItemType.VARIABLE_OTHER }
            };

            return OptionList;
        }
    }
}
