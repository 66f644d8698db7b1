/*
 * Writes a batch of device parameter values through an FDI service and reports an outcome for each
 * item. Execute walks the write requests in order and looks up each DataId in the parameter map.
 * For each mapped item it converts the raw value with ToFdiDataValue, locks the "DeviceParameters"
 * container, writes into the online edit context, and releases the lock again. Each request that
 * runs through the loop adds one ResponseInfo with Good or Bad quality. The collected list
 * completes the job's asynchronous operation once the loop ends.
 */
using System;
using System.Collections.Generic;

using Fdt;
using Fdt.Dtm.DataAccess;
using Fdt.Exceptions;
using uDTM.Common;

using uDTM.Common.JobManager;

using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DeviceBO.Interfaces;

namespace MelnoTor.Bo.Jobs
{
    /// <summary>
    /// Job run by the job manager. The constructor only stores collaborators; all work happens in
    /// Execute, which handles one request at a time and blocks on each service call.
    /// </summary>
    public class JobWriteDeviceParameters : Job
    {
        /// <summary>
        /// Service used for the lock, write and unlock calls; set once in the constructor.
        /// </summary>
        private uFdiDtm.DeviceBO.Interfaces.IFdiService _FdiService;
        private readonly ILogger _Log;
        /// <summary>
        /// Parameter metadata searched by DataId. The search compares the string form of each
        /// entry's Id with the DataId, and the first match wins.
        /// </summary>
        private List<ParameterInformation> _ParameterMap;
        /// <summary>
        /// Requests are handled in list order. Null entries are skipped and get no response, so the
        /// response list can be shorter than this one.
        /// </summary>
        private FdtList<WriteRequest> _WriteRequest;
        private readonly ProgressCallback _ProgressCallback;
        /// <summary>
        /// Passed to every service call to select the target instance.
        /// </summary>
        private readonly string _InstanceId;

        public JobWriteDeviceParameters(IJobManager jobManager, List<ParameterInformation> parameterMap, FdtList<WriteRequest> request, ProgressCallback progress, string instanceId, uFdiDtm.DeviceBO.Interfaces.IFdiService fdiService, ILogger logger)
            : base(jobManager)
        {
            this._FdiService = fdiService;
            _Log = logger;
            _WriteRequest = request;
            _ParameterMap = parameterMap;
            _ProgressCallback = progress;
            _InstanceId = instanceId;
        }

        /// <summary>
        /// Runs the whole batch synchronously. For each request it looks up the parameter, converts
        /// the value, locks, writes, unlocks and records the outcome before moving to the next
        /// request.
        /// </summary>
        protected override void Execute()
        {
            FdtList<ResponseInfo> responseInfoList = new FdtList<ResponseInfo>();

            int totalRequests = _WriteRequest.Count;

            foreach (WriteRequest writeRequest in _WriteRequest)
            {
                if (writeRequest != null)
                {
                    string dataId = writeRequest.DataId;
                    // Formatting to whole seconds and parsing back drops the fraction, so a clock
                    // reading of 12:00:05.250 is stamped 12:00:05.
                    DateTime currentTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // A DataId that matches no Id falls to the BadConfigurationError branch below.
                    ParameterInformation mapItem = _ParameterMap.Find(P => P.Id.ToString() == dataId);

                    if (mapItem != null)
                    {
                        // Do conversio here and add here
                        DataValue fdiDataValue = ToFdiDataValue(mapItem.DataType, writeRequest.DataValue.Value);
                        // This path is used both as the lock node and as the lock argument. The
                        // same node is released in the finally block.
                        string containerPath = "DeviceParameters";

                        // A one-element write list: the parameter's name node paired with the
                        // converted value. That value is null when the raw value was null or
                        // failed to parse.
                        uDTMList<WriteSpecifier> writeSpecifiers = new uDTMList<WriteSpecifier> {
                            new WriteSpecifier( new NodeSpecifier( mapItem.Name, true),
                                                fdiDataValue)
                        };

                        NodeSpecifier containerNode = new NodeSpecifier(containerPath, false);

                        try
                        {
                            // The End call waits for the lock, so the write below runs while the
                            // container is held.
                            IAsyncResult asyncResult = _FdiService.BeginInitLock(_InstanceId, containerNode, containerPath, null, null);
                            _FdiService.EndInitLock(asyncResult);

                            // No callback is passed, so completion is observed only by waiting on
                            // the handle before EndWrite collects the results.
                            asyncResult = _FdiService.BeginWrite(_InstanceId, EditContextReference.OnlineParameters, writeSpecifiers, true, null, null);
                            asyncResult.AsyncWaitHandle.WaitOne();

                            uDTMList<WriteResult> fdiResult = _FdiService.EndWrite(asyncResult);

                            // A null or empty result list counts as a failed write.
                            if ((fdiResult != null) && (fdiResult.Count > 0))
                            {
                                // Any entry with a non-zero ResultCode marks the request Bad. Only
                                // when every code is zero is the requested value echoed back with
                                // Good quality.
                                WriteResult writeResult = fdiResult.Find(w => w.ResultCode != 0);
                                if (writeResult != null)
                                {
                                    responseInfoList.Add(new ResponseInfo() { DataId = dataId, TimeStamp = currentTime, Quality = new QualityInfo(QualityIndicator.Bad), ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidItemId) });
                                    continue;
                                }
                                responseInfoList.Add(new ResponseInfo() { DataId = dataId, TimeStamp = currentTime, Quality = new QualityInfo(QualityIndicator.Good), DataValue = writeRequest.DataValue });
                            }
                            else
                            {
                                responseInfoList.Add(new ResponseInfo() { DataId = dataId, TimeStamp = currentTime, Quality = new QualityInfo(QualityIndicator.Bad), ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidItemId) });
                            }
                            // Leaving the try with continue still runs the finally block, so the
                            // lock is released on both the success and the failure paths.
                            continue;
                        }
                        catch (Exception exception)
                        {
                            // The exception becomes a Bad response so the remaining requests still
                            // run. Conversion happens before this try, so an exception thrown
                            // there leaves Execute.
                            _Log.Exception("JobWriteDeviceParameters::Execute:Failed to write the parameter, exception occured", exception);
                            responseInfoList.Add(new ResponseInfo() { DataId = dataId, TimeStamp = currentTime, Quality = new QualityInfo(QualityIndicator.Bad), ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidItemId) });
                        }
                        finally
                        {
                            // The release is attempted even when taking the lock threw. Unlock
                            // errors are only logged, so they neither change the recorded response
                            // nor stop the loop.
                            try
                            {
                                IAsyncResult exitLockResult = _FdiService.BeginExitLock(_InstanceId, containerNode, null, null);
                                _FdiService.EndExitLock(exitLockResult);
                            }
                            catch (Exception exception)
                            {
                                _Log.Exception("JobWriteInstanceParameters::Execute:Failed to write the parameter, exception occured", exception);
                            }
                        }
                    }
                    else
                    {
                        // No service call is made for an unmapped DataId.
                        responseInfoList.Add(new ResponseInfo() { DataId = dataId, TimeStamp = currentTime, Quality = new QualityInfo(QualityIndicator.BadConfigurationError), ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidItemId) });
                    }
                }
            }

            (_AsyncResult as AsyncOperation<object>).Complete(responseInfoList);
        }

        /// <summary>
        /// Converts a raw value into the FDI value type named by dataType by parsing its ToString
        /// text with current-culture rules. It returns null for a null value or a failed parse, and
        /// throws for a type that has no case.
        /// </summary>
        public static DataValue ToFdiDataValue(DataType dataType, object value)
        {
            DataValue dataValue = null;

            if (value == null)
            {
                return dataValue;
            }

            switch (dataType)
            {
                case DataType.Byte:
                    byte byteVal = 0;
                    // An out-of-range text such as "300" fails TryParse for Byte and leaves the
                    // result null.
                    if (byte.TryParse(value.ToString(), out byteVal))
                        dataValue = new ByteValue(byteVal);
                    break;
                case DataType.SByte:
                    sbyte sbyteVal = 0;
                    if (sbyte.TryParse(value.ToString(), out sbyteVal))
                        dataValue = new SByteValue(sbyteVal);
                    break;
                case DataType.Int:
                    int intVal = 0;
                    if (int.TryParse(value.ToString(), out intVal))
                        dataValue = new IntValue(intVal);
                    break;
                case DataType.UInt:
                    uint uintVal = 0;
                    if (uint.TryParse(value.ToString(), out uintVal))
                        dataValue = new UIntValue(uintVal);
                    break;
                case DataType.Long:
                    long longVal = 0;
                    if (long.TryParse(value.ToString(), out longVal))
                        dataValue = new LongValue(longVal);
                    break;
                case DataType.ULong:
                    ulong ulongVal = 0;
                    if (ulong.TryParse(value.ToString(), out ulongVal))
                        dataValue = new ULongValue(ulongVal);
                    break;
                case DataType.Float:
                    float floatVal = 0;
                    if (float.TryParse(value.ToString(), out floatVal))
                        dataValue = new FloatValue(floatVal);
                    break;
                case DataType.Double:
                    double doubleVal = 0.0f;
                    if (double.TryParse(value.ToString(), out doubleVal))
                        dataValue = new DoubleValue(doubleVal);
                    break;
                case DataType.DateTime:
                    DateTime dtVal;
                    if (DateTime.TryParse(value.ToString(), out dtVal))
                        dataValue = new DateTimeValue(dtVal);
                    break;
                case DataType.TimeSpan:
                    TimeSpan tsVal;
                    if (TimeSpan.TryParse(value.ToString(), out tsVal))
                        dataValue = new TimeSpanValue(tsVal);
                    break;
                case DataType.Boolean:
                    bool boolVal;
                    // Boolean.TryParse accepts only "true" or "false" in any letter case, so "1"
                    // yields null.
                    if (Boolean.TryParse(value.ToString(), out boolVal))
                        dataValue = new BooleanValue(boolVal);
                    break;
                case DataType.String:
                    // The String case cannot fail: any non-null value is stored as its text.
                    dataValue = new StringValue(value.ToString());
                    break;
                case DataType.Binary:
                    string hexNumValue = value.ToString();
                    // The text is read as hex digits and packed big-endian into (length + 1) / 2
                    // bytes, so an odd count rounds up: "ABC" gives 2 bytes.
                    byte[] hexValue = new byte[(hexNumValue.Length + 1) / 2];
                    Int64 val;
                    if (Int64.TryParse(hexNumValue, System.Globalization.NumberStyles.HexNumber, null, out val))
                    {
                        // Trace for "1A2B3": 5 digits give 3 bytes. BitConverter splits 0x1A2B3
                        // into 8 bytes, reversal on a little-endian host gives 00 00 00 00 00 01
                        // A2 B3, and the last 3 bytes, 01 A2 B3, are copied.
                        byte[] inArray = BitConverter.GetBytes(val);
                        Array.Reverse(inArray);
                        Array.Copy(inArray, inArray.Length - hexValue.Length, hexValue, 0, hexValue.Length);
                        dataValue = new BinaryValue(hexValue);
                    }
                    break;
                default:
                    // Reached by any DataType that has no case above.
                    throw new FdtInvalidValueException("Failed to convert the value, unknown dataType received");
            }
            return dataValue;
        }
    }
}
