namespace Zalvito
{
    /// <summary>
    /// Values of AppResources.AppLanguage that the welcome and settings pages pick from.
    /// </summary>
    public static class DefaultLanguage
    {
        public const int ENGLISH = 0;
        public const int CHINA = 1;
        public const int JAPANESE = 2;
    }

    /// <summary>
    /// The Chinese values of AppResources.AppLanguage.
    /// </summary>
    public static class AppLanguage
    {
        public const int zh_CN = 1;
        public const int zh_TW = 3;
    }

    /// <summary>
    /// Right-to-left languages; AppResources offers none of them, so their values lie outside 0-6.
    /// </summary>
    public static class LanguageEnum
    {
        public const int ar = 7;
        public const int fa = 8;
    }
}
