namespace FFXIVMarketSenseLib.Options
{
    using System;

    /// <summary>
    /// Settings for reaching the remote API.
    /// </summary>
    public class ApiAccessOptions
    {
        /// <summary>This is the URI of the server providing access to the API.</summary>
        public Uri Uri { get; set; }
    }
}
