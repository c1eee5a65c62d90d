/*
 * Builds the row template for the deficiency page's area list and looks up resources for it. Each
 * row is a two-column grid, with the area name on the left and a picker of that area's items on
 * the right, followed by a thin separator line. A tap on the row goes to HandleAreaLabelTap, and
 * the picker's binding-context changes go to Picker_BindingContextChanged.
 */
using Xamarin.Forms;
using PrileLix.CustomControls;

namespace PrileLix.Punchlist
{
    public partial class DeficiencyEditPage : BackButtonOverride
    {
        private DataTemplate CreateAreaItemTemplate()
        {
            // The factory runs once for each row it creates, so every row gets its own controls
            // and its own tap subscription.
            return new DataTemplate(() =>
            {
                var areaStackLayout = new StackLayout
                {
                    Spacing = 0,
                    Padding = new Thickness(0)
                };

                var areaGrid = new Grid
                {
                    Padding = new Thickness(5)
                };
                areaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                areaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var areaTap = new TapGestureRecognizer();
                areaTap.Tapped += HandleAreaLabelTap;
                areaGrid.GestureRecognizers.Add(areaTap);

                var areaLabel = new Label();
                Grid.SetColumn(areaLabel, 0);
                areaLabel.SetBinding(Label.TextProperty, "AreaName");
                areaLabel.VerticalOptions = LayoutOptions.Center;
                areaGrid.Children.Add(areaLabel);

                var areaPicker = new Picker();
                Grid.SetColumn(areaPicker, 1);
                areaPicker.Margin = new Thickness(0);
                areaPicker.VerticalOptions = LayoutOptions.Center;
                areaPicker.SetBinding(Picker.TitleProperty, "AreaName");
                areaPicker.SetBinding(Picker.ItemsSourceProperty, "AreaItems");
                areaPicker.SetBinding(Picker.SelectedItemProperty, "SelectedAreaItem", BindingMode.OneWayToSource);
                // SelectedItem only pushes to the source, while SelectedIndex is two-way, so the
                // bound index is what restores a selection when the row is rebound.
                areaPicker.SetBinding(Picker.SelectedIndexProperty, "SelectedAreaItemIndex", BindingMode.TwoWay);
                areaPicker.BindingContextChanged += Picker_BindingContextChanged;
                // The picker shows each item's DisplayName property rather than its ToString
                // result.
                areaPicker.ItemDisplayBinding = new Binding("DisplayName");
                areaGrid.Children.Add(areaPicker);

                areaStackLayout.Children.Add(areaGrid);

                // The cast needs the resource to hold a double; any other type throws
                // InvalidCastException.
                var separator = new BoxView
                {
                    HeightRequest = (double)GetResource("BoxViewSeparatorHeight"),
                    BackgroundColor = Color.FromHex("#D9D9D9"),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                areaStackLayout.Children.Add(separator);

                return areaStackLayout;
            });
        }

        private object GetResource(string key)
        {
            // A page-level entry overrides an application-wide entry with the same key.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            // If neither dictionary has the key, this indexer throws KeyNotFoundException.
            return Application.Current.Resources[key];
        }
    }
}
