// Stand-in for Xamarin.Forms (not served here): pages, the navigation and modal stacks, toolbar items,
// and alerts, which the platform (the device) shows and answers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        void InsertPageBefore(Page page, Page before);
        void RemovePage(Page page);
    }

    public class Page : VisualElement
    {
        public const string AlertSignalName = "Xamarin.SendAlert";
        public const string BusySetSignalName = "Xamarin.BusySet";

        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        /// <summary>
        /// IsBusy is only stored here, while Xamarin.Forms sends the BusySetSignalName message when
        /// it changes and when a busy page appears.
        /// </summary>
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page), null);
        public static readonly BindableProperty BackgroundImageSourceProperty = BindableProperty.Create(nameof(BackgroundImageSource), typeof(ImageSource), typeof(Page), null);

        readonly ToolbarItemList toolbarItems;

        public Page() { toolbarItems = new ToolbarItemList(this); }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public ImageSource BackgroundImageSource { get => (ImageSource)GetValue(BackgroundImageSourceProperty); set => SetValue(BackgroundImageSourceProperty, value); }

        public IList<ToolbarItem> ToolbarItems => toolbarItems;

        // The navigation this page was given by the NavigationPage that holds it.
        internal INavigation OwnNavigation { get; set; }

        // True while the page is the one shown (between Appearing and Disappearing).
        public bool HasAppeared { get; private set; }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }

        public void SendAppearing()
        {
            if (HasAppeared) return;
            HasAppeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            (this as IPageContainer<Page>)?.CurrentPage?.SendAppearing();
        }

        public void SendDisappearing()
        {
            if (!HasAppeared) return;
            HasAppeared = false;
            (this as IPageContainer<Page>)?.CurrentPage?.SendDisappearing();
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        // The hardware back button: true when the page handled it.
        protected virtual bool OnBackButtonPressed()
        {
            var app = RealParent as Application;
            if (app == null || this == app.MainPage) return false;
            app.NavigationProxy.PopModalAsync();
            return true;
        }

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        public Task DisplayAlert(string title, string message, string cancel) => DisplayAlert(title, message, null, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            if (string.IsNullOrEmpty(cancel)) throw new ArgumentNullException(nameof(cancel));
            var args = new AlertArguments(title, message, accept, cancel);
            MessagingCenter.Send(this, AlertSignalName, args);
            return args.Result.Task;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var item in toolbarItems)
                SetInheritedBindingContext(item, BindingContext);
            if (NavigationPage.GetTitleView(this) is View titleView)
                SetInheritedBindingContext(titleView, BindingContext);
        }

        sealed class ToolbarItemList : ObservableCollection<ToolbarItem>
        {
            readonly Page owner;
            public ToolbarItemList(Page owner) { this.owner = owner; }
            protected override void InsertItem(int index, ToolbarItem item)
            {
                base.InsertItem(index, item);
                item.Parent = owner;
            }
            protected override void RemoveItem(int index)
            {
                this[index].Parent = null;
                base.RemoveItem(index);
            }
        }
    }

    public interface IPageContainer<out T> where T : Page
    {
        T CurrentPage { get; }
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : TemplatedPage
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((ContentPage)b).OnContentChanged((View)o, (View)n));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public override IEnumerable<Element> LogicalChildren => Content == null ? Enumerable.Empty<Element>() : new Element[] { Content };

        void OnContentChanged(View oldContent, View newContent)
        {
            RemoveLogicalChild(oldContent);
            AddLogicalChild(newContent);
        }
    }

    /// <summary>
    /// Empty in this stub, while in Xamarin.Forms TemplatedPage adds the ControlTemplate property.
    /// </summary>
    public class TemplatedPage : Page { }

    public class NavigationPage : Page, IPageContainer<Page>
    {
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(NavigationPage), null);
        public static readonly BindableProperty TitleIconImageSourceProperty = BindableProperty.CreateAttached("TitleIconImageSource", typeof(ImageSource), typeof(NavigationPage), null);
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null,
            propertyChanged: (b, o, n) =>
            {
                if (o is Element oldView) oldView.Parent = null;
                if (n is Element newView) newView.Parent = (Element)b;
            });

        readonly List<Page> stack = new List<Page>();
        readonly NavigationProxy navigation;

        public NavigationPage()
        {
            navigation = new NavigationProxy(this);
            OwnNavigation = navigation;
        }

        public NavigationPage(Page root) : this() { PushPage(root); }

        public Color BarBackgroundColor { get => (Color)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
        public Color BarTextColor { get => (Color)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }

        public Page CurrentPage => stack.LastOrDefault();
        public Page RootPage => stack.FirstOrDefault();
        public int StackDepth => stack.Count;
        internal IReadOnlyList<Page> Stack => stack;

        public override IEnumerable<Element> LogicalChildren => stack.ToList();

        public event EventHandler<NavigationEventArgs> Pushed;
        public event EventHandler<NavigationEventArgs> Popped;
        public event EventHandler<NavigationEventArgs> PoppedToRoot;

        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
        public static bool GetHasBackButton(Page page) => (bool)page.GetValue(HasBackButtonProperty);
        public static void SetHasBackButton(Page page, bool value) => page.SetValue(HasBackButtonProperty, value);
        public static string GetBackButtonTitle(BindableObject page) => (string)page.GetValue(BackButtonTitleProperty);
        public static void SetBackButtonTitle(BindableObject page, string value) => page.SetValue(BackButtonTitleProperty, value);
        public static View GetTitleView(BindableObject bindable) => (View)bindable.GetValue(TitleViewProperty);
        public static void SetTitleView(BindableObject bindable, View value) => bindable.SetValue(TitleViewProperty, value);
        public static ImageSource GetTitleIconImageSource(BindableObject bindable) => (ImageSource)bindable.GetValue(TitleIconImageSourceProperty);
        public static void SetTitleIconImageSource(BindableObject bindable, ImageSource value) => bindable.SetValue(TitleIconImageSourceProperty, value);

        void PushPage(Page page)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            if (stack.Contains(page)) throw new InvalidOperationException("Page must not already be in the navigation stack");
            stack.Add(page);
            page.OwnNavigation = navigation;
            AddLogicalChild(page);
        }

        // As on a phone, a push or pop happens after the call returns (the platform animates it on the main
        // thread); calls made in a row run in their order.
        internal static Task<T> Later<T>(Func<T> operation)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            MainLoop.Post(() =>
            {
                try { done.SetResult(operation()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        internal Task PushAsyncInner(Page page) => Later(() => Push(page));
        internal Task<Page> PopAsyncInner() => Later(Pop);
        internal Task PopToRootAsyncInner() => Later(PopToRoot);

        bool Push(Page page)
        {
            var previous = CurrentPage;
            if (HasAppeared) previous?.SendDisappearing();
            PushPage(page);
            if (HasAppeared) page.SendAppearing();
            Pushed?.Invoke(this, new NavigationEventArgs(page));
            return true;
        }

        Page Pop()
        {
            if (stack.Count <= 1) return null;
            var page = stack[stack.Count - 1];
            if (HasAppeared) page.SendDisappearing();
            stack.RemoveAt(stack.Count - 1);
            RemoveLogicalChild(page);
            page.OwnNavigation = null;
            if (HasAppeared) CurrentPage.SendAppearing();
            Popped?.Invoke(this, new NavigationEventArgs(page));
            return page;
        }

        bool PopToRoot()
        {
            if (stack.Count <= 1) return false;
            var top = CurrentPage;
            if (HasAppeared) top.SendDisappearing();
            foreach (var page in stack.Skip(1).ToList())
            {
                stack.Remove(page);
                RemoveLogicalChild(page);
                page.OwnNavigation = null;
            }
            if (HasAppeared) CurrentPage.SendAppearing();
            // Handlers get a plain NavigationEventArgs with the root page here, while
            // Xamarin.Forms passes a PoppedToRootEventArgs that also lists the popped pages.
            PoppedToRoot?.Invoke(this, new NavigationEventArgs(RootPage));
            return true;
        }

        internal void InsertPageBeforeInner(Page page, Page before)
        {
            int index = stack.IndexOf(before);
            if (index < 0) throw new ArgumentException("before must be a child of the NavigationPage", nameof(before));
            // This stub inserts the page as given, while Xamarin.Forms throws for a null page or
            // one already on the stack.
            stack.Insert(index, page);
            page.OwnNavigation = navigation;
            AddLogicalChild(page);
        }

        internal void RemovePageInner(Page page)
        {
            // Removing the only page falls into a pop that does nothing here, while Xamarin.Forms
            // throws InvalidOperationException when the page to remove is both root and current.
            if (page == CurrentPage) { PopAsyncInner(); return; }
            if (!stack.Remove(page)) throw new ArgumentException("Page to remove must be contained on this Navigation Page");
            RemoveLogicalChild(page);
            page.OwnNavigation = null;
        }

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage != null && CurrentPage.SendBackButtonPressed()) return true;
            if (StackDepth > 1)
            {
                PopAsyncInner();
                return true;
            }
            return base.OnBackButtonPressed();
        }

        public Task PushAsync(Page page) => PushAsyncInner(page);
        /// <summary>
        /// The animated flag is ignored here and in every overload that takes it, while
        /// Xamarin.Forms passes it to the platform to decide whether the change is animated.
        /// </summary>
        public Task PushAsync(Page page, bool animated) => PushAsyncInner(page);
        public Task<Page> PopAsync() => PopAsyncInner();
        public Task<Page> PopAsync(bool animated) => PopAsyncInner();
        public Task PopToRootAsync() => PopToRootAsyncInner();
        public Task PopToRootAsync(bool animated) => PopToRootAsyncInner();
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page) { Page = page; }
        public Page Page { get; }
    }

    // Page.Navigation: stack operations go to the NavigationPage that holds the page, modal ones to the application.
    sealed class NavigationProxy : INavigation
    {
        readonly NavigationPage owner;
        readonly Application app;
        readonly List<Page> modals;

        public NavigationProxy(NavigationPage owner) { this.owner = owner; }
        public NavigationProxy(Application app) { this.app = app; modals = new List<Page>(); }

        Application App => app ?? Application.Current;
        List<Page> Modals => App.NavigationProxy.modals;

        NavigationPage Owner => owner ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

        public IReadOnlyList<Page> NavigationStack => owner != null ? owner.Stack : (IReadOnlyList<Page>)Array.Empty<Page>();
        public IReadOnlyList<Page> ModalStack => Modals.ToList();

        public Task PushAsync(Page page) => Owner.PushAsyncInner(page);
        public Task PushAsync(Page page, bool animated) => Owner.PushAsyncInner(page);
        public Task<Page> PopAsync() => Owner.PopAsyncInner();
        public Task<Page> PopAsync(bool animated) => Owner.PopAsyncInner();
        public Task PopToRootAsync() => Owner.PopToRootAsyncInner();
        public Task PopToRootAsync(bool animated) => Owner.PopToRootAsyncInner();
        public void InsertPageBefore(Page page, Page before) => Owner.InsertPageBeforeInner(page, before);
        public void RemovePage(Page page) => Owner.RemovePageInner(page);

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        public Task PushModalAsync(Page page, bool animated) => NavigationPage.Later(() => PushModal(page));

        bool PushModal(Page page)
        {
            var app = App;
            var below = Modals.LastOrDefault() ?? app.MainPage;
            if (app.IsShown) below?.SendDisappearing();
            Modals.Add(page);
            page.Parent = app;
            if (app.IsShown) page.SendAppearing();
            ModalPushed?.Invoke(this, new ModalEventArgs(page));
            return true;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated) => NavigationPage.Later(PopModal);

        Page PopModal()
        {
            var app = App;
            if (Modals.Count == 0) throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
            var page = Modals[Modals.Count - 1];
            if (app.IsShown) page.SendDisappearing();
            Modals.RemoveAt(Modals.Count - 1);
            page.Parent = null;
            if (app.IsShown) (Modals.LastOrDefault() ?? app.MainPage)?.SendAppearing();
            ModalPopped?.Invoke(this, new ModalEventArgs(page));
            return page;
        }

        internal static event EventHandler<ModalEventArgs> ModalPushed;
        internal static event EventHandler<ModalEventArgs> ModalPopped;
    }

    public class ModalEventArgs : EventArgs
    {
        public ModalEventArgs(Page modal) { Modal = modal; }
        public Page Modal { get; }
    }

    public enum ToolbarItemOrder { Default, Primary, Secondary }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem), null);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuItem), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(MenuItem), null);
        public static readonly BindableProperty IsDestructiveProperty = BindableProperty.Create(nameof(IsDestructive), typeof(bool), typeof(MenuItem), false);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem), null);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(MenuItem), true);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public bool IsDestructive { get => (bool)GetValue(IsDestructiveProperty); set => SetValue(IsDestructiveProperty, value); }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }

        public event EventHandler Clicked;

        protected virtual void OnClicked() => Clicked?.Invoke(this, EventArgs.Empty);

        // The platform's tap on the item.
        internal void Activate()
        {
            if (!IsEnabled || Command?.CanExecute(CommandParameter) == false) return;
            Command?.Execute(CommandParameter);
            OnClicked();
        }
    }

    public class ToolbarItem : MenuItem
    {
        public ToolbarItem() { }
        public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
        {
            Text = name;
            if (!string.IsNullOrEmpty(icon)) IconImageSource = icon;
            Order = order;
            Priority = priority;
            if (activated != null) Clicked += (s, e) => activated();
        }

        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
    }
}

namespace Xamarin.Forms.Internals
{
    public class AlertArguments
    {
        public AlertArguments(string title, string message, string accept, string cancel)
        {
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
            Result = new TaskCompletionSource<bool>();
        }

        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }
        public TaskCompletionSource<bool> Result { get; }
        public void SetResult(bool result) => Result.TrySetResult(result);
    }
}
