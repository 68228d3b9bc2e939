// Stand-in for the page hosting of Xamarin.Forms' Android platform: it shows the top page (sending
// Appearing and Disappearing as pages come and go), lays it out at the screen size, gives each
// element a native view with its effects attached, handles the back key and shows DisplayAlert.
// Modal pushes and pops complete after a transition, as on Android.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Page = Xamarin.Forms.Page;
using View = Android.Views.View;
using AlertArguments = Xamarin.Forms.Internals.AlertArguments;

namespace StandIn
{
    public static class Renderer
    {
        static Application app;
        static Page shown;
        static bool layoutPosted;
        static readonly List<Page> modals = new List<Page>();
        static readonly HashSet<Page> realized = new HashSet<Page>();
        static readonly ConditionalWeakTable<VisualElement, View> views = new ConditionalWeakTable<VisualElement, View>();

        /// <summary>The native view the renderer gave an element, or null.</summary>
        public static View NativeView(VisualElement element)
        {
            return views.TryGetValue(element, out View view) ? view : null;
        }

        /// <summary>The page on screen: the top modal page, else the main page.</summary>
        public static Page TopPage
        {
            get
            {
                lock (modals)
                    return modals.Count > 0 ? modals[modals.Count - 1] : app?.MainPage;
            }
        }

        /// <summary>Lays the shown page out at the screen size again (landscape swaps the sides).</summary>
        public static void Layout()
        {
            if (app != null)
                Host.Run(DoLayout);
        }

        /// <summary>LoadApplication: the application's modal navigation goes through the platform from now on.</summary>
        internal static void Start(Application application)
        {
            app = application;
            app.NavigationProxy.Inner = new Platform();
            app.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    shown?.SendDisappearing();
                    Show();
                }
            };
            MessagingCenter.Subscribe<Page, AlertArguments>(app, Page.AlertSignalName, (page, args) => ShowAlert(args));
            Show();
        }

        /// <summary>The back key: the top page may handle it; else the top modal page is popped.</summary>
        internal static bool BackPressed()
        {
            Page top = TopPage;
            if (top == null)
                return false;
            if (top.SendBackButtonPressed())
                return true;
            if (top == app.MainPage)
                return false;
            top.Navigation.PopModalAsync();
            return true;
        }

        /// <summary>Shows the top page: native views, layout, then Appearing.</summary>
        static void Show()
        {
            Page top = TopPage;
            // Pages that left the stack lose their native views, which detaches their effects.
            foreach (Page page in realized.ToList())
                if (page != app.MainPage && !modals.Contains(page))
                    Release(page);
            shown = top;
            if (top == null)
                return;
            if (realized.Add(top))
            {
                top.DescendantAdded += OnDescendantAdded;
                Realize(top);
                foreach (Element element in top.Descendants())
                    Realize(element);
            }
            DoLayout();
            top.SendAppearing();
        }

        /// <summary>
        /// Modal navigation as Android's platform does it: the page that leaves gets Disappearing at
        /// once; the push or pop completes (and the new top page gets Appearing) after the
        /// transition, here on the main loop's next turn.
        /// </summary>
        class Platform : INavigation
        {
            public IReadOnlyList<Page> ModalStack
            {
                get { lock (modals) return modals.ToList(); }
            }

            public IReadOnlyList<Page> NavigationStack => new List<Page>();

            public Task PushModalAsync(Page modal)
            {
                return PushModalAsync(modal, true);
            }

            public Task PushModalAsync(Page modal, bool animated)
            {
                TopPage?.SendDisappearing();
                lock (modals)
                    modals.Add(modal);
                var done = new TaskCompletionSource<object>();
                Host.Post(() =>
                {
                    if (TopPage == modal)
                        Show();
                    done.SetResult(null);
                });
                return done.Task;
            }

            public Task<Page> PopModalAsync()
            {
                return PopModalAsync(true);
            }

            public Task<Page> PopModalAsync(bool animated)
            {
                Page modal;
                lock (modals)
                {
                    if (modals.Count == 0)
                        throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
                    modal = modals[modals.Count - 1];
                    modals.RemoveAt(modals.Count - 1);
                }
                modal.SendDisappearing();
                var done = new TaskCompletionSource<Page>();
                Host.Post(() =>
                {
                    Show();
                    done.SetResult(modal);
                });
                return done.Task;
            }

            public void InsertPageBefore(Page page, Page before)
            {
                throw NotGlobal(nameof(InsertPageBefore));
            }

            public Task<Page> PopAsync()
            {
                throw NotGlobal(nameof(PopAsync));
            }

            public Task<Page> PopAsync(bool animated)
            {
                throw NotGlobal(nameof(PopAsync));
            }

            public Task PopToRootAsync()
            {
                throw NotGlobal(nameof(PopToRootAsync));
            }

            public Task PopToRootAsync(bool animated)
            {
                throw NotGlobal(nameof(PopToRootAsync));
            }

            public Task PushAsync(Page page)
            {
                throw NotGlobal(nameof(PushAsync));
            }

            public Task PushAsync(Page page, bool animated)
            {
                throw NotGlobal(nameof(PushAsync));
            }

            public void RemovePage(Page page)
            {
                throw NotGlobal(nameof(RemovePage));
            }

            static Exception NotGlobal(string name)
            {
                return new InvalidOperationException(name + " is not supported globally on Android, please use a NavigationPage.");
            }
        }

        static void OnDescendantAdded(object sender, ElementEventArgs e)
        {
            Realize(e.Element);
            if (layoutPosted)
                return;
            layoutPosted = true;
            Host.Post(() =>
            {
                layoutPosted = false;
                DoLayout();
            });
        }

        /// <summary>Gives the element a native view (a Button gets a Button) and attaches its effects to it.</summary>
        static void Realize(Element element)
        {
            if (!(element is VisualElement visual) || views.TryGetValue(visual, out _))
                return;
            var context = Forms.Context;
            View view = visual is Button ? new Android.Widget.Button(context)
                : visual is Label ? new Android.Widget.TextView(context)
                : visual is Layout ? new ViewGroup(context)
                : new View(context);
            views.Add(visual, view);
            visual.IsPlatformEnabled = true;
            visual.EffectControlProvider = new EffectProvider(view, new ViewGroup(context));
        }

        static void Release(Page page)
        {
            realized.Remove(page);
            page.DescendantAdded -= OnDescendantAdded;
            foreach (VisualElement visual in new Element[] { page }.Concat(page.Descendants()).OfType<VisualElement>())
            {
                visual.EffectControlProvider = null;
                views.Remove(visual);
            }
        }

        static void DoLayout()
        {
            Page top = shown;
            if (top == null)
                return;
            double width = Host.WidthPixels / Host.Density;
            double height = Host.HeightPixels / Host.Density;
            if (Host.Landscape)
                (width, height) = (height, width);
            top.Layout(new Rectangle(0, 0, width, height));
            top.ForceLayout();
            foreach (Layout layout in top.Descendants().OfType<Layout>())
                layout.ForceLayout();
        }

        /// <summary>Page.DisplayAlert: a dialog with Accept then Cancel; Accept answers true.</summary>
        static void ShowAlert(AlertArguments args)
        {
            Host.ShowDialog(new Dialog
            {
                Title = args.Title,
                Message = args.Message,
                Choices = new[] { args.Accept, args.Cancel }.Where(c => c != null).ToArray(),
                OnAnswer = i => args.SetResult(args.Accept != null && i == 0),
            });
        }

        /// <summary>Attaches platform effects with the element's native view as Control.</summary>
        class EffectProvider : IEffectControlProvider
        {
            readonly View control;
            readonly ViewGroup container;

            public EffectProvider(View control, ViewGroup container)
            {
                this.control = control;
                this.container = container;
            }

            public void RegisterEffect(Effect effect)
            {
                if (effect is PlatformEffect platformEffect)
                {
                    platformEffect.SetContainer(container);
                    platformEffect.SetControl(control);
                }
            }
        }
    }
}
