/*
 * Keeps the app's version, display name and author details as compile-time constants; DisplayName
 * and ShortVersion are separate literals, so changing Version means editing both by hand.
 */
namespace DeviceBattery
{
    // 统一维护的应用信息常量。
    internal static class AppInfo
    {
        // 当前版本号（仅版本数字）
        public const string Version = "1.0";
        // 完整显示名称
        public const string DisplayName = "设备电量 v1.0";
        // 短版本号
        public const string ShortVersion = "v1.0";

        public const string Author = "Sample Author";
        public const string Contact = "contact@mail.example";
        public const string HomePage = "https://homepage.example/author";
        public const string HomePageShort = "homepage.example/author";
    }
}
