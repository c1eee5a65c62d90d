/*
 * Builds a fixed column of three coloured buttons and pins it to the bottom-right corner of an
 * absolute layout. The button list is created in the constructor and appended to a StackLayout.
 * Each button's command pushes a new empty Page modally on the current Shell.
 */
using System;
using Xamarin.Forms;
using CollectionView = Xamarin.Forms.CollectionView;
using System.Windows.Input;
using System.Collections.Generic;
using PrileLix.Utility;

namespace PrileLix.Utility
{
    public class CUtilityButtons : AbsoluteLayout
    {
        /// <summary>
        /// Vertical stack holding the buttons; it is the only child added to this layout.
        /// </summary>
        private StackLayout Container;
        public ICommand ButtonOneCommand { get; set; }
        public ICommand ButtonTwoCommand { get; set; }
        public ICommand ButtonThreeCommand { get; set; }
        public CUtilityButtons(ICommand ButtonOneCommand, ICommand ButtonTwoCommand, 
            ICommand ButtonThreeCommand = null)
        {
            // The buttons are defined here, with fixed text, size, colour and command for each.
            var UtilityButtons = new List<CUtilityButton>
            {
                new CUtilityButton
                {
                    ButtonText = "\uF55A REJECTED JOBS",
                    ButtonHeight = 40,
                    ButtonWidth = 270,
                    ButtonColor = Color.FromHex("#8E2021"),
                    TextSize = 22,
                    Command = new Command(async () =>
                    {
                        await Shell.Current.Navigation.PushModalAsync(new Page());
                    }),
                },
                new CUtilityButton
                {
                    ButtonText = "\uF0FE NEW FORM",
                    ButtonHeight = 40,
                    ButtonWidth = 250,
                    ButtonColor = CColor.PlatformColor,
                    TextSize = 22,
                    Command = new Command(async () =>
                    {
                        await Shell.Current.Navigation.PushModalAsync(new Page());
                    })
                },
                new CUtilityButton
                {
                    ButtonText = "\uF2B6 SYNCHRONIZE",
                    ButtonHeight = 40,
                    ButtonWidth = 270,
                    ButtonColor = Color.FromHex("#0F0C73"),
                    TextSize = 22,
                    Command = new Command(async () =>
                    {
                        await Shell.Current.Navigation.PushModalAsync(new Page());
                    })
                },
            };

            Container = new StackLayout
            {
                Children = {

                },
            };

            // Container must already exist, because AddCollectionViewItems appends to its
            // Children.
            AddCollectionViewItems(UtilityButtons);

            // With PositionProportional, the position (1,1) anchors the stack to the right and
            // bottom edges. AutoSize sizes it to its buttons, and the margin keeps it 20 above and
            // 30 below.
            Container.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.PositionProportional);
            Container.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(1, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Container.Margin = new Thickness(0,20,0,30);
            this.Children.Add(Container);
        }

        /// <summary>
        /// Appends the given buttons to the stack in list order, after any buttons already there.
        /// </summary>
        public void AddCollectionViewItems(List<CUtilityButton> UserButtons)
        {
            foreach(var Button in UserButtons) {
                Container.Children.Add(Button);
            }
        }

    }
}
