/*
 * Compares the instance data set held by the DTM with values read from the device, and completes
 * the job with an FDT ComparisonResult. Execute calls GetParameterCollection for the offline
 * context and then for the online one. Each call browses one fixed menu node, reads every node
 * under it, and blocks by pushing a DispatcherFrame until the asynchronous browse and read
 * callbacks clear it. The two lists are matched by node path and their values are compared as
 * strings, with each mismatch becoming a ComparisonDetails entry. Empty offline or online data, or
 * a lost connection, ends the job with no difference reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fdt.Dtm.Comparison;
using uDTM.Common;
using uDTM.Common.DataContracts;
using uDTM.Common.JobManager;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DeviceBO.Interfaces;
using uFdiDtm.DataContracts;
using System.Windows.Threading;
using uFDI.Infrastructure.Datatypes;

namespace MelnoTor.Bo.Jobs
{

    /// <summary>
    /// Class to perform the online comparison,which compares the value from the database and the device.
    /// </summary>
    public class JobOnlineCompare : Job
    {
        private IFdiService _FdiService;
        private ILogger _Log;
        private ProgressCallback _ProgressCallBack;
        private string _InstanceId;
        private const string EXCEPTIONMESSAGE = "Failed to get Parameters";


        /// <summary>
        /// A constructor which initilizes the data members are assigned with the parameters 
        /// </summary>
        /// <param name="jobManager">IJobManager object to register the asynchronous call</param>
        /// <param name="fdiService">IFdiService object</param>
        /// <param name="instanceId">string object to identify the data associated to a device instance uniquely</param>
        /// <param name="logger">ILogger interface object to log the messages to traces</param>
        /// <param name="progressCallback">ProgressCallback object</param>
        public JobOnlineCompare(IJobManager jobManager, IFdiService fdiService, string instanceId, ILogger logger, ProgressCallback progressCallback)
            : base(jobManager)
        {
            // Stored without checks; a null service is caught at the start of Execute.
            this._FdiService = fdiService;
            this._InstanceId = instanceId;
            this._Log = logger;
            this._ProgressCallBack = progressCallback;
        }

        /// <summary>
        ///  Execution of the Job  
        /// </summary>
        protected override void Execute()
        {
            ComparisonResult result = new ComparisonResult();

            // Without a service the result is completed as newly constructed, with nothing
            // compared and nothing logged.
            if (_FdiService == null)
            {
                _AsyncResult.Complete(result);
                return;
            }

            // Offline context gives the stored instance values. Because GetParameterCollection
            // blocks, this read finishes before the online read starts.
            List<InstanceDataParameter> InstanceParams = GetParameterCollection(EditContextReference.OfflineParameters);
            // Null means the browse could not be started and empty means nothing was read. Either
            // way there is nothing to compare, so an empty detail list with IsDifferent false is
            // returned.
            if (InstanceParams == null || InstanceParams.Count() <= 0)
            {
                _Log.Error("JobOnlineCompare::OnlineCompare: No instance parameters found to compare the data.");
                result.Details = new Fdt.FdtList<ComparisonDetails>();
                result.IsDifferent = false;
                _AsyncResult.Complete(result);
                return;
            }

            // Device side: these reads use the online context and node specifiers built with the
            // isLive flag set.
            List<InstanceDataParameter> OnlineParams = GetParameterCollection(EditContextReference.OnlineParameters);

            // Unlike the offline case, Details is set to null here rather than to an empty list.
            if (OnlineParams == null || OnlineParams.Count() <= 0)
            {
                result.Details = null;
                result.IsDifferent = false;
                _AsyncResult.Complete(result);
                return;
            }

            // If any single online read reports BadCommunicationLost, the whole comparison is
            // abandoned and reported as not different with null details, so an unreachable device
            // never shows up as a mismatch.
            foreach (InstanceDataParameter onlineparameter in OnlineParams)
            {
                if ((onlineparameter.Value as ReadResult).StatusCode == StatusCode.BadCommunicationLost)
                {
                    result.Details = null;
                    result.IsDifferent = false;
                    _AsyncResult.Complete(result);
                    return;
                }
            }

            uint diffCount = 0;
            // Stays true unless a matched pair differs; offline parameters with no online
            // counterpart do not change it.
            bool isEqual = true;
            foreach (InstanceDataParameter instanceParameter in InstanceParams)
            {
                if (instanceParameter == null)
                    continue;

                // Matched by node path. Find takes the first online entry with that name, and an
                // offline parameter with no match is skipped rather than reported. Online entries
                // with no offline counterpart are never examined.
                InstanceDataParameter onlineParameter = OnlineParams.ToList().Find(S => S.Name.Equals(instanceParameter.Name));
                if (onlineParameter != null)
                {
                    // A missing ReadResult, DataValue or inner value becomes an empty string, so a
                    // null on one side and an empty string on the other compare equal.
                    string dataManagementValue = onlineParameter.Value == null || (onlineParameter.Value as ReadResult).Value == null || (onlineParameter.Value as ReadResult).Value.Value == null ?
                                                                                                        string.Empty : (onlineParameter.Value as ReadResult).Value.Value.ToString();

                    string instanceValue = instanceParameter.Value == null || (instanceParameter.Value as ReadResult).Value == null || (instanceParameter.Value as ReadResult).Value.Value == null  ?
                                                                                                    string.Empty  : (instanceParameter.Value as ReadResult).Value.Value.ToString();
                    
                    // Ordinal comparison of the text forms. For example, offline 5 against online
                    // 7 gives the descriptor "Dtm value = 5, Device value = 7", with the device
                    // text stored in ValueInReference.
                    if (!dataManagementValue.Equals(instanceValue))
                    {
                        isEqual = false;
                        String label = String.Format("Dtm value = {0}, Device value = {1}", instanceValue, dataManagementValue);
                        ComparisonDetails compareDetails = new ComparisonDetails()
                        {
                            Label = onlineParameter.Name,
                            ValueInInstanceDataSet = instanceValue,
                            ValueInReference = dataManagementValue,
                            Descriptor = label,
                        };
                        // Details is created on the first mismatch, so when nothing differs it
                        // keeps whatever the new ComparisonResult held.
                        if (result.Details == null)
                        {
                            result.Details = new Fdt.FdtList<ComparisonDetails>();
                        }
                        result.Details.Add(compareDetails);
                        result.IsDifferent = true;
                        diffCount++;
                    }
                }
            }
            // IsDifferent is forced false when no pair differed; otherwise it was already set true
            // inside the loop.
            if (isEqual)
            {
                result.IsDifferent = false;
                _Log.Debug("JobOnlineCompare::Compare: Values are equal");
            }
            else
            {
                _Log.Debug("JobOnlineCompare::Compare: Values are not equal");
            }
            _AsyncResult.Complete(result);
            
        }


        /// <summary>
        /// This function returns the list of parameters available in the context provided
        /// </summary>
        /// <param name="editContextRef">EditContextReference object</param>
        /// <returns></returns>
        private List<InstanceDataParameter> GetParameterCollection(EditContextReference editContextRef)
        {
            if (this._FdiService == null)
            {
                _Log.Error("JobOnlineCompare::GetParameterCollection:Failed to get Parameter Collection. FDA Configuration Object is null");
                return null;
            }
            // Filled from the read callback while this thread waits in the dispatcher frame, and
            // returned only after the frame ends.
            List<InstanceDataParameter> parameters = new List<InstanceDataParameter>();
            // Every completion path below sets Continue to false, which is what lets PushFrame at
            // the end return.
            DispatcherFrame readframe = new DispatcherFrame();
            try
            {
                // Fixed menu node whose children are the compared parameters; the same path is
                // browsed in both contexts.
                NodeSpecifier nodeSpecifier = new NodeSpecifier("/upload_from_device_root_menu/download_variables", true);
                _FdiService.BeginBrowse(_InstanceId, editContextRef, nodeSpecifier, (result) =>
                {
                    try
                    {
                        uDTMList<BrowseResult> browseResults = _FdiService.EndBrowse(result);
                        if (browseResults != null && browseResults.Count > 0)
                        {
                            try
                            {
                                bool isLive = editContextRef == EditContextReference.OnlineParameters;
                                uDTMList<ReadSpecifier> readspecifiers = new uDTMList<ReadSpecifier>();
                                foreach (BrowseResult browseresult in browseResults)
                                {
                                    if (browseresult != null)
                                    {
                                        // Null browse entries are skipped, so readspecifiers holds
                                        // only non-null specifiers.
                                        readspecifiers.Add(new ReadSpecifier(new NodeSpecifier(browseresult.NodePath, isLive), AttributeType.Value));
                                    }
                                }

                                if (readspecifiers.Count > 0)
                                {
                                    // One batched read of all browsed nodes, in the same edit
                                    // context as the browse.
                                    _FdiService.BeginRead(_InstanceId, editContextRef, readspecifiers, false, 1000, (result1) =>
                                    {
                                        try
                                        {
                                            uDTMList<ReadResult> readResults = _FdiService.EndRead(result1);
                                            if (readResults != null && readResults.Count > 0)
                                            {
                                                int index = 0;
                                                // Results are paired with specifiers by position. If
                                                // readResults is shorter than the list, the indexer
                                                // throws, the catch logs it, and the entries added
                                                // so far are kept.
                                                foreach (ReadSpecifier readspecifier in readspecifiers)
                                                {
                                                    if (readspecifier != null)
                                                    {
                                                        // Name is the full node path, which Execute uses as
                                                        // the key to match offline and online entries.
                                                        InstanceDataParameter dataparameter = new InstanceDataParameter()
                                                        {
                                                            Name = readspecifier.Node.NodePath,
                                                            Value = readResults[index],
                                                        };
                                                        parameters.Add(dataparameter);
                                                        index++;
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _Log.Exception("JobOnlineCompare::GetParameterCollection:" + EXCEPTIONMESSAGE + ", exception occured", ex);
                                        }
                                        finally
                                        {
                                            // Runs whether EndRead succeeds or fails, so the
                                            // waiting frame ends once the read callback has run.
                                            readframe.Continue = false;   
                                        }
                                    }, null);
                                }
                                else
                                {
                                    readframe.Continue = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                _Log.Exception("JobOnlineCompare::GetParameterCollection:" + EXCEPTIONMESSAGE + ", exception occured", ex);
                                readframe.Continue = false;
                            }
                        }
                        else
                        {
                            // Browse returned nothing, so the frame ends and an empty list, not
                            // null, is returned.
                            readframe.Continue = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _Log.Exception("JobOnlineCompare::GetParameterCollection:" + EXCEPTIONMESSAGE + ", exception occured", ex);
                        readframe.Continue = false;
                    }
               }, null);

            }
            catch (Exception ex)
            {
                // A synchronous failure returns null here, before PushFrame, so the thread is not
                // held in the frame.
                _Log.Exception("JobOnlineCompare::GetParameterCollection:" + EXCEPTIONMESSAGE + ", exception occured", ex);
                readframe.Continue = false;
                return null;
            }
            // Runs a nested dispatcher loop on this thread until a callback sets Continue to
            // false; if that has already happened, it returns at once.
            Dispatcher.PushFrame(readframe);
            return parameters;

        }

        /// <summary>
        /// This function releases the resources held by this object
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Drops the logger and progress callback references only on explicit disposal; the
                // base implementation is called in both cases.
                _Log = null;
                _ProgressCallBack = null;
            }
            base.Dispose(disposing);
        }
    }
}
