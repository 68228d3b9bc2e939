/*
 * Shows one Level's title, image, score and description, and passes an OK click on to listeners.
 * Setting CurLevel copies the level's fields into four string properties that raise change
 * notifications. The constructor makes the layout its own binding context, so its markup can read
 * those properties and the two localized resource strings. ClickedOkButton raises ClickBtnEvent
 * with the current level, which is null if none was assigned.
 */
using System;
using Zalvito.Data;
using Xamarin.Forms;

namespace Zalvito
{
    public partial class LevelView : AbsoluteLayout
    {
        private string title;

        /// <summary>
        /// Default image shown until a level is assigned.
        /// </summary>
        private string levelImg = "level_01.png";

        private string levelScore;

        private string levelDesc;

        public string TestResultStr
        {
            get { return AppResources.YourResult; }
        }
        public string ConfirmStr
        {
            get { return AppResources.LevelConfirm; }
        }

        public string Title
        {
            get{ return title; }
            set
            {
                // Notifies only on a real change, so bindings refresh only when the text differs.
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged("Title");
                }
            }
        }
        public string LevelImg
        {
            get { return levelImg; }
            set
            {
                if (levelImg != value)
                {
                    levelImg = value;
                    OnPropertyChanged("LevelImg");
                }
            }
        }
        public string LevelScore
        {
            get { return levelScore; }
            set
            {
                if (levelScore != value)
                {
                    levelScore = value;
                    OnPropertyChanged("LevelScore");
                }
            }
        }
        public string LevelDesc
        {
            get { return levelDesc; }
            set
            {
                if (levelDesc != value)
                {
                    levelDesc = value;
                    OnPropertyChanged("LevelDesc");
                }
            }
        }

        private Level curLevel;
        public Level CurLevel
        {
            get { return curLevel; }
            set
            {
                // Each field goes through its property setter so every bound element gets its own
                // notification; a level that compares equal to the current one changes nothing.
                if (curLevel != value)
                {
                    curLevel = value;
                    Title = curLevel.Title;
                    LevelImg = curLevel.Image;
                    LevelScore = curLevel.Score;
                    LevelDesc = curLevel.Desc;
                    OnPropertyChanged("CurLevel");
                }
            }
        }

        public event EventHandler<Level> ClickBtnEvent;

        public LevelView()
        {
            InitializeComponent();
            // Binding to itself lets the markup bind straight to these properties.
            BindingContext = this;
        }
        void ClickedOkButton(object sender, EventArgs e)
        {
            // The null-conditional skips raising the event when nobody has subscribed.
            ClickBtnEvent?.Invoke(this, CurLevel);
        }
    }
}
