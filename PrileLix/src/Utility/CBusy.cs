/*
 * Holds three bindable page-state flags: page busy, item selected and user in a modal. Each setter
 * raises PropertyChanged with its own name through RaisePropertyChanged, even when the value has
 * not changed. TriggerAllPropertiesChanged lets a caller ask bound views to re-read every property
 * at once.
 */
using System.ComponentModel;

namespace PrileLix.Utility
{
    public class CBusy : INotifyPropertyChanged
    {

        //---------------------------------------------------------------------------------------
        // Private Variables
        //---------------------------------------------------------------------------------------
        private bool _isPageBusy;
        private bool _isItemSelected;
        private bool _isUserInModal;

        //---------------------------------------------------------------------------
        // IsBusy
        //---------------------------------------------------------------------------
        public bool IsPageBusy
        {
            get { return _isPageBusy; }
            set
            {
                // Notification fires on every assignment, so setting the same value twice still
                // refreshes bindings twice.
                _isPageBusy = value; RaisePropertyChanged("IsPageBusy");
            }
        }

        //---------------------------------------------------------------------------
        // IsItemSelected
        //---------------------------------------------------------------------------
        public bool IsItemSelected
        {
            get { return _isItemSelected; }
            set
            {
                _isItemSelected = value;
                RaisePropertyChanged("IsItemSelected");
            }
        }

        //---------------------------------------------------------------------------
        // IsUserInModal
        //---------------------------------------------------------------------------
        public bool IsUserInModal
        {
            get { return _isUserInModal; }
            set
            {
                _isUserInModal = value;
                RaisePropertyChanged("IsUserInModal");
            }
        }

        //---------------------------------------------------------------------------
        // NotifyPropertyChanged
        //---------------------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        //---------------------------------------------------------------------------
        // RaisePropertyChanged
        //---------------------------------------------------------------------------
        protected void RaisePropertyChanged(string propertyName = "")
        {
            // Listeners may not have subscribed yet, and invoking a null event would throw.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

        }

        //---------------------------------------------------------------------------
        // TriggerAllPropertiesChanged
        //---------------------------------------------------------------------------
        public void TriggerAllPropertiesChanged()
        {
            if (PropertyChanged != null)
            {
                // A null property name tells binding listeners that all properties of this object
                // may have changed, so every bound view refreshes.
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }
    }


}
