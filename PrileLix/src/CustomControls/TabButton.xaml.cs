/*
 * Switches a XAML-defined button between an unselected look (primary background, white text) and a
 * selected look (secondary background and text colors). A click selects only this button, then
 * raises TabButtonClicked; deselecting other tabs is left to callers of UpdateTabButtonState with
 * the chosen index.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabButton : Grid
    {
        #region Events
        public event EventHandler<EventArgs> TabButtonClicked = null;
        #endregion

        #region Public Properties
        public string TabText { get; private set; }

        public int TabIndex { get; private set; }

        public Color PrimaryColor { get; private set; }

        public Color SecondaryColor { get; private set; }

        public Color SecondaryTextColor { get; private set; }
        #endregion

        #region Constructors
        public TabButton(string tabText, int tabIndex, Color primaryColor, Color secondaryColor, Color secondaryTextColor, bool isSelectedByDefault)
        {
            InitializeComponent();
            TabText = tabText;
            TabIndex = tabIndex;
            PrimaryColor = primaryColor;
            SecondaryColor = secondaryColor;
            SecondaryTextColor = secondaryTextColor;
            TabButtonView.Text = TabText;
            SetUpColorScheme();
            if (isSelectedByDefault)
            {
                // SendClicked raises the button's Clicked event as a tap would; since this runs
                // inside the constructor, no outside code can have subscribed to TabButtonClicked
                // yet.
                TabButtonView.SendClicked();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Same colors as SetUnselectedTabState, so construction and color updates start from the
        /// unselected look.
        /// </summary>
        private void SetUpColorScheme()
        {
            TabButtonView.BackgroundColor = PrimaryColor;
            TabButtonView.TextColor = Color.White;
        }

        private void TabButton_OnClicked(object sender, EventArgs e)
        {
            SetSelectedTabState();
            SendTabButtonClicked();
        }

        private void SetSelectedTabState()
        {
            TabButtonView.BackgroundColor = SecondaryColor;
            TabButtonView.TextColor = SecondaryTextColor;
        }

        private void SetUnselectedTabState()
        {
            TabButtonView.BackgroundColor = PrimaryColor;
            TabButtonView.TextColor = Color.White;
        }

        private void SendTabButtonClicked()
        {
            TabButtonClicked?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// With TabIndex 2, passing 2 shows the selected look and passing 0 restores the primary
        /// one.
        /// </summary>
        public void UpdateTabButtonState(int selectedTabIndex)
        {
            if (selectedTabIndex != TabIndex)
            {
                SetUnselectedTabState();
            }
            else
            {
                SetSelectedTabState();
            }
        }

        /// <summary>
        /// SecondaryTextColor is kept, and the button returns to the unselected look even if it was
        /// selected, until UpdateTabButtonState runs again.
        /// </summary>
        public void UpdateTabButtonColors(Color primaryColor, Color secondaryColor)
        {
            PrimaryColor = primaryColor;
            SecondaryColor = secondaryColor;
            SetUpColorScheme();
        }
        #endregion
    }
}
