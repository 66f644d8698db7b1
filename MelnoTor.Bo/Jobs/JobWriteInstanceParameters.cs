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
    internal class JobWriteInstanceParameters : Job
    {
        private uFdiDtm.DeviceBO.Interfaces.IFdiService _FdiService;
        private readonly ILogger _Log;
        private List<ParameterInformation> _ParameterMap;
        private FdtList<WriteRequest> _WriteRequest;
        private readonly ProgressCallback _ProgressCallback;
        private readonly string _InstanceId;

        public JobWriteInstanceParameters(IJobManager jobManager, List<ParameterInformation> exportItemMap, FdtList<WriteRequest> request, ProgressCallback progress, string instanceId, uFdiDtm.DeviceBO.Interfaces.IFdiService _FdiService, ILogger logger)
            : base(jobManager)
        {
            this._FdiService = _FdiService;
            _Log = logger;
            _WriteRequest = request;
            _ParameterMap = exportItemMap;
            _ProgressCallback = progress;
            _InstanceId = instanceId;
        }

        protected override void Execute()
        {
            FdtList<ResponseInfo> _responseInfoList = new FdtList<ResponseInfo>();

			
			_Log.Error("JobWriteInstanceParameters::Execute:(+)");

            int _totalRequests = _WriteRequest.Count;

            foreach (WriteRequest _req in _WriteRequest)
            {
                if (_req != null)
                {
                    string _dataId = _req.DataId;
                    DateTime _currentTime = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                    ParameterInformation _mapItem = _ParameterMap.Find(P => P.Id.ToString() == _dataId);

                    if (_mapItem != null)
                    {
                        // Do conversio here and add here
                        DataValue _fdiDataValue = ToFdiDataValue(_mapItem.DataType, _req.DataValue.Value);
                        uDTMList<WriteSpecifier> _writeSpecifiers = new uDTMList<WriteSpecifier> {
                            new WriteSpecifier( new NodeSpecifier( _mapItem.Name, false),
                                                _fdiDataValue)
                        };
                        string _containerPath = "InstanceParameters";
                        NodeSpecifier _specifier = new NodeSpecifier(_containerPath, false);

                        try
                        {
                            IAsyncResult _asyncResult = _FdiService.BeginInitLock(_InstanceId, _specifier, _containerPath, null, null);
                            _FdiService.EndInitLock(_asyncResult);

                            _asyncResult = _FdiService.BeginWrite(_InstanceId, EditContextReference.OfflineParameters, _writeSpecifiers, true, null, null);
                            _asyncResult.AsyncWaitHandle.WaitOne();

                            uDTMList<WriteResult> _fdiResult = _FdiService.EndWrite(_asyncResult);

                            if ((_fdiResult != null) && (_fdiResult.Count > 0))
                            {
                                WriteResult _writeResult = _fdiResult.Find(w => w.ResultCode != 0);
                                if (_writeResult != null)
                                {
                                    _responseInfoList.Add(new ResponseInfo() { DataId = _dataId, TimeStamp = _currentTime, Quality = new QualityInfo(QualityIndicator.Bad), ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidItemId) });
                                    continue;
                                }
                                _responseInfoList.Add(new ResponseInfo() { DataId = _dataId, TimeStamp = _currentTime, Quality = new QualityInfo(QualityIndicator.Good), DataValue = _req.DataValue });
                            }
                            else
                            {
                                _responseInfoList.Add(new ResponseInfo() { DataId = _dataId, TimeStamp = _currentTime, Quality = new QualityInfo(QualityIndicator.Bad), ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidItemId) });
                            }
                            continue;
                        }
                        catch (Exception _Exception)
                        {
                            _Log.Exception("JobWriteInstanceParameters::Execute:Failed to write the parameter, exception occured", _Exception);
                            _responseInfoList.Add(new ResponseInfo() { DataId = _dataId, TimeStamp = _currentTime, Quality = new QualityInfo(QualityIndicator.Bad), ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidItemId) });
                        }
                        finally
                        {
                            try
                            {
                                IAsyncResult _ExitLockResult = _FdiService.BeginExitLock(_InstanceId, _specifier, null, null);
                                _FdiService.EndExitLock(_ExitLockResult);
                            }
                            catch (Exception _Exception)
                            {
                                _Log.Exception("JobWriteInstanceParameters::Execute:Failed to write the parameter, exception occured", _Exception);
                            }
                        }
                    }
                    else
                    {
                        _responseInfoList.Add(new ResponseInfo() { DataId = _dataId, TimeStamp = _currentTime, Quality = new QualityInfo(QualityIndicator.BadConfigurationError), ErrorInfo = new DataAccessErrorInfo(DataAccessError.InvalidItemId) });
                    }
                }
            }

            (_AsyncResult as AsyncOperation<object>).Complete(_responseInfoList);
        }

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
                    if (Boolean.TryParse(value.ToString(), out boolVal))
                        dataValue = new BooleanValue(boolVal);
                    break;
                case DataType.String:
                    dataValue = new StringValue(value.ToString());
                    break;
                case DataType.Binary:
                    string hexNumValue = value.ToString();
                    byte[] hexValue = new byte[(hexNumValue.Length + 1) / 2];
                    Int64 val;
                    if (Int64.TryParse(hexNumValue, System.Globalization.NumberStyles.HexNumber, null, out val))
                    {
                        byte[] inArray = BitConverter.GetBytes(val);
                        Array.Reverse(inArray);
                        Array.Copy(inArray, inArray.Length - hexValue.Length, hexValue, 0, hexValue.Length);
                        dataValue = new BinaryValue(hexValue);
                    }
                    break;
                default:
                    throw new FdtInvalidValueException("Failed to convert the value, unknown dataType received");
            }
            return dataValue;
        }
    }
}
