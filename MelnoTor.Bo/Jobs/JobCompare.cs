/*
 * Compares two lists of instance-data items by parameter name and reports each value that differs.
 * Execute runs Compare and completes the job's async result with the ComparisonResult it returns,
 * also in the failure cases Compare handles itself, so those end with a result object rather than
 * an exception. For every item in _DataSet that has a value, Compare takes the first item of the
 * same name in _DataSetToCompare and records a ComparisonDetails entry when the values differ. It
 * also reports progress through the optional callback.
 */
using System;
using System.Collections.Generic;

using Fdt;
using Fdt.Dtm.Comparison;
using uDTM.Common.JobManager;
using uDTM.Common;

using uDTM2.Base.Constants;
using uDTM2.Base.Datatypes;

namespace MelnoTor.Bo.Jobs
{ 
    public class JobCompare : Job
    {
        /// <summary>
        /// Member variable of type ILogger 
        /// </summary>
        ILogger _Log;

        /// <summary>
        /// Member variable of type ProgressCallback
        /// </summary>
        ProgressCallback _ProgressCallBack;

        /// <summary>
        /// Member variable which holds Instance data
        /// </summary>
        List<uDTM2.Base.Datatypes.InstanceDataItem> _DataSet;

        /// <summary>
        /// Member variable which holds otherInstance data
        /// </summary>
        List<uDTM2.Base.Datatypes.InstanceDataItem> _DataSetToCompare;
        
        /// <summary>
        /// Parameterised constructor for CompareJob class
        /// </summary>
        /// <param name="jobManager">jobmanager interface object</param>
        /// <param name="logger">Instance of ILogger</param>
        /// <param name="progressCallback">Instance of ProgressCallBack</param>
        /// <param name="dataSet">Instance dataset</param>
        /// <param name="dataSetToCompare">dataset which is to be compared</param>
        public JobCompare(IJobManager jobManager, ILogger logger, ProgressCallback progressCallback, List<InstanceDataItem> dataSet, List<InstanceDataItem> dataSetToCompare) : base(jobManager)
        {
            _Log = logger;
            _ProgressCallBack = progressCallback;
            _DataSet = dataSet;
            _DataSetToCompare = dataSetToCompare;
        }

        /// <summary>
        /// Method to Execute compare job
        /// </summary>
        protected override void Execute()
        {
            ((AsyncOperation<object>)_AsyncResult).Complete(Compare());
        }

        /// <summary>
        /// Method to Compare the instance
        /// </summary>
        /// <returns>returns ComparisonResult</returns>
        ComparisonResult Compare()
        {
            ComparisonResult compareResult = new ComparisonResult
            {
                Details = new FdtList<ComparisonDetails>()
            };

            // Either list being null returns the fresh result: IsDifferent at its default and an
            // empty Details list, unlike the equal case below, where Details is null.
            if (_DataSet == null || _DataSetToCompare == null)
            {
                _Log.Error("JobCompare :: Compare:Failed to process the comparison, DataSet or OtherDataSet to Compare is null or invalid");
                return compareResult;
            }

            try
            {
                bool isDifferent = false;
                int performedCompareCount = 0;
                var maxCountDataSet = _DataSet.Count;
                foreach (InstanceDataItem instanceParameter in _DataSet)
                {
                    if (instanceParameter == null || instanceParameter.Value == null)
                    {
                        continue;
                    }

                    // Cancellation is checked before each counted item, so a cancel stops the loop
                    // between items.
                    ThrowIfCancellationRequested();
                    performedCompareCount++;
                    // The float cast keeps 1/4 from truncating to 0. Items skipped for a null
                    // entry or value are not counted but stay in the denominator, so for four
                    // items with one null value the reported steps are 25, 50 and 75.
                    short percentage = (short)((float)performedCompareCount / maxCountDataSet * 100);

                    _ProgressCallBack?.Invoke(new uDTM.Common.DataContracts.ProgressInfo(percentage));

                    // Only the first item with an equal name is used; parameters absent from the
                    // other list, or present only there, produce no detail.
                    InstanceDataItem otherDataSetParameter = _DataSetToCompare.Find(D => D != null && D.Name.Equals(instanceParameter.Name));

                    if (otherDataSetParameter != null && !instanceParameter.Value.Equals(otherDataSetParameter.Value))
                    {
                        isDifferent = true;
                        compareResult.IsDifferent = true;
                        string message = string.Format("Instance value = {0}, Other Instance value = {1}", instanceParameter.Value, otherDataSetParameter.Value);
                        ComparisonDetails detail = new ComparisonDetails { Label = instanceParameter.Name, ValueInInstanceDataSet = instanceParameter.Value.ToString(), ValueInReference = otherDataSetParameter.Value.ToString(), Descriptor = message };
                        compareResult.Details.Add(detail);
                    }
                }
                // When nothing differed, Details is set to null rather than left as an empty list.
                if (!isDifferent)
                {
                    compareResult.IsDifferent = false;
                    compareResult.Details = null;
                    _Log.Info("JobCompare::Compare: Values are equal");
                    return compareResult;
                }
                else
                {
                    _Log.Info("JobCompare::Compare: Values are not equal");
                }

            }
            catch (AsyncOperationCancelledException exception)
            {
                // Cancellation is logged like any other error, and the partial result gathered so
                // far is still returned and passed to Complete.
                _Log.Exception(string.Format("JobCompare::Compare:Exception occured => {0}", exception.Message), exception);
            }
            catch (Exception exception)
            {
                _Log.Exception(string.Format("JobCompare::Compare:Exception occured => {0}", exception.Message), exception);
            }

            return compareResult;
        }

        /// <summary>
        /// Method to Dispose all elements
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // References are released only when disposing; the base class disposal runs in both
            // cases.
            if (disposing)
            {
                _ProgressCallBack = null;
                _DataSet = null;
                _DataSetToCompare = null;
                _Log = null;
            }
            base.Dispose(disposing);
        }
    }
}
