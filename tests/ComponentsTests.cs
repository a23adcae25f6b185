/*
 * xUnit tests of classification by filter ID, the filter list, measurement bookkeeping, value
 * collapsing and merging, and cloning of ComponentsDict. The expected names and IDs rest on the
 * classification data the library sees: Bus1 has nodes 1 and 5, and Lamp has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETTrendData;
using Xunit;

namespace ETTrendData.Tests
{
    public class ComponentsTests
    {
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0);

        static MeasurementData Measurement(int tagId, string tagName, string dataType, params float[] values)
        {
            MeasurementData m = new MeasurementData { TAGID = tagId, TagName = tagName, DataType = dataType };
            for (int i = 0; i < values.Length; i++)
                m.Values.Add(new ValuesData(values[i], T0.AddMinutes(i)));
            return m;
        }

        [Fact]
        public void ClassificationFollowsTheFilterId()
        {
            // -2 shows the component with its classification and -1 without it. A positive ID is a
            // node ID: Bus1 stays shown under 1 but is hidden under 5, and a component with no
            // classification is hidden.
            ComponentData all = new ComponentData("Bus1", -2);
            Assert.Equal(ComponentData.ShowClassification.ShowClassification, all.showClassification);
            Assert.Equal("HV::North", all.ClassificationString);
            Assert.Equal(new List<string> { "1", "5" }, all.GetClassificationIDs());
            Assert.Equal("5 : North", all.GetClassificationName("5"));
            Assert.Equal(string.Empty, all.GetClassificationName("7"));

            ComponentData noClassification = new ComponentData("Bus1", -1);
            Assert.Equal(ComponentData.ShowClassification.ShowNoClassification, noClassification.showClassification);
            Assert.Equal(-1, noClassification.id);
            Assert.Equal(string.Empty, noClassification.ClassificationString);

            ComponentData firstNode = new ComponentData("Bus1", 1);
            Assert.Equal(ComponentData.ShowClassification.ShowClassification, firstNode.showClassification);
            Assert.Equal(1, firstNode.id);

            Assert.Equal(ComponentData.ShowClassification.HideObject, new ComponentData("Bus1", 5).showClassification);
            ComponentData unclassified = new ComponentData("Lamp", 1);
            Assert.Equal(ComponentData.ShowClassification.HideObject, unclassified.showClassification);
            Assert.Empty(unclassified.GetClassificationIDs());
        }

        [Fact]
        public void ClassificationFiltersListTheCommittedVersion()
        {
            Dictionary<string, int> filters = ComponentData.GetAllClassificationConfig();
            Assert.Equal(new[] { "All", "All no classification", "Voltage", "Area" }, filters.Keys.ToArray());
            Assert.Equal(new[] { -2, -1, 1, 5 }, filters.Values.ToArray());
        }

        [Fact]
        public void MeasurementsAreAddedReplacedRemovedAndMerged()
        {
            ComponentData comp = new ComponentData("Bus1", -2);
            // Measurements are keyed by TAGID and DataType, e.g. "1Real": a second 1Real replaces
            // the first, while 1Status is a new entry, giving three.
            comp.AddMeasurement(Measurement(1, "Voltage", "Real"));
            MeasurementData replacement = Measurement(1, "Voltage", "Real", 1f);
            comp.AddMeasurement(replacement);
            comp.AddMeasurement(Measurement(1, "Voltage", "Status"));
            comp.AddMeasurement(Measurement(2, "Power", "Real", 1f, 2f));
            Assert.Equal(3, comp.Measurements.Count);
            Assert.Same(replacement, comp.Measurements["1Real"]);
            Assert.Equal("Bus1", replacement.ParentName);

            // Removal goes by tag name, so both 1Real and 1Status leave.
            comp.RemoveMeasurement("Voltage");
            Assert.Equal(new[] { "2Real" }, comp.Measurements.Keys.ToArray());

            ComponentData source = new ComponentData("Gen1", -2);
            MeasurementData newer = new MeasurementData { TAGID = 2, TagName = "Power", DataType = "Real" };
            newer.Values.Add(new ValuesData(9f, T0.AddMinutes(1)));
            newer.Values.Add(new ValuesData(8f, T0.AddMinutes(5)));
            source.AddMeasurement(newer);
            MeasurementData added = Measurement(3, "Current", "Real", 4f);
            source.AddMeasurement(added);
            // Target 2Real holds 1 at minute 0 and 2 at minute 1, and the source points at minutes
            // 1 and 5 replace it from minute 1 on, giving 1, 9, 8. 3Real, which the target lacks,
            // is taken by reference and re-parented.
            comp.Merge(source);

            MeasurementData merged = comp.Measurements["2Real"];
            Assert.Equal(new[] { 1f, 9f, 8f }, merged.Values.Select(v => v.Value).ToArray());
            Assert.Equal(T0.AddMinutes(5), merged.lastTimeScanned);
            Assert.Same(added, comp.Measurements["3Real"]);
            Assert.Equal("Bus1", added.ParentName);
        }

        [Fact]
        public void ValuesCollapseRunsAndMergeOnOverlap()
        {
            ValuesContainer values = new ValuesContainer();
            float[] input = { 5f, 5f, 5f, 7f };
            for (int i = 0; i < input.Length; i++)
                values.AddNew(new ValuesData(input[i], T0.AddMinutes(i)));
            Assert.Equal(new[] { 5f, 5f, 7f }, values.Select(v => v.Value).ToArray());
            Assert.Equal(new[] { T0, T0.AddMinutes(2), T0.AddMinutes(3) }, values.Select(v => v.Time).ToArray());

            ValuesContainer source = new ValuesContainer { new ValuesData(1f, T0.AddMinutes(2)), new ValuesData(2f, T0.AddMinutes(4)) };
            // The source starts at minute 2, so the target keeps only minute 0 and takes both
            // source points; an empty source changes nothing.
            values.Merge(source);
            Assert.Equal(new[] { 5f, 1f, 2f }, values.Select(v => v.Value).ToArray());
            values.Merge(new ValuesContainer());
            Assert.Equal(3, values.Count);
        }

        [Fact]
        public void CloneIsIndependentAndMergeTakesMissingComponentsByReference()
        {
            ComponentsDict source = new ComponentsDict();
            source.Add("Bus1", new ComponentData("Bus1", -1));
            source["Bus1"].AddMeasurement(Measurement(1, "Voltage", "Real", 1f, 2f));
            source.Add("Gen1", new ComponentData("Gen1", 5));

            // Clone copies components and value lists, so adding to or removing from the clone
            // leaves the source as it was.
            ComponentsDict clone = (ComponentsDict)source.Clone();
            Assert.Equal(ComponentData.ShowClassification.ShowNoClassification, clone["Bus1"].showClassification);
            Assert.Equal(ComponentData.ShowClassification.ShowClassification, clone["Gen1"].showClassification);
            clone["Bus1"].Measurements["1Real"].Values.Add(new ValuesData(3f, T0.AddMinutes(9)));
            clone.Remove("Gen1");
            Assert.Equal(2, source["Bus1"].Measurements["1Real"].Values.Count);
            Assert.Equal(3, clone["Bus1"].Measurements["1Real"].Values.Count);
            Assert.True(source.ContainsKey("Gen1"));

            // Gen1, missing from the clone, is taken as the same object, and Bus1's source points,
            // starting at minute 0, replace all three clone points.
            clone.Merge(source);
            Assert.Same(source["Gen1"], clone["Gen1"]);
            Assert.Equal(new[] { 1f, 2f }, clone["Bus1"].Measurements["1Real"].Values.Select(v => v.Value).ToArray());
        }
    }
}
