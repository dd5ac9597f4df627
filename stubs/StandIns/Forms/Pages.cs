// Stand-in for Xamarin.Forms (not the real library): pages, the application and its modal stack.
// Alerts and action sheets are answered by the phone user (see stubs/StandIns/Phone).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Phone;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        Task PushModalAsync(Page page);
        Task<Page> PopModalAsync();
    }

    public class Page : VisualElement
    {
        public string Title { get; set; }
        public IList<ToolbarItem> ToolbarItems { get; }
        public INavigation Navigation => ModalNavigation.Instance;

        public Page() { ToolbarItems = new ElementCollection<ToolbarItem>(this); }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;

        internal virtual void SendAppearing() => OnAppearing();
        internal virtual void SendDisappearing() => OnDisappearing();
        internal virtual bool SendBackButtonPressed() => OnBackButtonPressed();

        public Task DisplayAlert(string title, string message, string cancel) => Dialogs.Open(title, message, cancel, null);

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
            => await Dialogs.Open(title, message, cancel, null, accept) == accept;

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
            => Dialogs.Open(title, null, cancel, destruction, buttons);

        internal override IEnumerable<Element> ScreenChildren => ToolbarItems.ToList();
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        View content;
        public View Content { get => content; set { content = value; if (value != null) value.Parent = this; } }
        internal override IEnumerable<Element> ScreenChildren =>
            content == null ? base.ScreenChildren : base.ScreenChildren.Append(content);
    }

    public class NavigationPage : Page
    {
        static readonly BindableProperty HasNavigationBarProperty =
            BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);

        public NavigationPage(Page root) { CurrentPage = root; root.Parent = this; }

        public Page CurrentPage { get; }
        public Color BarBackgroundColor { get; set; }

        /// <summary>
        /// The flag is only stored and nothing here reads it, unlike Xamarin.Forms, where false
        /// hides that page's navigation bar.
        /// </summary>
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);

        internal override void SendAppearing() { OnAppearing(); CurrentPage.SendAppearing(); }
        internal override void SendDisappearing() { CurrentPage.SendDisappearing(); OnDisappearing(); }
        internal override bool SendBackButtonPressed() => CurrentPage.SendBackButtonPressed() || OnBackButtonPressed();
    }

    public class ResourceDictionary : Dictionary<string, object> { }

    public class Application : Element
    {
        Page mainPage;
        internal readonly List<Page> ModalStack = new List<Page>();

        public Application() { Current = this; }

        public static Application Current { get; set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        /// <summary>Setting it replaces the whole navigation; the new page appears once the main loop runs.</summary>
        public Page MainPage
        {
            get => mainPage;
            set
            {
                ModalStack.Clear();
                mainPage = value;
                // A null page throws NullReferenceException here after the modal stack has already
                // been cleared, whereas Xamarin.Forms checks for null first and throws
                // ArgumentNullException.
                value.Parent = this;
                Device.BeginInvokeOnMainThread(() => { if (mainPage == value && ModalStack.Count == 0) value.SendAppearing(); });
            }
        }

        /// <summary>The page on top: the last modal page, else the main page.</summary>
        internal Page TopPage => ModalStack.Count > 0 ? ModalStack[ModalStack.Count - 1] : mainPage;

        public void SendOnAppLinkRequestReceived(Uri uri) => OnAppLinkRequestReceived(uri);
        protected virtual void OnAppLinkRequestReceived(Uri uri) { }
    }

    sealed class ModalNavigation : INavigation
    {
        public static readonly ModalNavigation Instance = new ModalNavigation();

        public Task PushModalAsync(Page page)
        {
            var app = Application.Current;
            Page hidden = app.TopPage;
            app.ModalStack.Add(page);
            page.Parent = app;
            hidden?.SendDisappearing();
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            var app = Application.Current;
            if (app.ModalStack.Count == 0)
                return Task.FromException<Page>(new InvalidOperationException("PopModalAsync must not be called when there is no modal page"));
            Page page = app.ModalStack[app.ModalStack.Count - 1];
            app.ModalStack.RemoveAt(app.ModalStack.Count - 1);
            page.SendDisappearing();
            app.TopPage?.SendAppearing();
            return Task.FromResult(page);
        }
    }
}
