namespace NivalisPhone
{
    /// <summary>
    /// What other plug-ins may set on the phone. VenueBanner, when not empty, shows as a red bar at
    /// the top of the VENUES app.
    /// </summary>
    public static class PhoneApi
    {
        public static string VenueBanner { get; set; }
    }
}
