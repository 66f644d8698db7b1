/*
 * Tests report and compare on the business object model through the Dtm fixture. The report test
 * reads values from the data set while offline. It then shows that a changed device value appears
 * only after Connect, and that an unknown report id yields null. The compare test checks that
 * equal lists give no difference and that a changed damping value gives exactly one detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using uDTM2.Base.Datatypes;
using uFDI.Infrastructure.Datatypes;
using Xunit;

namespace MelnoTor.Tests
{
    public class ReportAndCompareTests
    {
        [Fact]
        public void ReportGivesEachGroupWithItsParametersFromTheDataSetOrTheDevice()
        {
            var dtm = new Dtm();
            // Each call passes the report id, an empty string and a progress callback that does
            // nothing.
            Func<int, ReportParameters> report = id => dtm.Bo.EndReport(dtm.Bo.BeginReport(id, string.Empty, p => { }, null, null));

            ReportParameters offline = report(1);
            Assert.Equal(new[] { "Identification", "Measurement", "Alarms" }, offline.ReportGroupInfo.Select(group => group.GroupName));
            ReportParameter gas = offline.ReportGroupInfo[0].Parameters[1];
            Assert.Equal(("Gas", "Carbon monoxide", "Good"), (gas.Name, gas.Value, gas.State));
            ReportParameter high = offline.ReportGroupInfo[2].Parameters[1];
            Assert.Equal(("Alarm threshold high", "50", "ppm", "0", "1000"), (high.Name, high.Value, high.Unit, high.LowerLimitValue, high.UpperLimitValue));

            // Only the device changes; the data set still holds 50, so the next report shows 50
            // until connected.
            dtm.Device.SetValue("/ParameterSet/alarm_threshold_high", new FloatValue(60));
            Assert.Equal("50", report(1).ReportGroupInfo[2].Parameters[1].Value);
            dtm.Connect();
            Assert.Equal("60", report(1).ReportGroupInfo[2].Parameters[1].Value);
            // Report id 7 gives null rather than an empty report.
            Assert.Null(report(7));
        }

        [Fact]
        public void CompareFindsAChangedValue()
        {
            var dtm = new Dtm(false);
            // A factory gives each argument its own list and items, so changing other leaves the
            // first list at 2.
            Func<List<InstanceDataItem>> dataSet = () => new List<InstanceDataItem>
            {
                new InstanceDataItem { Name = "/ParameterSet/tag", Value = "GA-101" },
                new InstanceDataItem { Name = "/ParameterSet/damping", Value = 2f }
            };
            List<InstanceDataItem> other = dataSet();
            var equal = dtm.Bo.EndCompare(dtm.Bo.BeginCompare(Guid.Empty, dataSet(), other, p => { }, null, null));
            Assert.Equal((false, null), (equal.IsDifferent, equal.Details));

            other[1].Value = 3f;
            // With a null entry at the front, the result still has a single detail, so the null
            // adds no difference.
            other.Insert(0, null);
            var different = dtm.Bo.EndCompare(dtm.Bo.BeginCompare(Guid.Empty, dataSet(), other, p => { }, null, null));
            Assert.True(different.IsDifferent);
            // Values come back as text: 2f and 3f show as "2" and "3".
            Assert.Equal(("/ParameterSet/damping", "2", "3"), (different.Details.Single().Label, different.Details.Single().ValueInInstanceDataSet, different.Details.Single().ValueInReference));
        }
    }
}
