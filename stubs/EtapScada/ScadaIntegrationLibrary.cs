// Stand-in for the maker's SCADA integration library, which no registry serves. It answers from
// the data file ScadaClassification.txt in the program's folder, one entry a line, fields split by '|':
//   version|<committed version name>
//   hierarchy|<version>|<entry name>|<child node ID>|<child node name>
//   component|<component name>|<node ID>|<node name>      (a component's nodes in their order)
// Empty lines and lines starting with '#' are skipped.
using System;
using System.Collections.Generic;
using System.IO;
using OtiCommon;

namespace EtapScada
{
    public class ClassificationNode
    {
        public int ID;
        public string Name;
        public ClassificationNode child;
    }

    public class ClassificationData
    {
        public List<ClassificationNode> Hierarchy = new List<ClassificationNode>();
    }

    public class ScadaIntegrationLibrary
    {
        private string committedVersion;
        private readonly Dictionary<string, ClassificationData> versions = new Dictionary<string, ClassificationData>();
        private readonly Dictionary<string, List<ClassificationNode>> components = new Dictionary<string, List<ClassificationNode>>();

        public static ScadaIntegrationLibrary GetDefaultScadaIntegrationLibraryObject(string projectName)
        {
            ScadaIntegrationLibrary lib = new ScadaIntegrationLibrary();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScadaClassification.txt")))
            {
                string[] f = line.Split('|');
                if (f[0] == "version")
                    lib.committedVersion = f[1];
                else if (f[0] == "hierarchy")
                {
                    if (!lib.versions.ContainsKey(f[1]))
                        lib.versions.Add(f[1], new ClassificationData());
                    lib.versions[f[1]].Hierarchy.Add(new ClassificationNode { Name = f[2], child = new ClassificationNode { ID = int.Parse(f[3]), Name = f[4] } });
                }
                else if (f[0] == "component")
                {
                    if (!lib.components.ContainsKey(f[1]))
                        lib.components.Add(f[1], new List<ClassificationNode>());
                    lib.components[f[1]].Add(new ClassificationNode { ID = int.Parse(f[2]), Name = f[3] });
                }
            }
            return lib;
        }

        public string GetCommittedVersionName()
        {
            return committedVersion;
        }

        public void GetClassificationsForVersion(string version, out ClassificationData classifications)
        {
            versions.TryGetValue(version ?? string.Empty, out classifications);
        }

        /// <summary>
        /// The component's classification nodes keyed by node ID as text, in the component's order;
        /// null for a component without classification.
        /// </summary>
        public SecuredDictionary<string, ClassificationNode> getClassification(string componentName)
        {
            List<ClassificationNode> nodes;
            if (!components.TryGetValue(componentName, out nodes))
                return null;
            SecuredDictionary<string, ClassificationNode> result = new SecuredDictionary<string, ClassificationNode>();
            foreach (ClassificationNode node in nodes)
                result.Add(node.ID.ToString(), node);
            return result;
        }
    }
}
