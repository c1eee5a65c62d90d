/*
 * Picks the Xamarin.Forms data template for contact list items: each item is cast to CContact, and
 * DefaultTemplate is returned for every item.
 */
using Xamarin.Forms;

namespace PrileLix.Contacts {
    class ContactTemplateSelector : DataTemplateSelector {
        public DataTemplate NameCompanyPhoneTemplate {
            get;
            set;
        }

        public DataTemplate NameCompanyPhoneMobileTemplate {
            get;
            set;
        }

        public DataTemplate NameCompanyRolePhoneTemplate {
            get;
            set;
        }

        public DataTemplate NameCompanyRolePhoneMobileTemplate {
            get;
            set;
        }

        public DataTemplate DefaultTemplate { get; set; }


        protected override DataTemplate OnSelectTemplate(object Item, BindableObject Container) {
            // A non-null item that is not a CContact throws InvalidCastException here, while a
            // null item passes the cast.
            var contact = (CContact)Item;
            // The result does not depend on the contact or on the other template properties.
            return DefaultTemplate;
        }

    }
}
