/*
 * Grid of equally wide tab buttons, one per item of TabButtonsSource, with a two-way
 * SelectedTabIndex. Setting the source rebuilds every button. Clicking a button writes its index
 * to SelectedTabIndex, and that property's change handler then tells each button to update its
 * state. Colour changes are pushed into the existing buttons, followed by a state refresh.
 */
using System.Collections;
using System.Collections.Generic;
using PrileLix.Forms;
using Xamarin.Forms;

namespace PrileLix.CustomControls
{
    /// <summary>
    /// Row of TabButtons, one per string of TabButtonsSource. SelectedTabIndex is -1 when no tab is selected.
    /// </summary>
    public class SegmentedControl : Grid
    {
        #region Bindable Properties
        /// <summary>
        /// Default -1 means no tab is selected; the two-way mode lets a click reach the bound
        /// source.
        /// </summary>
        public static readonly BindableProperty SelectedTabIndexProperty =
            BindableProperty.Create(nameof(SelectedTabIndex), typeof(int), typeof(SegmentedControl), -1, BindingMode.TwoWay, propertyChanged: OnSelectedTabIndexChanged);

        public static readonly BindableProperty TabButtonsSourceProperty =
            BindableProperty.Create(nameof(TabButtonsSource), typeof(IEnumerable), typeof(SegmentedControl), null, propertyChanged: OnTabButtonsSourceChanged);

        public static readonly BindableProperty PrimaryColorProperty =
            BindableProperty.Create(nameof(PrimaryColor), typeof(Color), typeof(SegmentedControl), Color.Blue, propertyChanged: OnColorChanged);

        public static readonly BindableProperty SecondaryColorProperty =
            BindableProperty.Create(nameof(SecondaryColor), typeof(Color), typeof(SegmentedControl), Color.Black, propertyChanged: OnColorChanged);

        public static readonly BindableProperty FieldSubtypeProperty =
            BindableProperty.Create(nameof(FieldSubtype), typeof(CFormField.eFieldSubType), typeof(SegmentedControl), CFormField.eFieldSubType.NONE);
        #endregion

        #region Public Properties
        public int SelectedTabIndex
        {
            get { return (int)GetValue(SelectedTabIndexProperty); }
            set { SetValue(SelectedTabIndexProperty, value); }
        }

        public IEnumerable TabButtonsSource
        {
            get { return (IEnumerable)GetValue(TabButtonsSourceProperty); }
            set { SetValue(TabButtonsSourceProperty, value); }
        }

        public Color PrimaryColor
        {
            get { return (Color)GetValue(PrimaryColorProperty); }
            set { SetValue(PrimaryColorProperty, value); }
        }

        public Color SecondaryColor
        {
            get { return (Color)GetValue(SecondaryColorProperty); }
            set { SetValue(SecondaryColorProperty, value); }
        }

        public CFormField.eFieldSubType FieldSubtype
        {
            get { return (CFormField.eFieldSubType)GetValue(FieldSubtypeProperty); }
            set { SetValue(FieldSubtypeProperty, value); }
        }
        #endregion

        /// <summary>
        /// Buttons currently shown, in column order. They are kept here so handlers can be detached
        /// on a rebuild, and so colours and states can be updated without scanning Children.
        /// </summary>
        private readonly List<TabButton> TabButtons = new List<TabButton>();

        public SegmentedControl()
        {
            ColumnSpacing = 0;
            RowSpacing = 0;
        }

        #region Private Methods
        private static void OnSelectedTabIndexChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((SegmentedControl)bindable).UpdateTabButtonStates();
        }

        private static void OnTabButtonsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((SegmentedControl)bindable).CreateTabButtons();
        }

        /// <summary>
        /// Shared by both colour properties. Buttons get the control's current pair of colours, not
        /// just the value that changed.
        /// </summary>
        private static void OnColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SegmentedControl Control = (SegmentedControl)bindable;

            foreach (TabButton Tab in Control.TabButtons)
            {
                Tab.UpdateTabButtonColors(Control.PrimaryColor, Control.SecondaryColor);
            }

            Control.UpdateTabButtonStates();
        }

        /// <summary>
        /// Tears everything down first so a new source never leaves old buttons or columns behind.
        /// A null source leaves the grid empty.
        /// </summary>
        private void CreateTabButtons()
        {
            // Detaching stops discarded buttons from still setting SelectedTabIndex.
            foreach (TabButton Tab in TabButtons)
            {
                Tab.TabButtonClicked -= TabButton_Clicked;
            }

            TabButtons.Clear();
            Children.Clear();
            ColumnDefinitions.Clear();

            if (TabButtonsSource == null)
            {
                return;
            }

            int Index = 0;
            // Each item's ToString becomes its label, so a null item would throw.
            foreach (object TabText in TabButtonsSource)
            {
                // Passes whether this index is already selected, so an index set before the source
                // still shows; e.g. SelectedTabIndex 1 with items A, B, C marks B.
                TabButton Tab = new TabButton(TabText.ToString(), Index, PrimaryColor, SecondaryColor, Color.White, Index == SelectedTabIndex);
                Tab.TabButtonClicked += TabButton_Clicked;

                // Star widths split the width equally, so three items give three columns of one
                // third each.
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                Grid.SetColumn(Tab, Index);
                Children.Add(Tab);
                TabButtons.Add(Tab);

                Index++;
            }
        }

        private void UpdateTabButtonStates()
        {
            foreach (TabButton Tab in TabButtons)
            {
                Tab.UpdateTabButtonState(SelectedTabIndex);
            }
        }

        /// <summary>
        /// The change handler runs only when the index differs, so clicking the tab that is already
        /// selected triggers nothing further.
        /// </summary>
        private void TabButton_Clicked(object sender, System.EventArgs e)
        {
            SelectedTabIndex = ((TabButton)sender).TabIndex;
        }
        #endregion
    }
}
