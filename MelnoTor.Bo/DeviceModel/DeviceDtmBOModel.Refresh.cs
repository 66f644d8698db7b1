using uFdiDtm.DataContracts;

namespace MelnoTor.Bo.DeviceModel
{
    public partial class DeviceDtmBOModel
    {
        /// <summary>
        /// Rebuilds the instance parameter list (with the same ids) after the instance data set was uploaded.
        /// </summary>
        private void RefreshInstanceData()
        {
            // Reset first: FilterOfflineParameters numbers new entries from _ParamId, so the
            // rebuilt list starts again at 1.
            _ParamId = 1;
            _InstanceParameters = GetInstanceParameters(EditContextReference.OfflineParameters);
        }
    }
}
