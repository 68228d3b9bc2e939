// Stand-in for Acr.UserDialogs: toasts go to the host's toasts, confirms and the loading overlay
// become the host's dialogs.
using System;
using System.Collections.Generic;
using Android.App;

namespace Acr.UserDialogs
{
    public class ToastConfig
    {
        public string Message { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(2.5);
        public System.Drawing.Color? MessageTextColor { get; set; }
        public System.Drawing.Color? BackgroundColor { get; set; }

        public ToastConfig(string message)
        {
            Message = message;
        }

        public ToastConfig SetDuration(int millis)
        {
            Duration = TimeSpan.FromMilliseconds(millis);
            return this;
        }

        public ToastConfig SetMessageTextColor(System.Drawing.Color color)
        {
            MessageTextColor = color;
            return this;
        }

        public ToastConfig SetBackgroundColor(System.Drawing.Color color)
        {
            BackgroundColor = color;
            return this;
        }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        public Action<bool> OnAction { get; set; }

        public ConfirmConfig UseYesNo()
        {
            OkText = "Yes";
            CancelText = "No";
            return this;
        }

        public ConfirmConfig SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public ConfirmConfig SetMessage(string message)
        {
            Message = message;
            return this;
        }

        public ConfirmConfig SetOkText(string text)
        {
            OkText = text;
            return this;
        }

        public ConfirmConfig SetCancelText(string text)
        {
            CancelText = text;
            return this;
        }

        public ConfirmConfig SetAction(Action<bool> action)
        {
            OnAction = action;
            return this;
        }
    }

    public class UserDialogs
    {
        static UserDialogs instance;
        static readonly object loadingLock = new object();
        StandIn.Dialog loading;

        /// <summary>The activity the dialogs belong to.</summary>
        public Activity Activity { get; private set; }

        /// <summary>As in Acr.UserDialogs, Init must have run first.</summary>
        public static UserDialogs Instance
        {
            get
            {
                if (instance == null)
                    throw new ArgumentException("[Acr.UserDialogs] In android, you must call UserDialogs.Init(Activity) from your first activity");
                return instance;
            }
        }

        public static void Init(Activity activity)
        {
            instance = new UserDialogs { Activity = activity };
        }

        public void Toast(ToastConfig config)
        {
            // Only the message reaches the host in this stub, so the duration and colours set on
            // the config have no effect, unlike Acr.UserDialogs, which applies them to the toast
            // it shows.
            StandIn.Host.Toast(config.Message);
        }

        /// <summary>OK is choice 0 and answers true. As in Android's AlertDialog, a button with empty text is not shown.</summary>
        public void Confirm(ConfirmConfig config)
        {
            var choices = new List<string> { config.OkText };
            if (!string.IsNullOrEmpty(config.CancelText))
                choices.Add(config.CancelText);
            StandIn.Host.ShowDialog(new StandIn.Dialog
            {
                Title = config.Title,
                Message = config.Message,
                Choices = choices.ToArray(),
                OnAnswer = i => config.OnAction?.Invoke(i == 0)
            });
        }

        /// <summary>Shows a loading overlay without buttons; a new one replaces the one shown.</summary>
        public void ShowLoading(string title)
        {
            lock (loadingLock)
            {
                if (loading != null)
                    StandIn.Host.CloseDialog(loading);
                loading = new StandIn.Dialog { Title = title };
                StandIn.Host.ShowDialog(loading);
            }
        }

        public void HideLoading()
        {
            lock (loadingLock)
            {
                if (loading != null)
                    StandIn.Host.CloseDialog(loading);
                loading = null;
            }
        }
    }
}
