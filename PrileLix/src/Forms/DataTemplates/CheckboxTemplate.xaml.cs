/*
 * Checkbox row layout whose commands take the bound CFormField: one flips its integer value
 * between 0 and 1, the other broadcasts the field for comments.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms.DataTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckboxTemplate : Grid
    {
        public ICommand CheckBoxToggleCommand
        {
            get
            {
                return new Command<CFormField>((ParentFormField) => {
                    // A null value counts as 0, so the first toggle stores 1 and the next stores
                    // 0.
                    ParentFormField.FieldValue.ValueInt = 1 - ParentFormField.FieldValue.ValueInt.GetValueOrDefault();
                });
            }
        }

        public ICommand CommentsCommand
        {
            get
            {
                return new Command<CFormField>((ParentFormField) => {
                    // Only MessagingCenter subscribers registered for sender type string, sender
                    // "GLOBAL" and message "CommentsCommand" receive the field.
                    MessagingCenter.Send<string, CFormField>("GLOBAL", "CommentsCommand", ParentFormField);
                });
            }
        }

        public CheckboxTemplate()
        {

            InitializeComponent();

        }

        
    }
}
