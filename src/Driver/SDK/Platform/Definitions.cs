namespace SOLNOTEC.SDK.Platform
{
    public static class Definitions
    {
        public enum DeviceUxCategory
        {
            None,
            Sensor,
            Light,
            Outlet
        }
    }

    //  ids of the values a driver saves through the host

    public static class SDKValueID
    {
        public const string LinkKeys = "LinkKeys";
    }
}
