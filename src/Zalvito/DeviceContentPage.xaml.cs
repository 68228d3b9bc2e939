/*
 * A Grid-based view that binds to itself and exposes device image paths, arrow visibility and a
 * localized caption as change-notifying properties. Taps on the left or right arrow raise the
 * matching C# event and then broadcast DEVICE_CONTENT_PAGE_CHANGED through MessagingCenter.
 * Tapping the selection opens one of two connect pages modally, chosen by ShowRightArrow.
 * Language-change messages from two pages make the caption re-read its resource.
 */
using System;

using Xamarin.Forms;

namespace Zalvito
{
    public partial class DeviceContentPage : Grid
    {
        /// <summary>
        /// Message key that both arrow handlers send with this view as sender, so subscribers
        /// register on DeviceContentPage with this key.
        /// </summary>
        public const string DEVICE_CONTENT_PAGE_CHANGED = "DeviceContentPageChange";
        /// <summary>
        /// The default TwoWay mode lets a binding on ImgSource write changes back to its source
        /// without naming a mode.
        /// </summary>
        public static readonly BindableProperty ImgSourceProperty = BindableProperty.Create(nameof(ImgSource), typeof(string), typeof(DeviceContentPage), default(string),
                                                                      defaultBindingMode: BindingMode.TwoWay);

        public event EventHandler<EventArgs> OnClickSelectedDevice;
        public event EventHandler<EventArgs> OnClickLeftArrowPage;
        public event EventHandler<EventArgs> OnClickRightArrowPage;

        public string ImgSource
        {
            get => (string)GetValue(ImgSourceProperty);
            set
            {
                SetValue(ImgSourceProperty, value);
                OnPropertyChanged(nameof(ImgSource));
            }
        }

        string deviceModelImg;
        public string DeviceModelImg
        {
            get => this.deviceModelImg;
            set 
            {
                // Notification fires only when the value actually differs, so assigning the same
                // path again triggers no binding refresh; the other backing-field properties below
                // follow the same pattern.
                if (value != this.deviceModelImg)
                {
                    this.deviceModelImg = value;
                    OnPropertyChanged(nameof(DeviceModelImg));
                }
            }
        }

        string leftIndicateImg;
        public string LeftIndicateImg
        {
            get => this.leftIndicateImg;
            set
            {
                if (value != this.leftIndicateImg)
                {
                    this.leftIndicateImg = value;
                    OnPropertyChanged(nameof(LeftIndicateImg));
                }
            }
        }

        string rightIndicateImg;
        public string RightIndicateImg
        {
            get => this.rightIndicateImg;
            set
            {
                if (value != this.rightIndicateImg)
                {
                    this.rightIndicateImg = value;
                    OnPropertyChanged(nameof(RightIndicateImg));
                }
            }
        }

        bool showLeftArrow;
        public bool ShowLeftArrow
        {
            get => this.showLeftArrow;
            set
            {
                if (value != this.showLeftArrow)
                {
                    this.showLeftArrow = value;
                    OnPropertyChanged(nameof(ShowLeftArrow));
                
                }
            }
        }

        bool showRightArrow;
        public bool ShowRightArrow
        {
            get => this.showRightArrow;
            set
            {
                if (value != this.showRightArrow)
                {
                    this.showRightArrow = value;
                    OnPropertyChanged(nameof(ShowRightArrow));

                }
            }
        }

        /// <summary>
        /// There is no backing field: each get reads AppResources, so raising PropertyChanged for
        /// it makes bound labels fetch text in the current language.
        /// </summary>
        public string ChooseDevice
        {
            get => AppResources.ChooseDevice;
        }

        public DeviceContentPage()
        {
            InitializeComponent();

            // XAML bindings in this view then resolve against its own properties rather than an
            // inherited context.
            BindingContext = this;

            // 语言已经更改的时候调用
            MessagingCenter.Subscribe<SelectLanguagePage>
                                        (this, SelectLanguagePage.LanguageChanged, (sender) =>
                                        {
                                            OnPropertyChanged(nameof(ChooseDevice));
                                        });
            // SettingsPage switches the language too, while this page is open below it.
            MessagingCenter.Subscribe<SettingsPage>(this, SettingsPage.LanguageChanged, (sender) => OnPropertyChanged(nameof(ChooseDevice)));
        }

        /// <summary>
        /// When ShowRightArrow is true, ConnectPage83 is pushed, otherwise ConnectPage; the push is
        /// not awaited, so this handler returns before navigation finishes.
        /// </summary>
        void OnClickSelected(object sender, System.EventArgs e)
        {
            if (ShowRightArrow)
                Navigation.PushModalAsync(new ConnectPage83());
            else Navigation.PushModalAsync(new ConnectPage());
        }

        /// <summary>
        /// Event subscribers run first, then MessagingCenter listeners, both synchronously on this
        /// call.
        /// </summary>
        void OnClickLeftArrow(object sender, EventArgs e)
        {
            OnClickLeftArrowPage?.Invoke(this, e);
            MessagingCenter.Send(this, DEVICE_CONTENT_PAGE_CHANGED);
        }

        /// <summary>
        /// Sends the same key as the left arrow, so the message alone does not tell listeners which
        /// direction was tapped.
        /// </summary>
        void OnClickRightArrow(object sender, EventArgs e)
        {
            OnClickRightArrowPage?.Invoke(this, e);
            MessagingCenter.Send(this, DEVICE_CONTENT_PAGE_CHANGED);
        }
    }
}
