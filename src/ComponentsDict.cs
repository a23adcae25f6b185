/*
 * Holds trend data as a tree of components keyed by name, each holding measurements keyed by tag
 * id plus data type, each holding a time-ordered list of samples. Clone rebuilds the tree with new
 * component and measurement objects. Merge at each level folds incoming data into existing
 * entries, and at the bottom ValuesContainer.Merge replaces the older series from the first sample
 * the newer one covers. Components look up their classification through one integration library
 * object, created on first use and shared by every instance, and that lookup decides whether a
 * component is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OtiCommon;
using System.Threading.Tasks;

namespace ETTrendData
{
    public class ComponentsDict : Dictionary<string, ComponentData>, ICloneable
    {
        /// <summary>
        /// Builds new ComponentData and MeasurementData objects, but the samples are copied by
        /// merging into an empty container, which appends the same ValuesData references, so
        /// editing a sample in one tree shows in the other. The constructor call also repeats the
        /// classification lookup for each component.
        /// </summary>
        public object Clone()
        {
            ComponentsDict newCompsDict = new ComponentsDict();
            foreach (string compName in this.Keys)
            {
                ComponentData compData = this[compName];
                ComponentData newCompData = new ComponentData(compData.Name, compData.id);
                newCompsDict.Add(compName, newCompData);
                foreach (string tagKey in compData.Measurements.Keys)
                {
                    MeasurementData tagData = compData.Measurements[tagKey];
                    MeasurementData newTagData = new MeasurementData();
                    newTagData.TAGID = tagData.TAGID;
                    newTagData.TagName = tagData.TagName;
                    newTagData.IOType = tagData.IOType;
                    newTagData.DBID = tagData.DBID;
                    newTagData.DataType = tagData.DataType;
                    newTagData.Values.Merge(tagData.Values);
                    newTagData.lastTimeScanned = tagData.lastTimeScanned;
                    newCompData.AddMeasurement(newTagData);
                }
            }
            return newCompsDict;
        }

        /// <summary>
        /// Components missing here are added as the source's own objects, so afterwards both
        /// dictionaries share them; components present in both have their measurements merged.
        /// </summary>
        public void Merge(ComponentsDict Source)
        {
            foreach (string compName in Source.Keys)
            {
                ComponentData newCompData = Source[compName];
                if(this.ContainsKey(compName))
                    this[compName].Merge(newCompData);
                else
                    this.Add(compName, newCompData);
            }
        }
    }

    public class ComponentData
    {
        private static EtapScada.ScadaIntegrationLibrary scadaLib;

        public enum ShowClassification { HideObject = 0, ShowNoClassification = 1, ShowClassification = 2 }

        public string Name;

        public Dictionary<string, EtapScada.ClassificationNode> classifiction;
        private string classification;

        public Dictionary<string, MeasurementData> Measurements = new Dictionary<string, MeasurementData>();

        /// <summary>
        /// ID selects the filter: -2 shows the component with its classification path and -1 shows
        /// it without, matching the two fixed entries of GetAllClassificationConfig. Any other
        /// value shows the component only when its first classification node has that ID; otherwise
        /// it is hidden and id keeps its default of 0. For example, ID 7 with a first node of ID 7
        /// stores 7 and shows the path.
        /// </summary>
        public ComponentData(string name, int ID)
        {
            classifiction = GetClassification(name);
            Name = name;
            if (ID == -1) 
            {
                id = ID;
                showClassification = ShowClassification.ShowNoClassification;
            }
            else if (ID == -2)
            {
                id = ID;
                showClassification = ShowClassification.ShowClassification;
            }
            else
            {
                if (classifiction.Count > 0)
                {
                    if (classifiction.ElementAt(0).Value.ID == ID)
                    {
                        id = ID;
                        showClassification = ShowClassification.ShowClassification;
                    }
                    else
                        showClassification = ShowClassification.HideObject;
                }
                else
                    showClassification = ShowClassification.HideObject;
            }
        }
        public int id { get; private set; }

        /// <summary>
        /// Joins node names in dictionary order with :: and drops the trailing separator, so names
        /// A and B give A::B:: cut to A::B. Only the ShowClassification mode produces text; the
        /// other modes return an empty string.
        /// </summary>
        public string ClassificationString {
            get {
                string returnStr = String.Empty;
                if (showClassification == ShowClassification.ShowClassification)
                {
                    foreach (KeyValuePair<string, EtapScada.ClassificationNode> kv in  classifiction)
                    {
                        returnStr = returnStr + kv.Value.Name + "::";
                    }
                    if(returnStr.Length > 1)
                        return returnStr.Substring(0, returnStr.Length - 2);
                }
                return returnStr;

        } }
        public ShowClassification showClassification { get; set; }

        /// <summary>
        /// The key is computed from TAGID and DataType at the moment of the call, so both must be
        /// set before adding. Removing first lets a measurement with the same key replace the old
        /// one instead of making Add throw.
        /// </summary>
        public void AddMeasurement(MeasurementData measurement)
        {
            Measurements.Remove(measurement.GetKey);
            measurement.SetParent(this);
            Measurements.Add(measurement.GetKey, measurement);
        }

        /// <summary>
        /// A tag present in both has its samples merged into the existing object; a new tag is
        /// added as the source's own object. Either way the source measurement is then reparented
        /// to this component.
        /// </summary>
        public void Merge(ComponentData newCompData)
        {
            foreach (string tagKey in newCompData.Measurements.Keys)
            {
                MeasurementData measurement = newCompData.Measurements[tagKey];
                if (Measurements.ContainsKey(tagKey))
                    Measurements[tagKey].Merge(measurement);
                else
                    Measurements.Add(tagKey, measurement);

                measurement.SetParent(this);
            }
        }

        /// <summary>
        /// Matches on TagName rather than on the dictionary key and removes every match; keys are
        /// gathered first because removing while enumerating the dictionary would throw.
        /// </summary>
        public void RemoveMeasurement(string MeasurementName)
        {
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, MeasurementData> KeyValue in Measurements)
            {
                if (KeyValue.Value.TagName.Equals(MeasurementName))
                {
                    keys.Add(KeyValue.Key);
                }
            }

            foreach (string key in keys)
            {
                Measurements.Remove(key);
            }
        }

        /// <summary>
        /// Returns the choices for the classification filter: the two fixed entries first, then one
        /// per top-level hierarchy node that has a child, mapped to that child's ID, which the
        /// constructor later compares. A repeated node name makes Add throw.
        /// </summary>
        public static Dictionary<string, int> GetAllClassificationConfig()
        {
            Dictionary<string, int> returnDict = new Dictionary<string, int>();
            if(scadaLib == null)
                scadaLib = EtapScada.ScadaIntegrationLibrary.GetDefaultScadaIntegrationLibraryObject(String.Empty);
            string version = scadaLib.GetCommittedVersionName();
            EtapScada.ClassificationData version_classification = null;
            scadaLib.GetClassificationsForVersion(version, out version_classification);
            returnDict.Add("All", -2);
            returnDict.Add("All no classification", -1);
            if (version_classification != null && version_classification.Hierarchy != null)
                foreach (var val in version_classification.Hierarchy)
                {
                    if(val.child != null)
                        returnDict.Add(val.Name, val.child.ID);
                }
            return returnDict;
        }

        private Dictionary<string, EtapScada.ClassificationNode> GetClassification(string ComponentName)
        {
            Dictionary<string, EtapScada.ClassificationNode> returnDict = new Dictionary<string, EtapScada.ClassificationNode>();
            if (scadaLib == null)
                scadaLib = EtapScada.ScadaIntegrationLibrary.GetDefaultScadaIntegrationLibraryObject(String.Empty);
            // Task.Run with .Result blocks until the library call finishes; a failure surfaces
            // here as an AggregateException.
            SecuredDictionary<string, EtapScada.ClassificationNode> classifictiondata = Task.Run(() => scadaLib.getClassification(ComponentName)).Result;
            if(classifictiondata != null)
                foreach (KeyValuePair<string, EtapScada.ClassificationNode> val in classifictiondata)
                {
                    if(val.Value != null)
                        returnDict.Add(val.Key, val.Value);
                }
            return returnDict;
        }

        public List<string> GetClassificationIDs()
        {
            return classifiction.Keys.ToList();
        }

        /// <summary>
        /// Returns text such as 12 : X for a known key, or an empty string when the key is absent.
        /// </summary>
        public string GetClassificationName(string ID)
        {
            string returnStr = String.Empty;
            if (classifiction.ContainsKey(ID))
                returnStr = ID + " : " + classifiction[ID].Name;
            return returnStr;
        }
    }

    public class MeasurementData
    {
        /// <summary>
        /// Tag id followed by data type, so TAGID 12 with DataType Real gives 12Real;
        /// AddMeasurement files measurements under this key, and Merge matches on those keys.
        /// </summary>
        public string GetKey {
            get
            {
                return TAGID.ToString() + DataType;
            }
        }

        private ComponentData Parent;
        public void SetParent(ComponentData parent) { Parent = parent; }
        /// <summary>
        /// Throws if read before SetParent has been called.
        /// </summary>
        public string ParentName { get { return Parent.Name; } }

        public int TAGID;
        public string TagName;
        public string DataType;
        public string IOType;
        public string DBID; 


        /// <summary>
        /// Defaults to one day before the object was created until a merge brings newer samples.
        /// </summary>
        public DateTime lastTimeScanned = DateTime.Now.AddDays(-1);
        public ValuesContainer Values= new ValuesContainer();

        /// <summary>
        /// Records the time of the incoming series' last sample before merging, which takes that
        /// series to be in time order.
        /// </summary>
        public void Merge(MeasurementData newMeasData)
        {             
            if (newMeasData.Values != null && newMeasData.Values.Count > 0)
                this.lastTimeScanned = newMeasData.Values.Last().Time;

            this.Values.Merge(newMeasData.Values);
        }

    }

    public class ValuesData
    {
        public float Value;
        public float Min;
        public float Max;
        public DateTime Time;

        public ValuesData(float value, DateTime time)
        {
            this.Value = value;
            this.Time = time;
        }
        public ValuesData(DateTime time, float valueAvg, float valueMin, float valueMax)
        {
            this.Value = valueAvg;
            this.Time = time;
            this.Min = valueMin;
            this.Max = valueMax;
        }
    }

    public class ValuesContainer : List<ValuesData>
    {
        /// <summary>
        /// True while the last appended sample repeats the value before it, so a run of equal
        /// values is kept as its first and latest points.
        /// </summary>
        private bool overlap = false;
        /// <summary>
        /// Trace for values 5, 5, 5, 6: the first 5 is added; the second 5 is added and sets
        /// overlap; the third replaces the second; 6 is added and clears overlap. That leaves 5, 5,
        /// 6, the two 5s carrying the first and third timestamps. Values are compared with exact
        /// float equality.
        /// </summary>
        public void AddNew(ValuesData newData)
        { 
            if(this.Count == 0)
            {
                this.Add(newData);
                return;
            }
            if(this[this.Count-1].Value == newData.Value)
            {
                if (!overlap)
                {
                    this.Add(newData);
                }
                else
                {
                    this[this.Count - 1] = newData;
                }
                overlap = true;
            }
            else
            {
                this.Add(newData);
                overlap = false;
            }
        }

        /// <summary>
        /// Both lists are taken to be in time order. Everything from the first sample at or after
        /// the source's first time is dropped, then the source is appended. With times 1, 2, 3, 4
        /// here and 3, 5 in the source, the result is 1, 2, 3, 5, with 3 taken from the source.
        /// </summary>
        public void Merge(ValuesContainer Source)
        {
            if (Source == null || Source.Count == 0)
                return;

            ValuesData firstItem = this.Find((x) => x.Time >= Source[0].Time);
            if (firstItem != null)
            {
                int index = this.IndexOf(firstItem);
                this.RemoveRange(index, this.Count - index);
            }
            this.AddRange(Source);
        }
    }
}
