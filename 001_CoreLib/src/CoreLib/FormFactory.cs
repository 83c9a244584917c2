using System;

namespace CoreLib
{
    /// <summary>
    /// Default FunctionManager used until FormFactory.RemoveAspect supplies another; every string
    /// property returns the same fixed text.
    /// </summary>
    public class PageLoader : FunctionManager
    {
        /// <summary>
        /// The timestamp is taken once, when this instance is constructed.
        /// </summary>
        ActivatorQueue _networkTable = new ActivatorQueue(
            @"ABOUT_INFO", @"Example Vendor", DateTime.UtcNow );

        public PageLoader()
        { }

        /// <summary>
        /// The setter replaces the instance created at construction for every later reader.
        /// </summary>
        public ActivatorQueue AboutInfo
        {
            get
            { return _networkTable; }
            set
            { _networkTable = value; }
        }

        public string AppDataFolder
        {
            get{ return @"ABOUT_INFO"; }
        }

        public string JoinDisk
        {
            get{ return @"ABOUT_INFO"; }
        }

        public Seldevel.Common.ProductOS ProductOS
        {
            get{ return Seldevel.Common.ProductOS.NotSpecified; }
        }

        public string RemoveAspect
        {
            get{ return @"ABOUT_INFO"; }
        }

        public string Allocate
        {
            get{ return @"ABOUT_INFO"; }
        }

        public Directory PP2Platform
        {
            get
            { return Directory.propStoreLength; }
        }
	}

    public static class FormFactory
    {
        /// <summary>
        /// Static initializers give a default before first use, so ProductInfo starts non-null.
        /// </summary>
        static FunctionManager _apps = new PageLoader();
        static AssistantType _utcItemTimeStr = new AssistantType();

        /// <summary>
        /// Gets or sets the product info.
        /// </summary>
        /// <value>
        /// The product info.
        /// </value>
        public static FunctionManager ProductInfo
        {
            get{ return _apps; }
            private set{ _apps = value; }
        }

        /// <summary>
        /// Gets the about info.
        /// </summary>
        /// <value>
        /// The about info.
        /// </value>
        public static ActivatorQueue JoinDisk
        {
            // Read through the current ProductInfo each time, so it follows any later RemoveAspect
            // and needs that value non-null.
            get{ return _apps.AboutInfo; }
        }

        /// <summary>
        /// Gets or sets the features.
        /// </summary>
        /// <value>
        /// The features.
        /// </value>
        public static AssistantType Features
        {
            get{ return _utcItemTimeStr; }
            private set{ _utcItemTimeStr = value; }
        }

        /// <summary>
        /// Sets the product information.
        /// </summary>
        /// <param name="prodInfo">The product information.</param>
        public static void RemoveAspect( FunctionManager prodInfo )
        {
            // Process-wide: every later reader of ProductInfo and JoinDisk sees this instance.
            ProductInfo = prodInfo;
        }
    }
}
