/*
 * Builds the settings page's whole view tree in code: four shared styles, a header, and a
 * scrolling list of rows for three toggles, device model, two language rows and factory reset.
 * Most label texts come from bindings on the page's binding context, and tap gestures route to
 * handlers of this partial class. Each toggle is an on/off image pair, with only the off image
 * visible at first.
 */
using System;
using Xamarin.Forms;

namespace Zalvito
{
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Each On/Off pair sits side by side in one row.
        /// </summary>
        private Image SmartSwitchOn;
        private Image SmartSwitchOff;
        private Image QuickCommunicationOn;
        private Image QuickCommunicationOff;
        private Image FlightModeOff;
        private Image FlightModeOn;
        /// <summary>
        /// Unlike most labels here, these two get fixed text instead of a binding.
        /// </summary>
        private Label selectLabel;
        private Label languageLabel;

        private void InitializeComponent()
        {
            var titleTextStyle = new Style(typeof(Label));
            titleTextStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            titleTextStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 16d });
            titleTextStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#CBC9CE") });

            var tipTextStyle = new Style(typeof(Label));
            tipTextStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            tipTextStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, -3, 0, 0) });
            tipTextStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 10d });
            tipTextStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#8E8C93") });

            var lineStyle = new Style(typeof(BoxView));
            lineStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 0.5 });
            lineStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(12, 0, 12, 0) });
            lineStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#55787878") });

            var switchStyle = new Style(typeof(Image));
            switchStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 45d });
            switchStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 20d });
            switchStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.EndAndExpand });
            switchStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.CenterAndExpand });
            switchStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(16, 0, 0, 0) });

            Resources = new ResourceDictionary
            {
                { "TitleTextStyle", titleTextStyle },
                { "TipTextStyle", tipTextStyle },
                { "LineStyle", lineStyle },
                { "SwitchStyle", switchStyle }
            };

            BackgroundColor = Color.FromHex("#29272E");
            Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 20, 0, 0) : new Thickness(0);

            // Header
            var backButton = new Button
            {
                Image = "back.png",
                WidthRequest = 48,
                BackgroundColor = Color.Transparent
            };
            AbsoluteLayout.SetLayoutBounds(backButton, new Rectangle(0, 0.5, -1, -1));
            AbsoluteLayout.SetLayoutFlags(backButton, AbsoluteLayoutFlags.PositionProportional);
            backButton.Clicked += OnClickBack;

            var headerLabel = new Label
            {
                FontSize = 16,
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center
            };
            headerLabel.SetBinding(Label.TextProperty, "Settings");
            AbsoluteLayout.SetLayoutBounds(headerLabel, new Rectangle(0.5, 0.5, -1, -1));
            AbsoluteLayout.SetLayoutFlags(headerLabel, AbsoluteLayoutFlags.PositionProportional);

            var header = new AbsoluteLayout
            {
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#262424")
            };
            header.Children.Add(backButton);
            header.Children.Add(headerLabel);

            // Smart play/pause
            SmartSwitchOn = CreateSwitchImage("switch_on.png", false, switchStyle);
            SmartSwitchOff = CreateSwitchImage("switch_off.png", true, switchStyle);
            var smartRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(18, 4, 12, 16)
            };
            smartRow.Children.Add(new Image { Source = "setting_smart.png" });
            smartRow.Children.Add(CreateTextBlock("SmartPlayPause", "SmartPlayPauseTip", LayoutOptions.CenterAndExpand, titleTextStyle, tipTextStyle));
            smartRow.Children.Add(SmartSwitchOn);
            smartRow.Children.Add(SmartSwitchOff);

            // Transparency mode
            QuickCommunicationOn = CreateSwitchImage("switch_on.png", false, switchStyle);
            QuickCommunicationOff = CreateSwitchImage("switch_off.png", true, switchStyle);
            var transparencyRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(20, 12, 12, 16)
            };
            transparencyRow.Children.Add(new Image { Source = "setting_transparent.png" });
            transparencyRow.Children.Add(CreateTextBlock("TransparencyMode", "TransparencyModeTip", LayoutOptions.CenterAndExpand, titleTextStyle, tipTextStyle));
            transparencyRow.Children.Add(QuickCommunicationOn);
            transparencyRow.Children.Add(QuickCommunicationOff);

            // Airplane mode
            FlightModeOff = CreateSwitchImage("switch_off.png", true, switchStyle);
            FlightModeOn = CreateSwitchImage("switch_on.png", false, switchStyle);
            var flightRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(18, 12, 12, 16)
            };
            flightRow.Children.Add(new Image { Source = "setting_flight_mode.png" });
            flightRow.Children.Add(CreateTextBlock("AirplaneMode", "AirplaneModeTip", LayoutOptions.Center, titleTextStyle, tipTextStyle));
            flightRow.Children.Add(FlightModeOff);
            flightRow.Children.Add(FlightModeOn);

            // System settings
            var sysSettingLabel = new Label
            {
                Style = titleTextStyle,
                Margin = new Thickness(20, 12, 0, 0)
            };
            sysSettingLabel.SetBinding(Label.TextProperty, "SysSetting");

            var modelTitle = new Label
            {
                Style = titleTextStyle,
                Margin = new Thickness(16, 0, 0, 0),
                FontSize = 14
            };
            modelTitle.SetBinding(Label.TextProperty, "DeviceModel");
            var modelValue = new Label
            {
                Style = tipTextStyle,
                FontSize = 12,
                Margin = new Thickness(0, 0, 16, 0),
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Text = "Mu-6"
            };
            var modelRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(24, 12, 16, 18)
            };
            AddTap(modelRow, OnClickModel);
            modelRow.Children.Add(new Image { Source = "setting_zalvito.png" });
            modelRow.Children.Add(modelTitle);
            modelRow.Children.Add(modelValue);

            // Language
            var languageTitle = new Label { Style = titleTextStyle, FontSize = 14 };
            languageTitle.SetBinding(Label.TextProperty, "SwitchLanguage");
            var languageTip = new Label { Style = tipTextStyle };
            languageTip.SetBinding(Label.TextProperty, "SwitchLanguageTip");
            var languageText = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(16, 0, 0, 0),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            languageText.Children.Add(languageTitle);
            languageText.Children.Add(languageTip);

            var currentLanguage = new Label
            {
                Style = tipTextStyle,
                FontSize = 12,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            currentLanguage.SetBinding(Label.TextProperty, "Language");
            var languageValue = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            languageValue.Children.Add(currentLanguage);
            languageValue.Children.Add(new Image { Source = "setting_go.png", VerticalOptions = LayoutOptions.CenterAndExpand });

            var languageRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(24, 12, 16, 18)
            };
            AddTap(languageRow, OnClickSwitchLanguage);
            languageRow.Children.Add(new Image { Source = "setting_language.png" });
            languageRow.Children.Add(languageText);
            languageRow.Children.Add(languageValue);

            // Japanese language selection
            selectLabel = new Label
            {
                Style = titleTextStyle,
                FontSize = 14,
                Text = "言語選択"
            };
            var japaneseText = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(38, 0, 0, 0),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            japaneseText.Children.Add(selectLabel);

            languageLabel = new Label
            {
                Style = tipTextStyle,
                FontSize = 12,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = "日本語"
            };
            var japaneseValue = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            japaneseValue.Children.Add(languageLabel);
            japaneseValue.Children.Add(new Image { Source = "setting_go.png", VerticalOptions = LayoutOptions.CenterAndExpand });

            var japaneseRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(24, 12, 16, 18)
            };
            AddTap(japaneseRow, OnClickSwitchLanguageJa);
            japaneseRow.Children.Add(japaneseText);
            japaneseRow.Children.Add(japaneseValue);

            // Factory reset
            var resetTitle = new Label { Style = titleTextStyle, FontSize = 14 };
            resetTitle.SetBinding(Label.TextProperty, "DeviceReset");
            var resetTip = new Label { Style = tipTextStyle };
            resetTip.SetBinding(Label.TextProperty, "DeviceResetTip");
            var resetText = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(16, 0, 0, 0),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            resetText.Children.Add(resetTitle);
            resetText.Children.Add(resetTip);

            var resetRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(24, 12, 16, 18)
            };
            AddTap(resetRow, OnClickFactoryReset);
            resetRow.Children.Add(new Image { Source = "setting_reset.png" });
            resetRow.Children.Add(resetText);
            resetRow.Children.Add(new Image { Source = "setting_go.png", HorizontalOptions = LayoutOptions.EndAndExpand });

            var list = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical
            };
            list.Children.Add(smartRow);
            list.Children.Add(new BoxView { Style = lineStyle });
            list.Children.Add(transparencyRow);
            list.Children.Add(new BoxView { Style = lineStyle });
            list.Children.Add(flightRow);
            list.Children.Add(new BoxView { Style = lineStyle });
            list.Children.Add(sysSettingLabel);
            list.Children.Add(modelRow);
            list.Children.Add(new BoxView { Style = lineStyle });
            list.Children.Add(languageRow);
            list.Children.Add(japaneseRow);
            list.Children.Add(new BoxView { Style = lineStyle });
            list.Children.Add(resetRow);

            var scroll = new ScrollView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = list
            };

            var root = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical
            };
            root.Children.Add(new Image
            {
                HeightRequest = 40,
                Source = "title_logo.png",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center
            });
            root.Children.Add(header);
            root.Children.Add(scroll);

            Content = root;
        }

        private Image CreateSwitchImage(string source, bool visible, Style style)
        {
            var image = new Image
            {
                IsVisible = visible,
                Source = source,
                Style = style
            };
            // Both images of every pair share OnClickSwitch, so the sender is what tells them
            // apart.
            AddTap(image, OnClickSwitch);
            return image;
        }

        private static StackLayout CreateTextBlock(string titlePath, string tipPath, LayoutOptions verticalOptions, Style titleStyle, Style tipStyle)
        {
            var title = new Label { Style = titleStyle };
            title.SetBinding(Label.TextProperty, titlePath);
            var tip = new Label { Style = tipStyle };
            tip.SetBinding(Label.TextProperty, tipPath);

            var block = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(16, 0, 0, 0),
                VerticalOptions = verticalOptions
            };
            block.Children.Add(title);
            block.Children.Add(tip);
            return block;
        }

        private static void AddTap(View view, EventHandler handler)
        {
            // A single tap fires the handler.
            var tap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tap.Tapped += handler;
            view.GestureRecognizers.Add(tap);
        }
    }
}
