namespace MelnoTor.Ui.Functions
{
    /// <summary>
    /// The ids of the DTM's own actions (custom actions) of the Parameter function.
    /// </summary>
    internal enum CustomActionType
    {
        /// <summary>Commits the changes of the active edit context.</summary>
        ApplyChanges,

        /// <summary>Reverts the changes of the active edit context.</summary>
        RevertChanges,

        /// <summary>Closes the function.</summary>
        Close
    }
}
