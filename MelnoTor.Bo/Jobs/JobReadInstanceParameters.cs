/*
 * Reads parameters from the offline context, running one blocking FDI read per known request and
 * building one ResponseInfo per request. Unknown DataIds get InvalidDataId without a read. For
 * known ids the read specifier is appended to a list that is never cleared, so each read resends
 * all earlier specifiers and the last result is taken as the current request's. Each outcome is
 * converted with ToFdtDataValue, progress is reported after every read, and the collected
 * responses complete the async result. GetDiagnosticDataValue maps status names to unsigned
 * values, and Dispose drops the references the job holds.
 */
using Fdt;
using Fdt.Datatypes;
using Fdt.Dtm.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.JobManager;
using uFdiDtm.DeviceBO.Interfaces;
using uFdiDtm.DataContracts;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Datatypes;

namespace MelnoTor.Bo.Jobs
{
    /// <summary>
    /// Holds the same state as the device read job, except that each request's id stays local to
    /// its loop pass instead of living in a field.
    /// </summary>
    public class JobReadInstanceParameters : Job
    {
        private IFdiService _FdiService;
        private uDTM.Common.ILogger _Log;
        private List<ParameterInformation> _ParameterMap;
        private FdtList<ReadRequest> _ReadRequest;
        private ProgressCallback _Progress;
        private string _InstanceId;
       public JobReadInstanceParameters(IJobManager jobManager,
            List<ParameterInformation> parameterMap,
            FdtList<ReadRequest> request,
            ProgressCallback progress,
            string instanceId,IFdiService fdiService,uDTM.Common.ILogger logger)
            : base(jobManager)
        {
            this._FdiService = fdiService;
            this._Log = logger;
            this._ParameterMap = parameterMap;
            this._ReadRequest = request;
            this._Progress = progress;
            this._InstanceId = instanceId;
        }

        protected override void Execute()
        {


            FdtList<ResponseInfo> responseInfo = new FdtList<ResponseInfo>();

            int counter = 0;
            // requestCount includes null and unknown requests, but only known ones advance the
            // counter. With 4 requests of which 3 are known, progress ends at 3 / 4 * 100 = 75.
            var requestCount = _ReadRequest.Count;
            uFDI.Infrastructure.Datatypes.uDTMList<ReadSpecifier> parametersToRead =new uFDI.Infrastructure.Datatypes.uDTMList<ReadSpecifier>();
            foreach (ReadRequest parameter in _ReadRequest)
            {
                if (parameter != null)
                {
                    string id = parameter.DataId;
                    // Each request gets its own timestamp, cut to whole seconds by the
                    // format-and-parse round trip.
                    DateTime dateTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                    
                    // The lookup matches the string form of each Id against the requested DataId.
                    ParameterInformation parameterMap = _ParameterMap.Find(P => P.Id.ToString() == id);
                    if (parameterMap == null)
                    {
                        responseInfo.Add(new ResponseInfo()
                        {
                            DataId = id,
                            TimeStamp = dateTime,
                            Quality = new QualityInfo(QualityIndicator.Bad),
                            ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidDataId)
                        });
                    }
                    else
                    {
                        // The specifier is appended to a list that keeps every earlier one. The
                        // nth known request's read therefore asks for n parameters.
                        parametersToRead.Add(new ReadSpecifier(new NodeSpecifier(parameterMap.Name, false), uFDI.Infrastructure.DeviceAccess.AttributeType.ParameterImage));
                        // The read targets the offline parameter set, in contrast to the online
                        // read in JobReadDeviceParameters.
                        var operation = _FdiService.BeginRead(_InstanceId, uFdiDtm.DataContracts.EditContextReference.OfflineParameters, parametersToRead, true, 1000, null, null);
                        // Blocks until this read finishes, so the reads run one after another in
                        // request order.
                        operation.AsyncWaitHandle.WaitOne();
                        try
                        {
                            var parameterList = _FdiService.EndRead(operation);
                            // An empty result answers this id with Good quality and
                            // NoDataAvailable. The continue still runs the finally block, so
                            // progress advances.
                            if (parameterList == null || (parameterList.Count == 0))
                            {
                                responseInfo.Add(new ResponseInfo()
                                {
                                    DataId = id,
                                    TimeStamp = dateTime,
                                    Quality = new QualityInfo(QualityIndicator.Good),
                                    ErrorInfo = new DataAccessErrorInfo(DataAccessError.NoDataAvailable)
                                });
                                continue;
                            }

                            // Takes the last result as the one for the newest specifier. This
                            // relies on results coming back in specifier order.
                            var readResult = parameterList.ToList().LastOrDefault();
                            // A missing result or value is logged by parameter name and answered
                            // with NoDataAvailable.
                            if (readResult == null || (readResult.Value == null))
                            {
                                if (parameterMap != null)
                                {
                                    _Log.Error($"JobReadInstanceParameters::Execute:read the parameter => {parameterMap.Name}, result value is null");
                                }
                                responseInfo.Add(new ResponseInfo() { DataId = id, TimeStamp = dateTime, Quality = new QualityInfo(QualityIndicator.Good), ErrorInfo = new DataAccessErrorInfo(DataAccessError.NoDataAvailable) });
                                continue;
                            }

                          // A failed parse gives a ReadCommitted response with a null DataValue.
                          // An unhandled Datatype throws into the catch below.
                          DataValue fdtData = ToFdtDataValue(readResult.Value.DataType.GetFdtDataType(), readResult.Value.Value);

                            responseInfo.Add(new ResponseInfo()
                                         {
                                             DataId = id,
                                             TimeStamp = dateTime,
                                             Quality = new QualityInfo(QualityIndicator.ReadCommitted),
                                             DataValue = fdtData
                                         });
                            continue;
                        }
                        catch (Exception ex)
                        {

                            // Any exception from EndRead or the conversion answers only this id,
                            // as Bad with NoDataAvailable. The loop then moves on to the next
                            // request.
                            _Log.Exception("JobReadDeviceParameters::Execute:Failed to read the parameter, exception occured", ex);
                            responseInfo.Add(new ResponseInfo() { DataId = id, TimeStamp = dateTime, Quality = new QualityInfo(QualityIndicator.Bad), ErrorInfo = new DataAccessErrorInfo(DataAccessError.NoDataAvailable) });
                            continue;
                        }
                        finally
                        {
                            // The finally block runs on every continue, so the counter rises once
                            // per known request whatever the outcome.
                            counter++;
                            var progress = (short)((float)counter / requestCount * 100);
                            _Progress.Invoke(new uDTM.Common.DataContracts.ProgressInfo(progress));

                        }
                    }
                }
            }
            (_AsyncResult as AsyncOperation<object>).Complete(responseInfo);
        }
        /// <summary>
        /// Maps a status name to a UIntValue by exact, case-sensitive match. Null or any unlisted
        /// text falls to default and yields 0, the same as "Good".
        /// </summary>
        public DataValue GetDiagnosticDataValue(string result)
        {
            uint valueResult = 0;
            switch (result)
            {
                case "Failed":
                    valueResult = 3;
                    break;
                case "Maintenance":
                    valueResult = 1;
                    break;
                case "Advisory":
                    valueResult = 255;
                    break;
                case "OutOfSpecification":
                    valueResult = 4;
                    break;
                case "FunctionCheck":
                    valueResult = 7;
                    break;
                case "Good":
                    valueResult = 0;
                    break;
                default:
                    valueResult = 0;
                    break;
            }

            return new UIntValue(valueResult);
        }
        /// <summary>
        /// Same conversion as in JobReadDeviceParameters: parse the value's string form, return
        /// null on null input or a failed parse, and throw for an unhandled Datatype.
        /// </summary>
        public static DataValue ToFdtDataValue(Datatype dataType, object value)
        {
            if (value == null)
            {
                return null;
            }
            switch (dataType)
            {
                case Datatype.ByteType:
                    byte valueByte = 0;
                    if (!byte.TryParse(value.ToString(), out valueByte))
                        return null;
                    return new ByteValue(valueByte);
                case Datatype.SignedByteType:
                    sbyte signedByteValue = 0;
                    if (!sbyte.TryParse(value.ToString(), out signedByteValue))
                        return null;
                    return new SignedByteValue(signedByteValue);
                case Datatype.IntType:
                    int valueInt = 0;
                    if (!int.TryParse(value.ToString(), out valueInt))
                        return null;
                    return new IntValue(valueInt);
                case Datatype.UIntType:
                    uint uintValue = 0;
                    if (!uint.TryParse(value.ToString(), out uintValue))
                        return null;
                    return new UIntValue(uintValue);
                case Datatype.LongType:
                    long valueLong = 0;
                    if (!long.TryParse(value.ToString(), out valueLong))
                        return null;
                    return new LongValue(valueLong);
                case Datatype.ULongType:
                    ulong uLongValue = 0;
                    if (!ulong.TryParse(value.ToString(), out uLongValue))
                        return null;
                    return new ULongValue(uLongValue);
                case Datatype.FloatType:
                    float floatValue = 0.0f;
                    if (!float.TryParse(value.ToString(), out floatValue))
                        return null;
                    return new FloatValue(floatValue);
                case Datatype.DoubleType:
                    double doubleValue = 0;
                    if (!double.TryParse(value.ToString(), out doubleValue))
                        return null;
                    return new DoubleValue(doubleValue);
                case Datatype.DateTimeType:
                case Datatype.DateType:
                    DateTime dateValue;
                    if (!DateTime.TryParse(value.ToString(), out dateValue))
                        return null;
                    return new DateTimeValue(dateValue);
                case Datatype.TimeType:
                    TimeSpan timeValue;
                    if (!TimeSpan.TryParse(value.ToString(), out timeValue))
                        return null;
                    return new TimeSpanValue(timeValue);
                case Datatype.BooleanType:
                    bool boolValue;
                    if (!bool.TryParse(value.ToString(), out boolValue))
                        return null;
                    return new BooleanValue(boolValue);
                case Datatype.StringType:
                    return new StringValue(value.ToString());
                case Datatype.ByteArrayType:
                    string byteString = value.ToString();
                    // Half the hex text length rounded up, e.g. 4 characters give 2 bytes.
                    byte[] byteArray = new byte[(byteString.Length + 1) / 2];
                    long hexNumber;
                    if (!long.TryParse(byteString, System.Globalization.NumberStyles.HexNumber, null, out hexNumber))
                        return null;
                    byte[] hexBytes = BitConverter.GetBytes(hexNumber);
                    // Reversing the GetBytes output gives big-endian order on a little-endian
                    // machine, so the copy keeps the low-order bytes.
                    Array.Reverse(hexBytes);
                    // For "1A2B", 0x1A2B reversed ends in 0x1A, 0x2B, and the last 2 bytes give
                    // [0x1A, 0x2B].
                    Array.Copy(hexBytes, hexBytes.Length - byteArray.Length, byteArray, 0, byteArray.Length);
                    return new BinaryByteArrayValue(byteArray);
                    
                default:
                    throw new FdtInvalidValueException("Failed to convert the value, unknown dataType received");
            }
        }
        /// <summary>
        /// Empties the caller's request list, since it is the same object, and drops the service,
        /// logger and progress callback.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_ReadRequest != null)
                {
                    _ReadRequest.Clear();
                    _ReadRequest = null;
                }
                _Progress = null;
                _FdiService = null;
                _Log = null;
            }
            base.Dispose(disposing);
        }
    }
}
