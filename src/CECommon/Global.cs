using System;

namespace CECommon
{
    /// <summary>
    /// Base addresses of the back end, set by the program that uses the library.
    /// </summary>
    public static class Global
    {
        public static Uri PortalBaseUrl { get; set; }

        public static Uri ApiBaseUrl { get; set; }
    }
}
