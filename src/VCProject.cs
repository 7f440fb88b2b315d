/*
 * Holds one Visual C++ project referenced by a solution and copies file membership from one
 * project into another across three project formats. Parse fills the name and paths from a
 * solution line. ReadFilters then builds a tree of VCProjectFileFilter objects from a .dsp text
 * file, a .vcproj XML file or a .vcxproj.filters XML file, chosen by extension. Synchro is called
 * on the source project with a target whose filters are already read. It adds source files the
 * target lacks, creating groups as needed, then removes target files the source lacks, and writes
 * the target back. In each helper pair the roles of this and prj swap, so check which object a
 * call is made on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

namespace obdenia.com.SlnSynchro
{
    public class VCProject
    {
        public string prjName;
        /// <summary>
        /// Holds the text between Project(" and the following ") on the solution line.
        /// </summary>
        public string prjGuid;
        public string prjVersion;
        /// <summary>
        /// relPath is the path as written in the solution, basePath is the solution's directory,
        /// and absPath is their combination; each format's reader and writer opens absPath.
        /// </summary>
        public PathEx prjPath = new PathEx();
        /// <summary>
        /// Holds top-level filters only; nested filters hang off childFilterList.
        /// </summary>
        public List<VCProjectFileFilter> filterList = new List<VCProjectFileFilter>();
        /// <summary>
        /// Semicolon-separated regular expressions tested against lower-cased file names; an empty
        /// value means nothing is ignored.
        /// </summary>
        public string fileIngore = "";

        //判断是否是忽略文件
        bool IsIngoreFile(string fileName)
        {
            // Only the file name is tested, and it is lower-cased, while the patterns are used as
            // written and Regex matching is case-sensitive. Letters in a pattern must therefore be
            // lower-case, or the pattern made case-insensitive, to match. For "Moc_A.cpp" the
            // tested text is "moc_a.cpp", which the pattern "^moc_" matches.
            string name = Path.GetFileName(fileName);
            name = name.ToLower();

            if (string.IsNullOrEmpty(fileIngore))
            {
                return false;
            }
            // Empty entries, as produced by a trailing ';', are dropped.
            string[] aP = this.fileIngore.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string r in aP)
            {
                // A pattern that fails to compile is logged and skipped, and the remaining
                // patterns are still tried; the first match returns true.
                try
                {
                    Regex rx = new Regex(r);
                    bool bOk = rx.IsMatch(name);
                    if (bOk)
                    {
                        return bOk;
                    }
                }
                catch (Exception ex)
                {
                    GLog.AddLog("正则表达式<" + r + ">异常:" + ex.Message);

                }
            }
            return false;
        }

        /// <summary>
        /// 从sln身上解析VC项目数据
        /// </summary>
        /// <param name="line"></param>
        /// <param name="slnPath">sln的路径</param>
        /// <returns></returns>
        public bool Parse(string line, PathEx slnPath)
        {
            // A missing marker yields false; fields assigned before the failure, such as prjGuid,
            // keep their new values.
            if (string.IsNullOrEmpty(line))
                return false;
            // Example: in Project("{A}") = "Lib", "Lib\Lib.vcxproj" the opening marker spans
            // indices 0 to 8, so the value starts at 9. The closing ") is found at 12, and the
            // length nGUID_End - 9 = 3 gives "{A}".
            int nIndex = line.IndexOf("Project(\"");
            if (nIndex != 0)
                return false;

            int nGUID_End = line.IndexOf("\")", nIndex + 9);
            if (nGUID_End < 0)
                return false;
            // Each Substring length is written as last - first + 1, where last is the index just
            // before the closing quote; this reduces to the closing index minus the opening index.
            string guid = line.Substring(nIndex + 9, nGUID_End - 1 - (nIndex + 9) + 1);
            prjGuid = guid;
            int nEqualPos = line.IndexOf("=", nGUID_End + 2);
            if (nEqualPos < 0)
                return false;
            // The name is the first quoted text after the equals sign, and the path is the first
            // quoted text after the next comma, so any later fields on the line are not read.
            int nNamePos = line.IndexOf("\"", nEqualPos + 1);
            if (nNamePos < 0)
                return false;
            int nName_Last = line.IndexOf("\"", nNamePos + 1);
            if (nName_Last < 0)
                return false;
            prjName = line.Substring(nNamePos + 1, nName_Last - 1 - (nNamePos + 1) + 1);

            int nCommaPos = line.IndexOf(",", nName_Last + 1);
            if (nCommaPos < 0)
                return false;
            int nPathStart = line.IndexOf("\"", nCommaPos + 1);
            if (nPathStart < 0)
                return false;
            int nPathLast = line.IndexOf("\"", nPathStart + 1);
            if (nPathLast < 0)
                return false;

            prjPath.relPath = line.Substring(nPathStart + 1, nPathLast - 1 - (nPathStart + 1) + 1);
            // The project path is taken relative to the solution's directory, not the current
            // directory.
            FileInfo mInfo = new FileInfo(slnPath.absPath);
            prjPath.basePath = mInfo.Directory.FullName;
            prjPath.absPath = Path.Combine(prjPath.basePath, prjPath.relPath);
            return true;
        }

        public override string ToString()
        {
            // Null until Parse has reached the name.
            return prjName;
        }

        /// <summary>
        /// Returns the direct children whose Name equals name exactly, case-sensitively. Matching
        /// on Name instead of an XPath query finds elements in a document's default namespace,
        /// which an unprefixed XPath step does not match; the VS2010 code relies on this.
        /// </summary>
        public List<XmlNode> SelectNodes(XmlNode node, string name)
        {
            XmlNodeList childNodeList = node.ChildNodes;
            List<XmlNode> aNodeList = new List<XmlNode>();

            foreach (XmlNode cNode in childNodeList)
            {
                if (string.Compare(cNode.Name, name) == 0)
                {
                    aNodeList.Add(cNode);
                }
            }
            return aNodeList;
        }

        /// <summary>
        /// 读取项目筛选器数据
        /// </summary>
        public void ReadFilters()
        {
            // Clearing first makes a repeated read replace the tree instead of extending it.
            // Extensions compare case-insensitively, and any extension other than these three
            // leaves the list empty.
            filterList.Clear();
            if (string.Compare(Path.GetExtension(prjPath.absPath), ".vcxproj", true) == 0)
            {
                ReadFilters_VS2010();
            }
            else if (string.Compare(Path.GetExtension(prjPath.absPath), ".vcproj", true) == 0)
            {
                ReadFilters_VC2002();
            }
            else if (string.Compare(Path.GetExtension(prjPath.absPath), ".dsp", true) == 0)
            {
                ReadFilters_VC6();
            }
        }

        /// <summary>
        /// 同步
        /// </summary>
        /// <param name="prj">要同步的目标项目</param>
        public void Synchro(VCProject prj)
        {
            // Call this on the source with a target whose filterList is already read; the source
            // project file itself is not opened here. Additions run before deletions, and
            // deletions walk prj.filterList as it was read, so files just added are not checked
            // again.
            XmlDocument doc = new XmlDocument();
            if (string.Compare(Path.GetExtension(prj.prjPath.absPath), ".vcxproj", true) == 0) //vs2010
            {
                // Both the .vcxproj and its .filters file are loaded fresh from disk and edited
                // together; the filters file is saved first.
                XmlDocument docPri = new XmlDocument();
                docPri.Load(prj.prjPath.absPath);
                string FilterXPath = prj.prjPath.absPath + ".filters";
                doc.Load(FilterXPath);

                foreach (VCProjectFileFilter r in this.filterList)
                {
                    // Called on the target, so inside SynchroVS2010 this is the target being
                    // checked for the file, and the argument is the source whose ignore patterns
                    // apply.
                    prj.SynchroVS2010(this, doc, docPri, r);
                }

                foreach (VCProjectFileFilter r in prj.filterList)
                {
                    // Called on the source with the target as argument: a target file is removed
                    // when the source lacks it and the target's ignore patterns do not match it.
                    CheckFileExistsVS2010(prj, doc, docPri, r);
                }

                doc.Save(FilterXPath);
                docPri.Save(prj.prjPath.absPath);
            }
            else if (string.Compare(Path.GetExtension(prj.prjPath.absPath), ".vcproj", true) == 0) //vc2002
            {
                // A .vcproj keeps filters and files in one XML document, so only that file is
                // loaded and saved.
                doc.Load(prj.prjPath.absPath);
                foreach (VCProjectFileFilter r in this.filterList)
                {
                    prj.Synchro(this, doc, r);
                }

                foreach (VCProjectFileFilter r in prj.filterList)
                {
                    CheckFileExists(prj, doc, r);
                }
                doc.Save(prj.prjPath.absPath);
            }
            else if (string.Compare(Path.GetExtension(prj.prjPath.absPath), ".dsp", true) == 0)
            {
                // The .dsp branch works on text lines and loads and saves the target file itself.
                Synchro_VC6(prj);
            }
        }

        /// <summary>
        /// Resolves against the directory of the project this is called on; DeleteFile and
        /// DeleteFileVS2010 call it on the source while reading paths from the target's documents.
        /// </summary>
        private string GetFullPath(string relPath)
        {
            PathEx pEx = new PathEx();
            pEx.basePath = Path.GetDirectoryName(this.prjPath.absPath);
            pEx.relPath = relPath;
            pEx.Combine();
            return pEx.absPath;
        }
        #region VS2002 7.1
        /// <summary>
        /// Runs on the target (this) with the source as prj. Each file of the source filter that
        /// the target holds nowhere, and that the source's patterns do not ignore, is added under
        /// the same filter path; child filters are then handled the same way.
        /// </summary>
        private void Synchro(VCProject prj, XmlDocument doc, VCProjectFileFilter filter)
        {
            foreach (PathEx r in filter.fileList)
            {
                if (!this.IsFileIn(r) && !prj.IsIngoreFile(r.absPath))
                {
                    AddNewFile(doc, filter, r);
                }
            }
            foreach (VCProjectFileFilter r in filter.childFilterList)
            {
                Synchro(prj, doc, r);
            }
        }
        /// <summary>
        /// Finds a direct Filter child of parNode whose Name matches case-insensitively, or appends
        /// a new one. Every existing Filter child needs a Name attribute, because a missing one
        /// makes .Value throw. The Filter attribute is written only when fileFilter is not null.
        /// </summary>
        private XmlNode _SelectOrCreateNode(XmlNode parNode, VCProjectFileFilter filter)
        {
            XmlNodeList nodeList = parNode.SelectNodes("Filter");
            foreach (XmlNode node in nodeList)
            {
                if (string.Compare(filter.filterName, node.Attributes["Name"].Value, true) == 0)
                {
                    return node;
                }
            }
            XmlElement newEle = parNode.OwnerDocument.CreateElement("Filter");
            newEle.SetAttribute("Name", filter.filterName);
            if (filter.fileFilter != null)
            {
                newEle.SetAttribute("Filter", filter.fileFilter);
            }
            parNode.AppendChild(newEle);
            return newEle;
        }
        /// <summary>
        /// Walks down from parNode through the filter's ancestors, root first, and then to the
        /// filter itself, creating any missing level. For a filter Detail whose path is [Src,
        /// Core], it returns the Filter named Detail inside Core inside Src under parNode.
        /// </summary>
        private XmlNode SelectOrCreateNode(XmlNode parNode, VCProjectFileFilter filter)
        {
            for (int i = 0; i < filter.filterPathArray.Count; i++)
            {
                parNode = _SelectOrCreateNode(parNode, filter.filterPathArray[i]);
            }
            return _SelectOrCreateNode(parNode, filter);
        }
        /// <summary>
        /// True when any top-level filter, searched together with its children, lists the same
        /// absolute path ignoring case. The test covers every filter, not only the one at the
        /// matching position.
        /// </summary>
        public bool IsFileIn(PathEx path)
        {
            foreach (VCProjectFileFilter filter in filterList)
            {
                if (filter.IsFileIn(path))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region VC6 6.0
        /// <summary>
        /// Builds the filter tree from .dsp group markers, reading the lines in the system ANSI
        /// code page. filterCur is the innermost open group. A Begin Group line creates a new
        /// filter, either at top level or as a child whose path is the parent's path plus the
        /// parent. An End Group line steps back to the last entry of that path, or to none at top
        /// level.
        /// </summary>
        public void ReadFilters_VC6()
        {
            List<string> strList = new List<string>();
            //全部读完
            FileStream fs = new FileStream(this.prjPath.absPath, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fs, Encoding.Default);
            string strOut;
            while (true)
            {
                strOut = sr.ReadLine();
                if (strOut == null)
                    break;
                strList.Add(strOut);
            }
            fs.Close();
            List<string> strGroupList = new List<string>();
            List<string> strFilterList = new List<string>();
            VCProjectFileFilter filterCur = null;

            for (int i = 0; i < strList.Count; i++)
            {
                string strLine = strList[i];
                if (strLine.IndexOf("# Begin Group \"") == 0)
                {
                    // The name lies between the prefix and the last character, which is taken to
                    // be the closing quote. For # Begin Group "Source Files" the prefix is 15
                    // characters and the line is 28, so Substring(15, 12) gives Source Files.
                    strGroupList.Add(strLine.Substring("# Begin Group \"".Length, strLine.Length - 1 - "# Begin Group \"".Length));

                    VCProjectFileFilter filterx = new VCProjectFileFilter();
                    filterx.filterName = strGroupList[strGroupList.Count - 1];
                    if (filterCur == null)
                    {
                        filterCur = filterx;
                        this.filterList.Add(filterx);
                    }
                    else
                    {
                        filterCur.childFilterList.Add(filterx);
                        filterx.filterPathArray.AddRange(filterCur.filterPathArray);
                        filterx.filterPathArray.Add(filterCur);
                        filterCur = filterx;
                    }
                }
                // A Default_Filter line sets the extension list of the innermost open group and is
                // trimmed the same way as a group name.
                if (strLine.IndexOf("# PROP Default_Filter \"") == 0)
                {
                    strFilterList.Add(strLine.Substring("# PROP Default_Filter \"".Length, strLine.Length - 1 - "# PROP Default_Filter \"".Length));
                    if (filterCur != null)
                    {
                        filterCur.fileFilter = strFilterList[strFilterList.Count - 1];
                    }
                }
                else if (strLine == "# End Group")
                {
                    // strGroupList and strFilterList are popped together; the filter tree itself
                    // is walked back through filterCur, not through these lists.
                    if (strGroupList.Count > 0)
                    {
                        strGroupList.RemoveAt(strGroupList.Count - 1);
                        if (strFilterList.Count > 0)
                        {
                            strFilterList.RemoveAt(strFilterList.Count - 1);
                        }
                    }
                    if (filterCur != null)
                    {
                        if (filterCur.filterPathArray.Count == 0)
                        {
                            filterCur = null;
                        }
                        else
                        {
                            filterCur = filterCur.filterPathArray[filterCur.filterPathArray.Count - 1];
                        }
                    }
                }
                else if (strLine.IndexOf("SOURCE=") == 0)
                {
                    // SOURCE= paths are relative to the .dsp file's directory. A file listed
                    // outside any group is not recorded, so it is neither copied to other projects
                    // nor counted when checking what this project holds.
                    string strRel = strLine.Substring("SOURCE=".Length);
                    PathEx pEx = new PathEx();
                    pEx.basePath = Path.GetDirectoryName(prjPath.absPath);
                    pEx.relPath = strRel;
                    pEx.Combine();
                    if (filterCur != null)
                    {
                        filterCur.fileList.Add(pEx);
                    }
                }
            }
            return;
        }
        /// <summary>
        /// Removes the first source-file block whose SOURCE= path, resolved against this project's
        /// directory, equals pathX's absolute path ignoring case. The block runs from the nearest
        /// preceding # Begin Source File to the nearest following # End Source File. Removing at
        /// nBeg once per line takes out the whole range: nBeg 10 and nEnd 14 give five removals at
        /// index 10.
        /// </summary>
        private void DeleteFile_VC6(List<string> strList, VCProjectFileFilter filter, PathEx pathX)
        {
            for (int i = 0; i < strList.Count; i++)
            {
                string strLine = strList[i];
                if (strLine.IndexOf("SOURCE=") == 0)
                {
                    string strRel = strLine.Substring("SOURCE=".Length);
                    PathEx pEx = new PathEx();
                    pEx.basePath = Path.GetDirectoryName(this.prjPath.absPath);
                    pEx.relPath = strRel;
                    pEx.Combine();
                    if (string.Compare(pEx.absPath, pathX.absPath, true) == 0)
                    {
                        int nBeg = -1;
                        for (int j = i - 1; j >= 0; j--)
                        {
                            if (string.Compare(strList[j], "# Begin Source File", true) == 0)
                            {
                                nBeg = j;
                                break;
                            }
                        }
                        int nEnd = -1;
                        for (int j = i + 1; j < strList.Count; j++)
                        {
                            if (string.Compare(strList[j], "# End Source File", true) == 0)
                            {
                                nEnd = j;
                                break;
                            }
                        }
                        // Unless both markers are found in this order, nothing is removed; either
                        // way the search stops after this first match.
                        if (nBeg > 0 && nEnd > nBeg)
                        {
                            for (int j = nBeg; j <= nEnd; j++)
                            {
                                strList.RemoveAt(nBeg);
                            }
                        }
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Called on the source with a filter of the target. Children are checked before the
        /// filter's own files. Only .h, .c and .cpp files are removed, so other listed files stay
        /// even when the source lacks them.
        /// </summary>
        private void CheckFileExists_VC6(VCProject prj, List<string> strList, VCProjectFileFilter filter)
        {
            foreach (VCProjectFileFilter r in filter.childFilterList)
            {
                CheckFileExists_VC6(prj, strList, r);
            }

            foreach (PathEx r in filter.fileList)
            {
                if (!this.IsFileIn(r) && !prj.IsIngoreFile(r.absPath))
                {
                    string e = Path.GetExtension(r.absPath);
                    if (string.Compare(e, ".h", true) == 0 || string.Compare(e, ".c", true) == 0 || string.Compare(e, ".cpp", true) == 0)
                    {
                        GLog.AddLog("项目<{0}>删除文件:{1}", prj.prjPath.relPath, r.relPath);
                        DeleteFile_VC6(strList, filter, r);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the target .dsp into one line list that every addition and deletion edits in
        /// place, so each later search sees earlier insertions. The list is written back only after
        /// both passes.
        /// </summary>
        void Synchro_VC6(VCProject prj)
        {
            List<string> strList = new List<string>();
            //全部读完
            FileStream fs = new FileStream(prj.prjPath.absPath, FileMode.Open);
            StreamReader sr = new StreamReader(fs, Encoding.Default);
            string strOut;
            while (true)
            {
                strOut = sr.ReadLine();
                if (strOut == null)
                    break;
                strList.Add(strOut);
            }
            fs.Close();
            foreach (VCProjectFileFilter r in this.filterList)
            {
                prj.Synchro_VC6(this, strList, r);
            }

            foreach (VCProjectFileFilter r in prj.filterList)
            {
                CheckFileExists_VC6(prj, strList, r);
            }

            // Read and written back in the system ANSI code page.
            File.WriteAllLines(prj.prjPath.absPath, strList.ToArray(), Encoding.Default);
        }
        /// <summary>
        /// Returns the index of the first # Begin Group line within StartIndex..EndIndex inclusive,
        /// or -1.
        /// </summary>
        int FindGroupBegin(List<string> strList, int StartIndex, int EndIndex)
        {
            for (int i = StartIndex; i <= EndIndex; i++)
            {
                string strLine = strList[i];
                if (strLine.IndexOf("# Begin Group \"") == 0)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the index of the last # End Group line within the inclusive range, searched from
        /// the end, or -1. Inside a group's body this is the end of its last subgroup.
        /// </summary>
        int FindGroupEnd(List<string> strList, int StartIndex, int EndIndex)
        {
            for (int i = EndIndex; i >= StartIndex; i--)
            {
                string strLine = strList[i];
                if (strLine == "# End Group")
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Searches the inclusive range for a group named filterName, ignoring case, that opens at
        /// the outermost nesting level of the range. On success groupBeginIndex is its Begin Group
        /// line and groupFilterIndex is the first Default_Filter line after it. groupEndIndex is
        /// the End Group line that brings the nesting level back to zero. When the range is a
        /// parent's body, the outermost level holds that parent's direct children.
        /// </summary>
        bool FindGroupKyeIndex(string filterName, string filterExt, List<string> strList, int StartIndex, int EndIndex, out int groupBeginIndex, out int groupEndIndex, out int groupFilterIndex)
        {
            groupBeginIndex = -1;
            groupEndIndex = -1;
            groupFilterIndex = -1;
            List<string> strGroupList = new List<string>();
            List<string> strFilterList = new List<string>();
            VCProjectFileFilter filterCur = null;
            for (int i = StartIndex; i <= EndIndex; i++)
            {
                string strLine = strList[i];
                if (strLine.IndexOf("# Begin Group \"") == 0)
                {
                    strGroupList.Add(strLine.Substring("# Begin Group \"".Length, strLine.Length - 1 - "# Begin Group \"".Length));
                    if (strGroupList.Count == 1)
                    {
                        if (string.Compare(filterName, strGroupList[0], true) == 0)
                        {
                            groupBeginIndex = i;
                        }
                    }

                    VCProjectFileFilter filterx = new VCProjectFileFilter();
                    filterx.filterName = strGroupList[strGroupList.Count - 1];
                    if (filterCur == null)
                    {
                        filterCur = filterx;
                    }
                    else
                    {
                        filterCur.childFilterList.Add(filterx);
                        filterx.filterPathArray.AddRange(filterCur.filterPathArray);
                        filterx.filterPathArray.Add(filterCur);
                        filterCur = filterx;
                    }
                }
                if (strLine.IndexOf("# PROP Default_Filter \"") == 0)
                {
                    strFilterList.Add(strLine.Substring("# PROP Default_Filter \"".Length, strLine.Length - 1 - "# PROP Default_Filter \"".Length));
                    if (filterCur != null)
                    {
                        filterCur.fileFilter = strFilterList[strFilterList.Count - 1];
                    }
                    // Only the first Default_Filter line after a match is kept, and a match is
                    // reported at the next return to depth zero only if such a line was seen.
                    if (groupBeginIndex >= 0)
                    {
                        if (groupFilterIndex < 0)
                        {
                            groupFilterIndex = i;
                        }
                    }
                }
                else if (strLine == "# End Group")
                {
                    if (strGroupList.Count > 0)
                    {
                        strGroupList.RemoveAt(strGroupList.Count - 1);
                        if (strFilterList.Count > 0)
                        {
                            strFilterList.RemoveAt(strFilterList.Count - 1);
                        }
                    }
                    if (filterCur != null)
                    {
                        if (filterCur.filterPathArray.Count == 0)
                        {
                            filterCur = null;
                        }
                        else
                        {
                            filterCur = filterCur.filterPathArray[filterCur.filterPathArray.Count - 1];
                        }
                    }
                    if (strGroupList.Count == 0)
                    {
                        if (groupBeginIndex >= 0 && groupFilterIndex >= 0)
                        {
                            groupEndIndex = i;
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Inserts a source-file block for pathX into the .dsp lines under filterX's group path,
        /// creating any missing groups; only .h, .c and .cpp files are added. The search window
        /// starts as the span from the first Begin Group to the last End Group. It is narrowed to
        /// each found ancestor's body, which runs from its Default_Filter line to just before its
        /// End Group.
        /// </summary>
        void AddNewFile_VC6(List<string> strList, VCProjectFileFilter filterX, PathEx pathX)
        {
            string ext = Path.GetExtension(pathX.absPath);
            if (string.Compare(ext, ".h", true) != 0 && string.Compare(ext, ".c", true) != 0 && string.Compare(ext, ".cpp", true) != 0)
            {
                return;
            }

            GLog.AddLog("项目<{0}>增加新的文件:{1}", this.prjPath.relPath, pathX.relPath);
            int StartIndex = FindGroupBegin(strList, 0, strList.Count - 1);
            int EndIndex = FindGroupEnd(strList, 0, strList.Count - 1);
            // With no group yet, the window is the line before "# End Target".
            if (EndIndex < 0)
                StartIndex = EndIndex = strList.IndexOf("# End Target") - 1;
            int groupBeginIndex = -1;
            int groupEndIndex = -1;
            int groupFilterIndex = -1;
            bool bOk = false;
            int i = 0;
            // Each ancestor is found or created, root first. A newly created group's window
            // becomes its Default_Filter line alone, so the next level is inserted right after
            // that line, inside the new group.
            for (; i < filterX.filterPathArray.Count; i++)
            {
                VCProjectFileFilter filter = filterX.filterPathArray[i];
                bOk = FindGroupKyeIndex(filter.filterName, filter.fileFilter, strList, StartIndex, EndIndex, out groupBeginIndex, out groupEndIndex, out groupFilterIndex);
                if (bOk)
                {
                    StartIndex = groupFilterIndex;
                    EndIndex = groupEndIndex - 1;
                }
                else
                {
                    // At top level a missing group goes after EndIndex, the file's last End Group.
                    // Example: with EndIndex 40 the four lines land at 41 to 44, and the window
                    // becomes 43, the new Default_Filter line.
                    if (i == 0)
                    {
                        strList.Insert(EndIndex + 1, "# Begin Group \"" + filter.filterName + "\"");
                        strList.Insert(EndIndex + 2, "");
                        strList.Insert(EndIndex + 3, "# PROP Default_Filter \"" + (filter.fileFilter == null ? "" : filter.fileFilter) + "\"");
                        strList.Insert(EndIndex + 4, "# End Group");
                        StartIndex = EndIndex + 3;
                        EndIndex = EndIndex + 3;
                    }
                    else
                    {
                        // Below top level a missing group goes after the End Group of the parent's
                        // last subgroup, or right after the parent's Default_Filter line when the
                        // body has no subgroup.
                        int nGroupEnd = FindGroupEnd(strList, StartIndex, EndIndex);
                        if (nGroupEnd <= 0)
                        {
                            nGroupEnd = StartIndex;
                        }
                        EndIndex = nGroupEnd;
                        strList.Insert(EndIndex + 1, "# Begin Group \"" + filter.filterName + "\"");
                        strList.Insert(EndIndex + 2, "");
                        strList.Insert(EndIndex + 3, "# PROP Default_Filter \"" + (filter.fileFilter == null ? "" : filter.fileFilter) + "\"");
                        strList.Insert(EndIndex + 4, "# End Group");
                        StartIndex = EndIndex + 3;
                        EndIndex = EndIndex + 3;
                    }
                }
            }
            // The filter itself is looked up last. Afterwards groupBeginIndex holds the line
            // before which the file block is inserted, not a group start.
            bOk = FindGroupKyeIndex(filterX.filterName, filterX.fileFilter, strList, StartIndex, EndIndex, out groupBeginIndex, out groupEndIndex, out groupFilterIndex);
            if (!bOk)
            {
                // Here i equals the number of ancestors, so zero means filterX is a top-level
                // group.
                if (i == 0)
                {
                    strList.Insert(EndIndex + 1, "# Begin Group \"" + filterX.filterName + "\"");
                    strList.Insert(EndIndex + 2, "");
                    strList.Insert(EndIndex + 3, "# PROP Default_Filter \"" + (filterX.fileFilter == null ? "" : filterX.fileFilter) + "\"");
                    strList.Insert(EndIndex + 4, "# End Group");
                    StartIndex = EndIndex + 3;
                    // EndIndex + 4 is the new group's End Group line, so the file block lands
                    // inside the new group, just before that line.
                    groupBeginIndex = EndIndex + 4;
                    EndIndex = EndIndex + 3;
                }
                else
                {
                    int nGroupEnd = FindGroupEnd(strList, StartIndex, EndIndex);
                    if (nGroupEnd <= 0)
                    {
                        nGroupEnd = StartIndex;
                    }
                    EndIndex = nGroupEnd;
                    strList.Insert(EndIndex + 1, "# Begin Group \"" + filterX.filterName + "\"");
                    strList.Insert(EndIndex + 2, "");
                    strList.Insert(EndIndex + 3, "# PROP Default_Filter \"" + (filterX.fileFilter == null ? "" : filterX.fileFilter) + "\"");
                    strList.Insert(EndIndex + 4, "# End Group");
                    StartIndex = EndIndex + 3;
                    groupBeginIndex = EndIndex + 4;
                    EndIndex = EndIndex + 3;
                }
            }
            else
            {
                // For an existing group the block goes just before its End Group, after any
                // subgroups it contains.
                groupBeginIndex = groupEndIndex;
            }
            strList.Insert(groupBeginIndex, "# Begin Source File");
            strList.Insert(groupBeginIndex + 1, "");
            // pathX.relPath is used as given, which is the path text read from the project that
            // listed the file.
            strList.Insert(groupBeginIndex + 2, "SOURCE=" + pathX.relPath);
            strList.Insert(groupBeginIndex + 3, "# End Source File");
        }

        /// <summary>
        /// Runs on the target with the source as prj, like the XML variants: missing, non-ignored
        /// files of the source filter are added, then each child filter is processed.
        /// </summary>
        void Synchro_VC6(VCProject prj, List<string> strList, VCProjectFileFilter filter)
        {
            foreach (PathEx r in filter.fileList)
            {
                if (!this.IsFileIn(r) && !prj.IsIngoreFile(r.absPath))
                {
                    AddNewFile_VC6(strList, filter, r);
                }
            }
            foreach (VCProjectFileFilter r in filter.childFilterList)
            {
                Synchro_VC6(prj, strList, r);
            }
        }
        #endregion

        #region VS2002 7.1

        /// <summary>
        /// Reads the filter tree of a .vcproj. The root must carry a Version attribute, and a
        /// missing Files element throws. Files placed directly under Files, outside any Filter, are
        /// not read.
        /// </summary>
        public void ReadFilters_VC2002()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(this.prjPath.absPath);
            prjVersion = doc.DocumentElement.Attributes["Version"].Value;
            XmlNode node = doc.DocumentElement.SelectSingleNode("Files");

            if (node == null)
            {
                throw new Exception("没有找到Files节点");
            }

            XmlNodeList nodeList = node.SelectNodes("Filter");
            foreach (XmlNode cNode in nodeList)
            {
                VCProjectFileFilter fileFilter = new VCProjectFileFilter();
                // Parse recurses into nested Filter elements and resolves each File against this
                // project's directory.
                fileFilter.Parse(cNode, this);
                filterList.Add(fileFilter);
            }
        }
        /// <summary>
        /// Finds the filter's element by walking its path, which creates any missing level, then
        /// removes the first File child whose RelativePath resolves to the path. Throws when no
        /// such File exists.
        /// </summary>
        private void DeleteFile(XmlDocument doc, VCProjectFileFilter filter, PathEx path)
        {
            XmlNode node = doc.DocumentElement.SelectSingleNode("Files");
            if (node == null)
            {
                throw new Exception("没有找到Files节点");
            }
            XmlNode node1 = SelectOrCreateNode(node, filter);
            if (node1 == null)
            {
                throw new Exception("没有找到文件对应的节点");
            }
            XmlNodeList nodeList = node1.SelectNodes("File");
            foreach (XmlNode node2 in nodeList)
            {
                if (string.Compare(GetFullPath(node2.Attributes["RelativePath"].Value), path.absPath, true) == 0)
                {
                    node1.RemoveChild(node2);
                    return;
                }
            }
            throw new Exception("没有找到对应的文件节点");
        }
        /// <summary>
        /// Called on the source with a filter of the target. Children are checked before the
        /// filter's own files. Unlike the VC6 and VS2010 variants, files of any extension are
        /// removed.
        /// </summary>
        private void CheckFileExists(VCProject prj, XmlDocument doc, VCProjectFileFilter filter)
        {
            foreach (VCProjectFileFilter r in filter.childFilterList)
            {
                CheckFileExists(prj, doc, r);
            }

            foreach (PathEx r in filter.fileList)
            {
                if (!this.IsFileIn(r) && !prj.IsIngoreFile(r.absPath))
                {
                    GLog.AddLog("项目<{0}>删除文件:{1}", prj.prjPath.relPath, r.relPath);
                    DeleteFile(doc, filter, r);
                }
            }
        }
        /// <summary>
        /// Appends a File element to the filter's element, creating it and its ancestors when
        /// missing. Files of any extension are added, and RelativePath is the path text read from
        /// the source.
        /// </summary>
        void AddNewFile(XmlDocument doc, VCProjectFileFilter filter, PathEx path)
        {
            GLog.AddLog("项目<{0}>增加新的文件:{1}", prjPath.relPath, path.relPath);
            XmlNode node = doc.DocumentElement.SelectSingleNode("Files");
            if (node == null)
            {
                throw new Exception("没有找到Files节点");
            }
            XmlNode newNode = SelectOrCreateNode(node, filter);
            XmlElement newEle = doc.CreateElement("File");
            newEle.SetAttribute("RelativePath", path.relPath);
            newNode.AppendChild(newEle);
        }
        #endregion
        #region VS2010
        /// <summary>
        /// Reads filters from the .filters file next to the project. The first ItemGroup holds the
        /// Filter definitions, and each later ItemGroup holds ClCompile, ClInclude and
        /// ResourceCompile items. Throws when there is no ItemGroup, and the root needs a
        /// ToolsVersion attribute.
        /// </summary>
        public void ReadFilters_VS2010()
        {
            string xpath = prjPath.absPath + ".filters";
            XmlDocument doc = new XmlDocument();
            doc.Load(xpath);
            prjVersion = doc.DocumentElement.Attributes["ToolsVersion"].Value;

            List<XmlNode> rootList = SelectNodes(doc.DocumentElement, "ItemGroup");
            if (rootList.Count == 0)
            {
                throw new Exception("错误的filters文件:" + xpath + "\r\n" + "未找到ItemGroup节点");
            }
            XmlNode node0 = rootList[0];

            // Each Include is a backslash path such as Src\Core. UpdateRelVS2010 shortens the name
            // to its last segment and links the filter under its parent, so a parent must be
            // defined before its children to be found. A filter is added at top level only when it
            // ends with no ancestors; if its first segment matches nothing, it becomes top-level
            // under its last segment.
            foreach (XmlNode cNode in SelectNodes(node0, "Filter"))
            {
                VCProjectFileFilter filter = new VCProjectFileFilter();
                filter.filterName = cNode.Attributes["Include"].Value;
                filter.fileFilter = "";

                List<XmlNode> childList = SelectNodes(cNode, "Extensions");
                if (childList.Count > 0)
                {
                    filter.fileFilter = childList[0].InnerText;
                }
                UpdateRelVS2010(filter);
                if (filter.filterPathArray.Count == 0)
                {
                    this.filterList.Add(filter);
                }
            }

            for (int i = 1; i < rootList.Count; i++)
            {
                XmlNode node1 = rootList[i];
                List<XmlNode> childList = SelectNodes(node1, "ClCompile");
                // Only items with an Include attribute and exactly one Filter child are placed;
                // other items are not recorded.
                foreach (XmlNode cNode in childList)
                {
                    string include = cNode.Attributes["Include"].Value;
                    List<XmlNode> childList1 = SelectNodes(cNode, "Filter");
                    if (childList1.Count == 1)
                    {
                        string filterStr = childList1[0].InnerText;
                        AddToFilterVS2010(include, filterStr);
                    }
                }

                childList = SelectNodes(node1, "ClInclude");
                foreach (XmlNode cNode in childList)
                {
                    string include = cNode.Attributes["Include"].Value;
                    List<XmlNode> childList1 = SelectNodes(cNode, "Filter");
                    if (childList1.Count == 1)
                    {
                        string filterStr = childList1[0].InnerText;
                        AddToFilterVS2010(include, filterStr);
                    }
                }
                childList = SelectNodes(node1, "ResourceCompile");
                foreach (XmlNode cNode in childList)
                {
                    string include = cNode.Attributes["Include"].Value;
                    List<XmlNode> childList1 = SelectNodes(cNode, "Filter");
                    if (childList1.Count == 1)
                    {
                        string filterStr = childList1[0].InnerText;
                        AddToFilterVS2010(include, filterStr);
                    }
                }
            }
        }

        /// <summary>
        /// Descends through the segments of tmp, stopping one before the last segment, which is the
        /// filter itself. Each matched segment, compared case-sensitively, is appended to
        /// filterPathArray, and the second-to-last segment also receives the filter as a child. For
        /// Src\Core\Detail, Src is found in filterList and Core among Src's children, so Detail
        /// gets the path [Src, Core] and is added under Core.
        /// </summary>
        private void AddToParentVS2010(List<VCProjectFileFilter> _filterList, VCProjectFileFilter filter, string[] tmp, int nIndex)
        {
            if (nIndex >= tmp.Length - 1)
            {
                return;
            }
            string name = tmp[nIndex];
            foreach (VCProjectFileFilter _filter in _filterList)
            {
                if (string.Compare(name, _filter.filterName) == 0)
                {
                    if (nIndex == tmp.Length - 2) //在这层结束
                    {
                        filter.filterPathArray.Add(_filter);
                        _filter.childFilterList.Add(filter);
                        break;
                    }
                    filter.filterPathArray.Add(_filter);
                    this.AddToParentVS2010(_filter.childFilterList, filter, tmp, nIndex + 1);
                    break;
                }
            }
        }
        //更新父子节点关系
        private void UpdateRelVS2010(VCProjectFileFilter filter)
        {
            // Split always returns at least one element, so a Length of 1 means there was no
            // backslash and the filter stays top-level under its full name.
            string[] tmp = filter.filterName.Split('\\');
            if (tmp.Length == 1)
                return;// 已经是根了
            else if (tmp.Length > 1)
            {
                filter.filterName = tmp[tmp.Length - 1];
                this.AddToParentVS2010(this.filterList, filter, tmp, 0);
            }
        }

        /// <summary>
        /// Walks the filter names segment by segment, case-sensitively, and adds the path to the
        /// filter matching the last segment; if any segment is not found, the file is dropped
        /// without notice.
        /// </summary>
        private void AddToFilterVS2010(List<VCProjectFileFilter> _filterList, PathEx path, string[] tmp, int nIndex)
        {
            if (nIndex >= tmp.Length)
            {
                return;
            }
            string name = tmp[nIndex];
            foreach (VCProjectFileFilter _filter in _filterList)
            {
                if (string.Compare(name, _filter.filterName) == 0)
                {
                    if (nIndex == tmp.Length - 1) //在这层结束
                    {
                        _filter.fileList.Add(path);
                        break;
                    }
                    AddToFilterVS2010(_filter.childFilterList, path, tmp, nIndex + 1);
                    break;
                }
            }
        }
        private void AddToFilterVS2010(PathEx path, string filter)
        {
            string[] tmp = filter.Split('\\');
            this.AddToFilterVS2010(filterList, path, tmp, 0);
        }
        /// <summary>
        /// Include values are relative to the project's directory and are resolved against it
        /// before they are placed.
        /// </summary>
        private void AddToFilterVS2010(string file, string filter)
        {
            PathEx path = new PathEx();
            path.relPath = file;
            path.basePath = Path.GetDirectoryName(this.prjPath.absPath);
            path.Combine();
            AddToFilterVS2010(path, filter);
        }

        /// <summary>
        /// Removes the item for the path from both documents. Only .h (ClInclude) and .c or .cpp
        /// (ClCompile) are handled. In each document ItemGroup 0 is skipped, and in each other
        /// ItemGroup the first item of that kind whose Include resolves to the path is removed.
        /// </summary>
        private void DeleteFileVS2010(XmlDocument doc, XmlDocument docPrj, VCProjectFileFilter filter, PathEx path)
        {
            string ext = Path.GetExtension(path.absPath);
            string nameNode = "";
            if (string.Compare(ext, ".h", true) == 0)
            {
                nameNode = "ClInclude";
            }
            else if (string.Compare(ext, ".c", true) == 0 || string.Compare(ext, ".cpp", true) == 0)
            {
                nameNode = "ClCompile";
            }
            else
            {
                return;
            }

            List<XmlNode> nodeList = SelectNodes(doc.DocumentElement, "ItemGroup");
            if (nodeList.Count == 0)
            {
                throw new Exception("错误的filters文件\r\n" + "未找到ItemGroup节点");
            }
            for (int i = 1; i < nodeList.Count; i++)
            {
                XmlNode node1 = nodeList[i];
                List<XmlNode> childList = SelectNodes(node1, nameNode);
                if (childList.Count != 0)
                {
                    foreach (XmlNode cNode in childList)
                    {
                        string include = cNode.Attributes["Include"].Value;
                        if (string.Compare(GetFullPath(include), path.absPath, true) == 0)
                        {
                            node1.RemoveChild(cNode);
                            break;
                        }
                    }
                }
            }

            nodeList = SelectNodes(docPrj.DocumentElement, "ItemGroup");
            if (nodeList.Count == 0)
            {
                throw new Exception("错误的vcxproj文件\r\n" + "未找到ItemGroup节点");
            }
            for (int i = 1; i < nodeList.Count; i++)
            {
                XmlNode node1 = nodeList[i];
                List<XmlNode> childList = SelectNodes(node1, nameNode);
                if (childList.Count != 0)
                {
                    // In the project file an ItemGroup is edited only when its first item of this
                    // kind has Include as its sole attribute; groups whose items carry other
                    // attributes are skipped.
                    if (childList[0].Attributes.Count != 1 || childList[0].Attributes[0].Name != "Include")
                    {
                        continue;
                    }
                    foreach (XmlNode cNode in childList)
                    {
                        string include = cNode.Attributes["Include"].Value;
                        if (string.Compare(GetFullPath(include), path.absPath, true) == 0)
                        {
                            node1.RemoveChild(cNode);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called on the source with a filter of the target: children first, then the files that
        /// the source lacks and that the target's patterns do not ignore.
        /// </summary>
        private void CheckFileExistsVS2010(VCProject prj, XmlDocument doc, XmlDocument docPrj, VCProjectFileFilter filter)
        {
            foreach (VCProjectFileFilter r in filter.childFilterList)
            {
                CheckFileExistsVS2010(prj, doc, docPrj, r);
            }

            foreach (PathEx r in filter.fileList)
            {
                if (!this.IsFileIn(r) && !prj.IsIngoreFile(r.absPath))
                {
                    GLog.AddLog("VS2010项目<{0}>删除文件:{1}", prj.prjPath.relPath, r.relPath);
                    DeleteFileVS2010(doc, docPrj, filter, r);
                }
            }
        }
        /// <summary>
        /// Runs on the target with the source as prj, adding each missing, non-ignored file of the
        /// source filter and then recursing into the child filters.
        /// </summary>
        private void SynchroVS2010(VCProject prj, XmlDocument doc, XmlDocument docPrj, VCProjectFileFilter filter)
        {
            foreach (PathEx r in filter.fileList)
            {
                if (!this.IsFileIn(r) && !prj.IsIngoreFile(r.absPath))
                {
                    AddNewFileVS2010(doc, docPrj, filter, r);
                }
            }
            foreach (VCProjectFileFilter r in filter.childFilterList)
            {
                SynchroVS2010(prj, doc, docPrj, r);
            }
        }

        /// <summary>
        /// Returns the Filter definition whose Include equals filterNameEx ignoring case, and
        /// creates it when absent. Before creating it, the method makes sure the parent path
        /// exists. For Src\Core\Detail the elements for Src and Src\Core are appended first, so
        /// parents precede children, the order ReadFilters_VS2010 needs.
        /// </summary>
        private XmlNode FindOrCreateFilterNode2010(XmlNode node0, string filterNameEx)
        {
            List<XmlNode> childList = SelectNodes(node0, "Filter");
            foreach (XmlNode cNode in childList)
            {
                if (string.Compare(cNode.Attributes["Include"].Value, filterNameEx, true) == 0)
                {
                    return cNode;
                }
            }

            int nIndex = filterNameEx.LastIndexOf('\\');
            if (nIndex > 0)
            {
                FindOrCreateFilterNode2010(node0, filterNameEx.Substring(0, nIndex));
            }

            // Elements are created in the root element's namespace, so they join the document's
            // default namespace instead of being written with an empty xmlns.
            XmlElement filterNode = node0.OwnerDocument.CreateElement("", "Filter", node0.OwnerDocument.DocumentElement.NamespaceURI);
            filterNode.SetAttribute("Include", filterNameEx);
            XmlElement idNode = filterNode.OwnerDocument.CreateElement("", "UniqueIdentifier", node0.OwnerDocument.DocumentElement.NamespaceURI);
            // Each new filter gets a freshly generated GUID in braces as its UniqueIdentifier.
            idNode.InnerText = "{" + System.Guid.NewGuid().ToString() + "}";
            filterNode.AppendChild(idNode);
            node0.AppendChild(filterNode);
            return filterNode;
        }
        /// <summary>
        /// Adds a ClInclude (.h) or ClCompile (.c, .cpp) item for the path to both documents; other
        /// extensions are ignored. The filter's full name is rebuilt from its ancestors: the path
        /// [Src, Core] and the name Detail give Src\Core\Detail. Its definition is then ensured in
        /// ItemGroup 0.
        /// </summary>
        private void AddNewFileVS2010(XmlDocument doc, XmlDocument docPrj, VCProjectFileFilter filter, PathEx path)
        {
            string ext = Path.GetExtension(path.absPath);
            string nameNode = "";
            if (string.Compare(ext, ".h", true) == 0)
            {
                nameNode = "ClInclude";
            }
            else if (string.Compare(ext, ".c", true) == 0 || string.Compare(ext, ".cpp", true) == 0)
            {
                nameNode = "ClCompile";
            }
            else
            {
                return;
            }

            GLog.AddLog("VS2010项目<{0}>增加新的文件:{1}", prjPath.relPath, path.relPath);

            List<XmlNode> nodeList = SelectNodes(doc.DocumentElement, "ItemGroup");
            if (nodeList.Count == 0)
            {
                throw new Exception("错误的filters文件\r\n" + "未找到ItemGroup节点");
            }

            string strFilterNameEx = "";
            for (int i = 0; i < filter.filterPathArray.Count; i++)
            {
                strFilterNameEx = strFilterNameEx + filter.filterPathArray[i].filterName + "\\";
            }
            strFilterNameEx += filter.filterName;
            XmlNode xFilterNode = FindOrCreateFilterNode2010(nodeList[0], strFilterNameEx);
            // The item goes into the first later ItemGroup that already holds an item of this
            // kind; when none does, the filters document gets no item, though the Filter
            // definition may already have been added.
            for (int i = 1; i < nodeList.Count; i++)
            {
                XmlNode node1 = nodeList[i];
                List<XmlNode> childList = SelectNodes(node1, nameNode);
                if (childList.Count != 0)
                {
                    XmlElement vsP = node1.OwnerDocument.CreateElement("", nameNode, node1.OwnerDocument.DocumentElement.NamespaceURI);
                    vsP.SetAttribute("Include", path.relPath);
                    XmlElement vFilter = node1.OwnerDocument.CreateElement("", "Filter", node1.OwnerDocument.DocumentElement.NamespaceURI);
                    vFilter.InnerText = strFilterNameEx;
                    vsP.AppendChild(vFilter);
                    node1.AppendChild(vsP);
                    break;
                }
            }

            nodeList = SelectNodes(docPrj.DocumentElement, "ItemGroup");
            if (nodeList.Count == 0)
            {
                throw new Exception("错误的vcxproj文件\r\n" + "未找到ItemGroup节点");
            }
            for (int i = 1; i < nodeList.Count; i++)
            {
                XmlNode node1 = nodeList[i];
                List<XmlNode> childList = SelectNodes(node1, nameNode);
                if (childList.Count != 0)
                {
                    // As in DeleteFileVS2010, only ItemGroups whose first item of this kind has
                    // Include as its sole attribute are used; the project item carries no Filter
                    // child.
                    if (childList[0].Attributes.Count != 1 || childList[0].Attributes[0].Name != "Include")
                    {
                        continue;
                    }
                    XmlElement vsP = node1.OwnerDocument.CreateElement("", nameNode, node1.OwnerDocument.DocumentElement.NamespaceURI);
                    vsP.SetAttribute("Include", path.relPath);
                    node1.AppendChild(vsP);
                    break;
                }
            }
        }
        #endregion
    }
}
