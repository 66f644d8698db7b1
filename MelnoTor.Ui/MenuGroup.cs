namespace MelnoTor.Ui
{
    /// <summary>
    /// The menu groups a parameter function loads, named as ParameterFunction names them.
    /// </summary>
    internal sealed class MenuGroup
    {
        /// <summary>The offline root menus (the instance data set).</summary>
        public static readonly MenuGroup Offline = new MenuGroup("OfflineMenuGroup");

        private readonly string _Name;

        private MenuGroup(string name)
        {
            _Name = name;
        }

        /// <summary>
        /// The name is what LoadDeviceUI compares the requested menu against to choose the offline
        /// root menus.
        /// </summary>
        public override string ToString() => _Name;
    }
}
