/*
 * Represents one filter in a project's file tree: its name, extension list, files, child filters
 * and the chain of ancestors from the top level down. Parse builds a subtree from a .vcproj Filter
 * element, and IsFileIn searches a subtree so that a project can tell whether it lists a file.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace obdenia.com.SlnSynchro
{
    public class VCProjectFileFilter
    {
        public string filterName = "";
        /// <summary>
        /// Extension list taken from the Filter attribute, a Default_Filter line or an Extensions
        /// element; it may stay null.
        /// </summary>
        public string fileFilter;
        /// <summary>
        /// Ancestors ordered from the top level down, excluding this filter; empty for a top-level
        /// filter.
        /// </summary>
        public List<VCProjectFileFilter> filterPathArray = new List<VCProjectFileFilter>();

        public List<PathEx> fileList = new List<PathEx>();
        public List<VCProjectFileFilter> childFilterList = new List<VCProjectFileFilter>();
        /// <summary>
        /// Requires a Name attribute. Each child's path is set before the child's own Parse runs,
        /// so grandchildren copy the full chain. File paths are resolved against the project's
        /// directory.
        /// </summary>
        public void Parse(XmlNode node, VCProject prj)
        {
            filterName = node.Attributes["Name"].Value;
            if (node.Attributes["Filter"] != null)
                fileFilter = node.Attributes["Filter"].Value;
            XmlNodeList childNode = node.ChildNodes;
            foreach (XmlNode r in childNode)
            {
                if (r.Name == "File")
                {
                    string fileTmp = r.Attributes["RelativePath"].Value;
                    PathEx pa = new PathEx();
                    pa.basePath = Path.GetDirectoryName(prj.prjPath.absPath);
                    pa.relPath = fileTmp;
                    pa.Combine();
                    fileList.Add(pa);
                }
                else if (r.Name == "Filter")
                {
                    VCProjectFileFilter child = new VCProjectFileFilter();
                    child.filterPathArray.AddRange(this.filterPathArray);
                    child.filterPathArray.Add(this);
                    child.Parse(r, prj);
                    childFilterList.Add(child);
                }
            }
        }

        /// <summary>
        /// Compares absolute paths ignoring case, first against this filter's files and then
        /// depth-first through its children.
        /// </summary>
        public bool IsFileIn(PathEx path)
        {
            foreach (PathEx r in this.fileList)
            {
                if (string.Compare(r.absPath, path.absPath, true) == 0)
                {
                    return true;
                }
            }
            foreach (VCProjectFileFilter r in childFilterList)
            {
                if (r.IsFileIn(path))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
