namespace LanmeLio.Kit
{
    internal static class AppInfo
    {
        /// <summary>Window titles, message boxes and the log folder use this name.</summary>
        public const string ProductName = "Power Planner";
    }
}
