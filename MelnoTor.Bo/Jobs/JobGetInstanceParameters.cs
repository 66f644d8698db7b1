/*
 * Turns a supplied list of instance parameters into an FDT DataInfo, one Data item per entry, and
 * completes the job's asynchronous result with it when Execute runs. The conversion follows the
 * same rules as the device-parameter job: one fixed semantic entry per item, a display format
 * picked from the FDT data type, and one progress report per parameter. A missing service or list
 * ends the job early. The loop has no try block, so an exception while converting propagates out
 * of Execute rather than going through HandleException.
 */
using System;
using System.Collections.Generic;
using Fdt;
using Fdt.Dtm.DataAccess;
using Fdt.Datatypes;
using uDTM.Common.JobManager;
using uDTM.Common;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Datatypes;
using uDTM.Common.DataContracts;
using uFdiDtm.DeviceBO.Interfaces;

namespace MelnoTor.Bo.Jobs
{
    /// <summary>
    /// This class inherits from Job class. 
    /// JobGetInstanceParameters returns the instance data in FDT DataInfo format which has instacedata items
    /// </summary>
    class JobGetInstanceParameters : Job
    {
        private ILogger _Log;
        private ProgressCallback _ProgressCallback;
        private IFdiService _FdiService;
        private string _InstanceId;
        /// <summary>
        /// Read in order; the order of items in the result follows it.
        /// </summary>
        private List<ParameterInformation> _ParameterMap;

        /// <summary>
        /// Constructor which initialize and assign the logger,Progress,instanceid and FdiService
        /// </summary>
        /// <param name="jobManager"></param>
        /// <param name="progress"></param>
        /// <param name="instanceId"></param>
        /// <param name="fdiservice"></param>
        /// <param name="parameterMap"></param>
        /// <param name="logger"></param>
        public JobGetInstanceParameters(IJobManager jobManager, ProgressCallback progress,
                               string instanceId, IFdiService fdiservice, List<ParameterInformation> parameterMap, uDTM.Common.ILogger logger)
            : base(jobManager)
        {
            // Stored as given; a null service or list is dealt with in Execute.
            _FdiService = fdiservice;
            _Log = logger;
            _ProgressCallback = progress;
            _InstanceId = instanceId;
            _ParameterMap = parameterMap;
        }

        /// <summary>
        /// JobGetInstanceParameters Execute builds the data items from the parameter map and returns them in FDT DataInfo format
        /// </summary>
        protected override void Execute()
        {
            // Created first so every exit path, including the early ones, completes with a
            // DataInfo instance.
            DataInfo dataInfo = new DataInfo();
            if (this._FdiService == null)
            {
                _Log.Error("JobGetInstanceParameters::Execute:Failed to get the device parameter item list, Fdiservice instance is null");
                _AsyncResult.Complete(dataInfo);
                return;
            }

            // A null list is an error, but an empty one is not: it passes here and completes with
            // an empty item list.
            if (_ParameterMap == null)
            {
                _Log.Error("JobGetInstanceParameters::Execute:Failed to get the device parameter item list, No Instance parameter is available");
                _AsyncResult.Complete(dataInfo);
                return;
            }

            int parameterCount = 0;
            int totalCount = _ParameterMap.Count;

            dataInfo.DeviceDataItems = new FdtList<DataItem>();
            foreach (ParameterInformation param in _ParameterMap)
            {
                parameterCount++;
                // Percentage of parameters processed, truncated toward zero: with 4 parameters the
                // callback gets 25, 50, 75 and 100.
                short prog = (short)((float)parameterCount / totalCount * 100);
                _ProgressCallback(new ProgressInfo(prog));
                // Readable is always true, writability follows the parameter, and the numeric Id
                // becomes its string form.
                Data item = new Data()
                {
                    Id = param.Id.ToString(),
                    Label = param.Label,
                    Name = param.Name,
                    SemanticInfos = new FdtList<SemanticInfo>(),
                    IsReadable = true,
                    IsWritable = param.IsWritable,
                    DatatypeInfo = new DatatypeInfo(param.DataType.GetFdtDataType()),
                  
                };

                SemanticInfo info = new SemanticInfo() { SemanticId = param.Name, ApplicationDomain = "DTMMaster" };
                item.SemanticInfos.Add(info);

                // F3 gives three decimals, D6 zero-pads integers to six digits (7 as 000007), and
                // X is hexadecimal. Other types leave DisplayFormat unset.
                switch (item.DatatypeInfo.Datatype)
                {
                    case Fdt.Datatypes.Datatype.FlDouble:
                    case Fdt.Datatypes.Datatype.FlFloat:
                        {
                            //Floating-points format
                            item.DisplayFormat = "F3";
                            break;
                        }
                    case Fdt.Datatypes.Datatype.IntInt8:
                    case Fdt.Datatypes.Datatype.IntInt16:
                    case Fdt.Datatypes.Datatype.IntInt32:
                    case Fdt.Datatypes.Datatype.IntUInt8:
                    case Fdt.Datatypes.Datatype.IntUInt16:
                    case Fdt.Datatypes.Datatype.UInteger:
                        {
                            //digits format
                            item.DisplayFormat = "D6";
                            break;
                        }
                    case Fdt.Datatypes.Datatype.Octett:
                    case Fdt.Datatypes.Datatype.OctetString:
                        {
                            // hex format
                            item.DisplayFormat = "X";
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
                dataInfo.DeviceDataItems.Add(item);
            }
            // Completes only after every parameter has been converted and added.
            _AsyncResult.Complete(dataInfo);
        }
    }
}
