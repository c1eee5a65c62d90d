/*
 * Builds the list of selectable expense types, pairing each enum value with its label from
 * CExpense.GetExpenseTypeText so that labels match those on expense records.
 */
using System.Collections.Generic;
using static PrileLix.Expenses.CExpense;

namespace PrileLix.Expenses
{
    
    public class CExpenseTypeOption
    {
        public string DisplayName { get; set; }
        public eExpenseType ExpenseType { get; set; }

        /// <summary>
        /// Returns a new list on each call, ordered alphabetically by label. It has six entries
        /// covering every type except NOT_SET.
        /// </summary>
        public static List<CExpenseTypeOption> GetExpenseTypeOptionList()
        {
            List<CExpenseTypeOption> ExpenseTypes = new List<CExpenseTypeOption>()
            {
                new CExpenseTypeOption(){DisplayName=CExpense.GetExpenseTypeText(eExpenseType.GAS_OR_FUEL), ExpenseType=eExpenseType.GAS_OR_FUEL},
                new CExpenseTypeOption(){DisplayName=CExpense.GetExpenseTypeText(eExpenseType.GOLF), ExpenseType=eExpenseType.GOLF},
                new CExpenseTypeOption(){DisplayName=CExpense.GetExpenseTypeText(eExpenseType.MEALS_AND_ENTERTAINMENT), ExpenseType=eExpenseType.MEALS_AND_ENTERTAINMENT},
                new CExpenseTypeOption(){DisplayName=CExpense.GetExpenseTypeText(eExpenseType.MILEAGE), ExpenseType=eExpenseType.MILEAGE},
                new CExpenseTypeOption(){DisplayName=CExpense.GetExpenseTypeText(eExpenseType.OTHER), ExpenseType=eExpenseType.OTHER},
                new CExpenseTypeOption(){DisplayName=CExpense.GetExpenseTypeText(eExpenseType.PARKING_OR_TRANSIT_PASSES), ExpenseType=eExpenseType.PARKING_OR_TRANSIT_PASSES}
            };

            return ExpenseTypes;
        }
    }
}
