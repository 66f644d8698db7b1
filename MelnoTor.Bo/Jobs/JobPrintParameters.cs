/*
 * Builds a parameter report for printing: it reads the first XML report descriptor found under
 * AppData\Report next to the executing assembly, picks the print definition whose ID equals the
 * function call id, and fills one report group per print group. Execute drives the work. For each
 * named print item it calls ReadParameterValue, whose read callback then calls the label,
 * description, enumeration, range and unit readers in that fixed order. Each reader starts an FDI
 * service read and blocks on its wait handle, so all reads for one item finish before the next
 * item starts. A completed-item counter and a total are passed by ref through the value reads to
 * report a running percentage. The job completes with the filled ReportParameters, or without any
 * result when the folder, the definition or its items are missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;

using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.JobManager;

using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;

using uFdiDtm.Common;
using uFdiDtm.DataContracts;
using uFdiDtm.DeviceBO.Common;
using uFdiDtm.DeviceBO.Interfaces;

using uDTM2.Base;
using uDTM2.Base.Datatypes;
using uDTM2.Base.DeviceDtm;

using ReadSpecifierList = uFDI.Infrastructure.Datatypes.uDTMList<uFDI.Infrastructure.DeviceAccess.ReadSpecifier>;
using ReadResultList = uFDI.Infrastructure.Datatypes.uDTMList<uFDI.Infrastructure.DeviceAccess.ReadResult>;

namespace MelnoTor.Bo.Jobs
{
    /// <summary>
    /// Class for the Print Parameters Job Item
    /// </summary>
    public class JobPrintParameters : Job
    {
        /// <summary>
        /// Invoked once per value read with the running percentage, before that read's result is
        /// checked.
        /// </summary>
        private ProgressCallback _ProgressCallback;
        private AbortCallback _AbortCallback;
        /// <summary>
        /// Service used for every BeginRead/EndRead pair in this job.
        /// </summary>
        private IFdiService _ServiceClientProxy;        
        /// <summary>
        /// Passed as the first argument of every read to address the device instance.
        /// </summary>
        private string _InstanceId;
        private ILogger _Logger;
        /// <summary>
        /// Matched against the ID of each Print entry in the descriptor to select the definition to
        /// report.
        /// </summary>
        private int _FuncCallId;
        private string _ApplicationDomain = String.Empty;
        /// <summary>
        /// Base folder for the report image path.
        /// </summary>
        private string _PackagePath;
        /// <summary>
        /// Fixed at construction; selects the online or offline edit context and is passed into
        /// every NodeSpecifier.
        /// </summary>
        private bool _IsOnline;

        #region Constructor
        /// <summary>
        /// Constructor of the Print Parameters Job Item
        /// </summary>
        /// <param name="jobManager"></param>
        /// <param name="instanceId"></param>
        /// <param name="funcCallId"></param>
        /// <param name="packagePath"></param>
        /// <param name="serviceClientProxy"></param>
        /// <param name="deviceModel"></param>
        /// <param name="logger"></param>
        /// <param name="progressCallback"></param>
        public JobPrintParameters(IJobManager jobManager, 
            string instanceId, 
            int funcCallId,
            string packagePath,
            IFdiService serviceClientProxy,
            DeviceDtmDeviceModel deviceModel,
            ILogger logger,
            ProgressCallback progressCallback)
            : base(jobManager)
        {
            _InstanceId = instanceId;
             _FuncCallId = funcCallId;
            _PackagePath = packagePath;
            _ServiceClientProxy = serviceClientProxy;
            _ProgressCallback = progressCallback;            
            _Logger = logger;
            // The communication status is sampled once here, so a later change in the device model
            // does not switch the job between online and offline reads.
            _IsOnline = deviceModel.CommunicationStatus == CommunicationStatus.Online;
        }
        #endregion Constructor


        protected override void Execute()
        {
            // ImagePath and an empty group list are set before any early return, but the early
            // returns below complete without passing this object.
            var printParameters = new ReportParameters();

            ///Read Print Definition
            string[] printDescriptors;
            string printDescriptor = String.Empty;

            // The descriptor folder is resolved against the executing assembly's directory, not
            // the process working directory.
            var binPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The icon path is only combined here; whether the file exists is not checked.
            printParameters.ImagePath = Path.Combine(_PackagePath, "Resources\\Device.ico");

            printParameters.ReportGroupInfo = new List<ReportGroupInfo>();   

            // A missing report folder ends the job with no result rather than an empty report.
            if (!Directory.Exists(Path.Combine(binPath, "AppData", "Report")))
            {
                _AsyncResult.Complete();
                return;
            }
            // All files in the folder are returned; only the first with an .xml extension is used.
            printDescriptors = Directory.GetFiles(Path.Combine(binPath, "AppData", "Report"));

            // An empty folder completes with the report holding no groups.
            if (printDescriptors.Count() != 0)
            {
                // Directory.GetFiles gives no guaranteed order, so with several XML files which
                // one is chosen is not defined; the extension test ignores case.
                printDescriptor = printDescriptors.Where(package =>
                                 Path.GetExtension(package).Equals(".xml", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (!string.IsNullOrEmpty(printDescriptor))
                {
                    //Deserialzie the Print Definition
                    XmlSerializer deserializer = new XmlSerializer(typeof(Report));
                    // The reader is closed right after deserialization, before the definitions are
                    // processed.
                    TextReader reader = new StreamReader(printDescriptor);
                    var report = deserializer.Deserialize(reader) as Report;
                    reader.Close();

                    // Get the PrintDefinition for the PrintId a.k.a FuncCallId
                    var printDefinition = report.Print.ToList().Where(P => P.ID == _FuncCallId).FirstOrDefault();
                    // A definition with no matching ID, or with no print groups, is logged and the
                    // job completes without a result.
                    if (printDefinition == null || printDefinition.PrintGroup == null)
                    {
                        _Logger.Error(string.Format("JobPrintParameters:Execute:Unable to find the print definition for function ID {0}", _FuncCallId.ToString()));
                        _AsyncResult.Complete();
                        return;
                    }

                    // itemCount counts finished value reads; numOfPrintItems is the divisor for
                    // the progress percentage.
                    var itemCount = 0;
                    var numOfPrintItems = 0;

                    // This first pass only flattens items across groups to count them, e.g. groups
                    // of 3 and 2 items give 5.
                    var printItems = new List<uFdiDtm.DeviceBO.Common.PrintItem>();
                    foreach (var printGroup in printDefinition.PrintGroup)
                    {
                        foreach (var printItem in printGroup.PrintItem)
                        {
                            printItems.Add(printItem);
                        }
                    }
                    numOfPrintItems = printItems.Count;

                    // With zero items the job ends here, which also keeps the progress divisor
                    // from being zero.
                    if (numOfPrintItems == 0)
                    {
                        _Logger.Error(string.Format("JobPrintParameters:Execute:No Print Items available in the Print {0}", _FuncCallId.ToString()));                        
                        _AsyncResult.Complete();
                        return;
                    }
                    // The second pass builds one ReportGroupInfo per print group, in descriptor
                    // order, using the group label as its name.
                    foreach (var printGroup in printDefinition.PrintGroup)
                    {
                        var reportItem = new ReportGroupInfo();

                        reportItem.GroupName = printGroup.Label;

                        reportItem.Parameters = new List<ReportParameter>();
                        foreach (var printItem in printGroup.PrintItem)
                        {
                          
                            var parameter = new ReportParameter();
                            // Unnamed items are skipped and taken out of the divisor only from
                            // this point on. With 5 items where the first is unnamed, the four
                            // reads report 25, 50, 75 and 100; if the last is unnamed they report
                            // 20, 40, 60 and 80.
                            if (printItem.Name == null)
                            {
                                numOfPrintItems -= 1;
                                continue;
                            }
                           
                            // The context depends only on _IsOnline, so it is the same for every
                            // item of one job.
                            var editContextType = _IsOnline ? EditContextReference.OnlineParameters : EditContextReference.OfflineParameters;

                            // itemCount binds to numOfItems (the finished count) and
                            // numOfPrintItems to printItemcount (the divisor); both are updated
                            // through ref after the read.
                            ReadParameterValue(printItem.Name, parameter,editContextType, ref itemCount,ref numOfPrintItems);

                            // The parameter is added even when its reads failed, so fields can
                            // stay empty or unset in the report.
                            reportItem.Parameters.Add(parameter);                            
                        }
                        printParameters.ReportGroupInfo.Add(reportItem);
                    }
                    // Completes with the report after every group has been processed.
                    _AsyncResult.Complete(printParameters);
                }
                else
                {
                    // A folder with files but no XML descriptor completes with an empty report.
                    _AsyncResult.Complete(printParameters);
                }
            }
            else
            {
                _AsyncResult.Complete(printParameters);
            }                  
        }

        private void ReadParameterValue(string name, ReportParameter reportParameter, EditContextReference editContextRef, ref int numOfItems, ref int printItemcount)
        {
            // C# lambdas cannot capture ref parameters, so the counters are copied into locals for
            // the callback and written back after the read.
            int itemsCount = numOfItems;
            int printItemsCount = printItemcount;

            // One specifier asking only for the Value attribute of the named node.
            var readSpecifiers = new ReadSpecifierList()
                {
                    new ReadSpecifier(new NodeSpecifier( name, _IsOnline), AttributeType.Value),
                };
          
            // The callback clears Continue on each path it takes; that is what lets
            // Dispatcher.PushFrame below return.
            DispatcherFrame dispatcherFrame = new DispatcherFrame();

            // WaitOne blocks this thread until the read operation signals; the helper reads called
            // inside the callback each block on their own wait handle in the same way.
            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, readSpecifiers, true, 0, result =>
            {
                var response = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),
                    ResponseType = FdiResponseTypes.ItemRead,
                };

                try
                {
                    // Pre-increment, then float division to avoid integer truncation; e.g.
                    // itemsCount 2 and divisor 5 give 3 / 5 * 100 = 60.
                    short progressPercentage = (short)((float)++itemsCount / printItemsCount * 100);
                    _ProgressCallback(new ProgressInfo(progressPercentage));
                    
                    var operation = result as AsyncOperation;
                    if (operation != null)
                    {
                        // A cancelled operation throws here; the catch logs it and releases the
                        // frame, leaving this parameter unfilled.
                        operation.ThrowIfCancellationRequested();
                    }

                    response.ResponseData = _ServiceClientProxy.EndRead(result);

                    // A null response stops processing this parameter; its State and other fields
                    // stay unset.
                    if (response.ResponseData == null)
                    {
                        _Logger.Error("JobPrintParameters:BuildPrintReport:Unable to load the ItemValueResultCollection");
                        dispatcherFrame.Continue = false;
                        return;
                    }

                    // A response of any other type is treated like a null one.
                    ReadResultList itemvalueResultCollection = response.ResponseData as ReadResultList;
                    if (itemvalueResultCollection == null)
                    {
                        _Logger.Error("JobPrintParameters:BuildPrintReport:Unable to load the ItemValueResultCollection");
                        dispatcherFrame.Continue = false;
                        return;
                    }

                    // State is "Bad" if any result in the list has Bad status, otherwise "Good".
                    var readItemValueResult = itemvalueResultCollection.Find(R => R.StatusCode == uFDIStatusCode.Bad);
                    reportParameter.State = readItemValueResult != null ? "Bad" : "Good";

                    // Name is reset to empty before the label read, so a failed label read leaves
                    // it empty.
                    reportParameter.Name = string.Empty;
                    ReadParameterLabel(name, editContextRef, reportParameter, _IsOnline);

                    // Description is also reset first, so a failed help read leaves it empty.
                    reportParameter.Description = string.Empty;
                    ReadParameterDescription(name, editContextRef, reportParameter, _IsOnline);

                    reportParameter.Value = string.Empty;
                    // Only the first result is used; its inner value's ToString becomes the
                    // displayed value.
                    if (itemvalueResultCollection[0].Value != null)
                    {
                        reportParameter.Value = itemvalueResultCollection[0].Value.Value.ToString();
                    }

                    // Must run after Value is set: it receives the raw value text and may replace
                    // it with the matching enumeration label.
                    ReadParameterEnumeration(name, editContextRef, reportParameter, reportParameter.Value, _IsOnline);

                    ReadParameterRange(name, editContextRef, reportParameter, _IsOnline);

                    ReadParameterUnit(name, editContextRef, reportParameter, _IsOnline);

                    // Ends the pushed frame on the success path.
                    dispatcherFrame.Continue = false;
                }
                catch (Exception ex)
                {
                    _Logger.Exception($"uFDIDTM::Read:Failed to read the request,  ExceptionOccured => {ex.Message}", ex);
                    response.IsErrorResponse = true;
                    response.ResponseData = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    dispatcherFrame.Continue = false;
                }
            }, null).AsyncWaitHandle.WaitOne();
            // Runs a nested dispatcher loop until the callback has cleared Continue.
            Dispatcher.PushFrame(dispatcherFrame);
            // Copies the incremented count back to Execute so the next item's percentage continues
            // from here.
            numOfItems = itemsCount;
            printItemcount = printItemsCount;
        }

        /// <summary>
        /// Reads the UnitSymbol attribute and sets Unit only when the returned EUInfo has a
        /// non-empty display name; otherwise Unit keeps its prior value.
        /// </summary>
        private void ReadParameterUnit(string name, EditContextReference editContextRef, ReportParameter reportParameter,bool isOnline)
        {
            var readSpecifiers = new ReadSpecifierList()
                {
                    new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.UnitSymbol),
                };

            // Blocks on the wait handle only; unlike the value read, no dispatcher frame is
            // pushed.
            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, readSpecifiers, true, 0, result =>
            {
                var response = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),
                    ResponseType = FdiResponseTypes.ItemRead,
                };

                try
                {
                    var operation = result as AsyncOperation;
                    if (operation != null)
                    {
                        operation.ThrowIfCancellationRequested();
                    }

                    response.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (response.ResponseData == null)
                    {
                        _Logger.Error("JobPrintParameters:ReadParameterUnit:Unable to load the ResponseData");
                        return;
                    }

                    ReadResultList itemvalueResultCollection = response.ResponseData as ReadResultList;
                   
                    // An empty or non-list response, or a first result without a value, returns
                    // with Unit unchanged.
                    if (itemvalueResultCollection == null || itemvalueResultCollection[0].Value == null || itemvalueResultCollection[0].Value.Value == null)
                    {
                        return;
                    }

                    // A value that is not an EUInfo makes the cast yield null and the member
                    // access throw, which the catch below logs.
                    if (!string.IsNullOrEmpty((itemvalueResultCollection[0].Value.Value as EUInfo).DisplayName.Text))
                    {
                        reportParameter.Unit = (itemvalueResultCollection[0].Value.Value as EUInfo).DisplayName.Text;
                    }   
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterUnit:" ,ex);                    
                }
            }, null).AsyncWaitHandle.WaitOne();
        }

        /// <summary>
        /// display is the raw value text; when it equals an enumeration entry's index, the
        /// parameter's Value is replaced by that entry's label.
        /// </summary>
        private void ReadParameterEnumeration(string name, EditContextReference editContextRef, ReportParameter reportParameter, string display, bool isOnline)
        {
            var readSpecifiers = new ReadSpecifierList()
                {
                    new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.EnumEntries),
                };

            // Reads the EnumEntries attribute and blocks until the read signals.
            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, readSpecifiers, true, 0, result =>
            {
                var response = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),
                    ResponseType = FdiResponseTypes.ItemRead,
                };

                try
                {
                    var operation = result as AsyncOperation;
                    if (operation != null)
                    {
                        operation.ThrowIfCancellationRequested();
                    }

                    response.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (response.ResponseData == null)
                    {
                        _Logger.Error("JobPrintParameters:ReadParameterEnumeration:Unable to load the ResponseData");
                        return;
                    }

                    ReadResultList itemvalueResultCollection = response.ResponseData as ReadResultList;
                   
                    // Any missing level in the response leaves Value as the raw text.
                    if (itemvalueResultCollection == null || itemvalueResultCollection[0].Value == null || itemvalueResultCollection[0].Value.Value == null)
                    {
                        return;
                    }
                    
                    // Each entry that is an EnumValue is compared; there is no break, so if
                    // several indexes matched, the last one's label would win.
                    foreach (var value in ((itemvalueResultCollection[0].Value as ArrayValue<DataValue>).Value))
                    {

                        if (value is EnumValue)
                        {
                            EnumValue enumValue = value as EnumValue;
                            // Compares text, e.g. raw "2" matches index 2 and Value becomes that
                            // entry's label; with no match the raw text stays.
                            if (display.Equals(enumValue.Value.Index.ToString()))
                            {
                                reportParameter.Value = enumValue.Value.Label.Text;
                            }
                        }                        
                    }                  
                }
                catch (Exception ex)
                {
                    _Logger.Exception($"JobPrintParameters:ReadParameterEnumeration: {ex.Message}", ex);
                }
            }, null).AsyncWaitHandle.WaitOne();
        }


        /// <summary>
        /// Reads the Help attribute into Description; any null level in the response leaves the
        /// empty string set by the caller.
        /// </summary>
        private void ReadParameterDescription(string name, EditContextReference editContextRef, ReportParameter reportParameter, bool isOnline)
        {
            var readSpecifiers = new ReadSpecifierList()
                {
                    new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.Help),
                };

            // Blocks until the read signals; exceptions in the callback are only logged.
            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, readSpecifiers, true, 0, result =>
            {
                var response = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),
                    ResponseType = FdiResponseTypes.ItemRead,
                };

                try
                {
                    var operation = result as AsyncOperation;
                    if (operation != null)
                    {
                        operation.ThrowIfCancellationRequested();
                    }

                    response.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (response.ResponseData == null)
                    {
                        return;
                    }

                    ReadResultList itemvalueResultCollection = response.ResponseData as ReadResultList;
                   
                    if (itemvalueResultCollection == null || itemvalueResultCollection[0].Value == null || itemvalueResultCollection[0].Value.Value == null)
                    {
                        return;
                    }
                    reportParameter.Description = itemvalueResultCollection[0].Value.Value.ToString();
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterDescription:", ex);
                }
            }, null).AsyncWaitHandle.WaitOne();
        }

        /// <summary>
        /// Reads the Label attribute into Name; a null response or value leaves the empty string
        /// set by the caller.
        /// </summary>
        private void ReadParameterLabel(string name, EditContextReference editContextRef, ReportParameter reportParameter, bool isOnline)
        {
            var readSpecifiers = new ReadSpecifierList()
                {
                    new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.Label),
                };

            // Blocks until the read signals; exceptions in the callback are only logged.
            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, readSpecifiers, true, 0, result =>
            {
                var response = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),
                    ResponseType = FdiResponseTypes.ItemRead,
                };

                try
                {
                    var operation = result as AsyncOperation;
                    if (operation != null)
                    {
                        operation.ThrowIfCancellationRequested();
                    }

                    response.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (response.ResponseData == null)
                    {
                        return;
                    }

                    ReadResultList itemvalueResultCollection = response.ResponseData as ReadResultList;
                   
                    if (itemvalueResultCollection == null || itemvalueResultCollection[0].Value == null || itemvalueResultCollection[0].Value.Value == null)
                    {
                        return;
                    }
                    reportParameter.Name = itemvalueResultCollection[0].Value.Value.ToString();
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterLabel:", ex);
                }
            }, null).AsyncWaitHandle.WaitOne();
        }

       /// <summary>
       /// Reads the ValueRange attribute and expects an array whose element 0 is the lower and
       /// element 1 the upper limit.
       /// </summary>
       private void ReadParameterRange(string name, EditContextReference editContextRef, ReportParameter reportParameter, bool isOnline)
        {
            var readSpecifiers = new ReadSpecifierList()
                {
                    new ReadSpecifier(new NodeSpecifier(name, isOnline), AttributeType.ValueRange),
                };

            // Blocks until the read signals; exceptions in the callback are only logged.
            _ServiceClientProxy.BeginRead(_InstanceId, editContextRef, readSpecifiers, true, 0, result =>
            {
                var response = new FdiResponse()
                {
                    InvokeId = Guid.NewGuid().ToString(),
                    ResponseType = FdiResponseTypes.ItemRead,
                };

                try
                {
                    var operation = result as AsyncOperation;
                    if (operation != null)
                    {
                        operation.ThrowIfCancellationRequested();
                    }
                    response.ResponseData = _ServiceClientProxy.EndRead(result);

                    if (response.ResponseData == null)
                    {
                        _Logger.Error("JobPrintParameters:BuildPrintReport:Unable to load the ItemValueResultCollection");
                        return;
                    }

                    ReadResultList itemvalueResultCollection = response.ResponseData as ReadResultList;
                    // Unlike the other readers, only the first result's Value is checked here; the
                    // array check follows.
                    if (itemvalueResultCollection == null || itemvalueResultCollection[0].Value == null)
                    {
                        return;
                    }

                    // A value that is not an ArrayValue of DataValue casts to null and returns
                    // without limits.
                    ArrayValue<DataValue> arrayValue = itemvalueResultCollection[0].Value as ArrayValue<DataValue>;
                    if (arrayValue == null || arrayValue.Value == null)
                    {
                        return;
                    }

                    // Both limits are set only when both elements are non-null, e.g. elements 0
                    // and 100 give "0" and "100". An array with fewer than two elements throws on
                    // indexing, which the catch logs.
                    if (arrayValue.Value != null && arrayValue.Value[0] != null && arrayValue.Value[1] != null)
                    {
                        reportParameter.LowerLimitValue = arrayValue.Value[0].ToString();
                        reportParameter.UpperLimitValue = arrayValue.Value[1].ToString();
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Exception("JobPrintParameters:ReadParameterRange:", ex);
                }
            }, null).AsyncWaitHandle.WaitOne();
        }

    }
}
