namespace MelnoTor.Ui
{
    /// <summary>
    /// The groups of the package's root menus: those read from and written to the device (online)
    /// and those of the instance data set (offline).
    /// </summary>
    internal enum MenuGroup
    {
        /// <summary>The online root menus.</summary>
        Online,

        /// <summary>The offline root menus.</summary>
        Offline
    }
}
