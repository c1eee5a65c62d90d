/*
 * Decides which view template a form list uses for each item, based on the form field's type.
 * Fifteen DataTemplate objects are created once as static fields, each wrapping a view class from
 * the DataTemplates namespace. OnSelectTemplate casts each bound item to CFormField and returns
 * one of these shared templates. Some field types share a template, and any type not handled falls
 * back to the text-only view.
 */
using Xamarin.Forms;
using PrileLix.Forms.DataTemplates;

namespace PrileLix.Forms
{
    public class FormFieldTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Because the templates are static and built once, every selector call and every list
        /// reuses the same instances instead of creating a new template for each item.
        /// </summary>
        public static DataTemplate HeadingTemplate = new DataTemplate(typeof(HeadingTemplate));
        public static DataTemplate TextboxTemplate = new DataTemplate(typeof(TextboxTemplate));
        public static DataTemplate TextareaTemplate = new DataTemplate(typeof(TextareaTemplate));
        public static DataTemplate TextOnlyTemplate = new DataTemplate(typeof(TextOnlyTemplate));
        public static DataTemplate CheckboxTemplate = new DataTemplate(typeof(CheckboxTemplate));
        public static DataTemplate DateTemplate = new DataTemplate(typeof(DateTemplate));
        public static DataTemplate Toggle2Template = new DataTemplate(typeof(Toggle2Template));
        public static DataTemplate Toggle3Template = new DataTemplate(typeof(Toggle3Template));
        public static DataTemplate Toggle4Template = new DataTemplate(typeof(Toggle4Template));
        public static DataTemplate SignatureTemplate = new DataTemplate(typeof(SignatureTemplate));
        public static DataTemplate AttachmentTemplate = new DataTemplate(typeof(AttachmentTemplate));
        public static DataTemplate MediaTemplate = new DataTemplate(typeof(MediaTemplate));
        public static DataTemplate DropdownTemplate = new DataTemplate(typeof(DropdownTemplate));
        public static DataTemplate ActionItemTemplate = new DataTemplate(typeof(ActionItemTemplate));
        public static DataTemplate HazardAssessmentTemplate = new DataTemplate(typeof(HazardAssessmentTemplate));

        protected override DataTemplate OnSelectTemplate(object Item, BindableObject Container)
        {
            // Every item bound to a list using this selector must be a CFormField, because any
            // other item type makes this cast throw InvalidCastException.
            CFormField cff = (CFormField)Item;

            switch (cff.FieldType)
            {
                case CFormField.eFieldType.HEADING:
                    return HeadingTemplate;

                case CFormField.eFieldType.TEXTBOX:
                    return TextboxTemplate;

                case CFormField.eFieldType.TEXTAREA:
                    return TextareaTemplate;

                case CFormField.eFieldType.TEXT_ONLY:
                    return TextOnlyTemplate;

                case CFormField.eFieldType.CHECKBOX:
                    return CheckboxTemplate;

                case CFormField.eFieldType.DATE:
                    return DateTemplate;

                case CFormField.eFieldType.TOGGLE_2:
                    return Toggle2Template;

                case CFormField.eFieldType.TOGGLE_3:
                    return Toggle3Template;

                case CFormField.eFieldType.TOGGLE_4:
                    return Toggle4Template;

                case CFormField.eFieldType.DROP_DOWN:
                    return DropdownTemplate;

                case CFormField.eFieldType.SIGNATURE:
                    // A signature field with the SIGNATURE_SELECTION subtype is shown with the
                    // same drop-down template as DROP_DOWN fields. Every other signature subtype
                    // gets the signature template.
                    if(cff.FieldSubType == CFormField.eFieldSubType.SIGNATURE_SELECTION)
                    {
                        return DropdownTemplate;
                    }
                    return SignatureTemplate;

                case CFormField.eFieldType.ATTACHMENT:
                    return AttachmentTemplate;

                case CFormField.eFieldType.MEDIA:
                    return MediaTemplate;

                case CFormField.eFieldType.ACTION_ITEM:
                    return ActionItemTemplate;

                case CFormField.eFieldType.HAZARD_ASSESSMENT:
                    return HazardAssessmentTemplate;

                // A field type not listed above still renders, using the text-only template,
                // instead of leaving the item without a view.
                default:
                    return TextOnlyTemplate;
            }
        }
    }
}
