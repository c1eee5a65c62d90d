/*
 * Family of one-way converters, each answering whether a bound form field subtype equals one fixed
 * toggle subtype. The abstract base takes that subtype from the derived constructor, stores it,
 * and does the comparison in Convert. Each derived class only chooses its subtype through a
 * parameterless constructor, which lets it be created as a XAML resource. ConvertBack throws in
 * all of them.
 */
using System;
using System.Globalization;
using PrileLix.Forms;
using Xamarin.Forms;

namespace PrileLix.Converters
{
    /// <summary>
    /// Returns TRUE when the field subtype is the toggle subtype of the converter
    /// </summary>
    public abstract class ToggleSubtypeToBoolConverter : IValueConverter
    {
        /// <summary>
        /// Set once in the constructor and read-only afterwards, so a given converter instance
        /// always tests the same subtype.
        /// </summary>
        private readonly CFormField.eFieldSubType SubType;

        protected ToggleSubtypeToBoolConverter(CFormField.eFieldSubType SubType)
        {
            this.SubType = SubType;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null compares unequal to the stored subtype and gives false. For example, with
            // TOGGLE_2_YES_NO stored, a bound TOGGLE_2_YES_NO gives true and TOGGLE_3_NA_YES_NO
            // gives false.
            return (CFormField.eFieldSubType?)value == SubType;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// N/A/Safe/Warn/N/S toggle
    /// </summary>
    public class Toggle4NSWNSubTypeToBoolConverter : ToggleSubtypeToBoolConverter
    {
        /// <summary>
        /// Every derived class below follows this pattern, and each passes a different toggle
        /// subtype.
        /// </summary>
        public Toggle4NSWNSubTypeToBoolConverter() : base(CFormField.eFieldSubType.TOGGLE_4_NA_SAFE_WARN_NS) { }
    }

    /// <summary>
    /// Accept/Reject toggle
    /// </summary>
    public class ToggleAccRejSubtypeToBoolConverter : ToggleSubtypeToBoolConverter
    {
        public ToggleAccRejSubtypeToBoolConverter() : base(CFormField.eFieldSubType.TOGGLE_2_ACCEPTED_REJECTED) { }
    }

    /// <summary>
    /// Complete/Incomplete toggle
    /// </summary>
    public class ToggleComIncSubtypeToBoolConverter : ToggleSubtypeToBoolConverter
    {
        public ToggleComIncSubtypeToBoolConverter() : base(CFormField.eFieldSubType.TOGGLE_2_COMPLETE_INCOMPLETE) { }
    }

    /// <summary>
    /// High/Med/Low toggle
    /// </summary>
    public class ToggleHMLSubtypeToBoolConverter : ToggleSubtypeToBoolConverter
    {
        public ToggleHMLSubtypeToBoolConverter() : base(CFormField.eFieldSubType.TOGGLE_3_HIGH_MEDIUM_LOW) { }
    }

    /// <summary>
    /// N/A/Yes/No toggle
    /// </summary>
    public class ToggleNYNSubtypeToBoolConverter : ToggleSubtypeToBoolConverter
    {
        public ToggleNYNSubtypeToBoolConverter() : base(CFormField.eFieldSubType.TOGGLE_3_NA_YES_NO) { }
    }

    /// <summary>
    /// Right/Left toggle
    /// </summary>
    public class ToggleRightLeftSubtypeToBoolConverter : ToggleSubtypeToBoolConverter
    {
        public ToggleRightLeftSubtypeToBoolConverter() : base(CFormField.eFieldSubType.TOGGLE_2_RIGHT_LEFT) { }
    }

    /// <summary>
    /// N/A/Safe/N/S toggle
    /// </summary>
    public class ToggleSNNSubtypeToBoolConverter : ToggleSubtypeToBoolConverter
    {
        public ToggleSNNSubtypeToBoolConverter() : base(CFormField.eFieldSubType.TOGGLE_3_SAFE_NOTSAFE_NA) { }
    }

    /// <summary>
    /// Yes/No toggle
    /// </summary>
    public class ToggleYesNoSubtypeToBoolConverter : ToggleSubtypeToBoolConverter
    {
        public ToggleYesNoSubtypeToBoolConverter() : base(CFormField.eFieldSubType.TOGGLE_2_YES_NO) { }
    }
}
