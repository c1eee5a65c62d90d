using Xamarin.Forms;

namespace PrileLix.VariablePurchaseOrders
{
    public class VariableItemReceiptListTemplateSelector : DataTemplateSelector
    {
        // This handles if the ItemQuantities does not have a comment && does not have a receipt number
        public DataTemplate StandardTemplate { get; set; }

        // this handles if the ItemQuantities does have a comment && does not have a receipt number
        public DataTemplate StandardCommentsTemplate { get; set; }

        // This handles if the ItemQuantities does not have a comment && does have a receipt number
        public DataTemplate StandardReceiptNumberIconTemplate { get; set; }

        // this handles if the ItemQuantities does have a comment && does have a receipt number
        public DataTemplate FullTemplate { get; set; }

        /// <summary>
        /// Checks run from most to least specific: comments with receipt data, then comments only,
        /// then receipt data only, then the plain template.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object Item, BindableObject Container)
        {
            // Items must be CVariableItemReceipt, or the cast throws. Comments, ReceiptNumber and
            // FileAttachments must be non-null, or the checks below throw.
            CVariableItemReceipt IVI = (CVariableItemReceipt)Item;

            if (IVI.Comments.Length>0)
            {
                if (IVI.ReceiptNumber.Length > 0 || IVI.FileAttachments.Count >0)
                {
                    return FullTemplate;
                }
            }

            if (IVI.Comments.Length > 0)
            {
                return StandardCommentsTemplate;
            }

            // Attachments alone count as receipt data, so they select the receipt icon template
            // even with an empty receipt number.
            if (IVI.ReceiptNumber.Length > 0 || IVI.FileAttachments.Count > 0)
            {
                return StandardReceiptNumberIconTemplate;
            }

            return StandardTemplate;
        }
    }
}
