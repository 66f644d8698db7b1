namespace MelnoTor.Bo
{
    using uFdiDtm.Common;

    /// <summary>
    /// Raised by the device initialization job when the package instance is loaded.
    /// </summary>
    /// <param name="sender">The job.</param>
    /// <param name="packageInfo">The loaded package.</param>
    internal delegate void DeviceInitialized(object sender, PackageInfo packageInfo);

    /// <summary>
    /// Raised by the business object model when its parameters are known.
    /// </summary>
    internal delegate void DeviceModelInitialized();
}
