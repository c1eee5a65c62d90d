// Stand-in for Xamarin.Forms (not served here): Button. The platform (the device) presses it through
// SendPressed/SendReleased/SendClicked, as Xamarin.Forms' renderers do (public there too; the app calls SendClicked).
using System;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Button), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Button), -1d,
            defaultValueCreator: b => Device.GetNamedSize(NamedSize.Default, (Element)b));
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Button), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(Button), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Button), default(Thickness));
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Button), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(Button), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        public event EventHandler Clicked;
        public event EventHandler Pressed;
        public event EventHandler Released;

        // A button whose command cannot execute is disabled, as in Xamarin.Forms.
        bool CanPress => IsEnabled && (Command == null || Command.CanExecute(CommandParameter));

        // The platform's tap: the command runs first, then Clicked is raised.
        public void SendClicked()
        {
            // Xamarin.Forms makes IsEnabled read false while the command cannot execute; this stub
            // leaves IsEnabled as set and asks CanExecute at each press instead.
            if (!CanPress) return;
            Command?.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// These only raise the events here; Xamarin.Forms also sets IsPressed and switches the
        /// button between its Pressed and Normal visual states.
        /// </summary>
        public void SendPressed() { if (CanPress) Pressed?.Invoke(this, EventArgs.Empty); }
        public void SendReleased() { if (CanPress) Released?.Invoke(this, EventArgs.Empty); }
    }
}
