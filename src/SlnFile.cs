/*
 * Reads a Visual Studio solution file into a list of VCProject entries, then makes each later
 * project's file list follow the first project's. Parse must run before Synchro. Parse fills
 * vcProjectList from the Project(" lines, keeps the lines from the first configuration section
 * onward in strGlobal, and sets projectName from the file name. Synchro reads the filters of each
 * project and passes each project after the first to the first project's Synchro, together with
 * the solution's shared ignore pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace obdenia.com.SlnSynchro
{
    /// <summary>
    /// VisualStudio 解决方案文件
    /// </summary>
    public partial class SlnFile
    {
        public string projectName;
        /// <summary>
        /// Semicolon-separated regular expressions, handed to each target project before its
        /// filters are read.
        /// </summary>
        public string fileIngore = "";
        public List<string> strGlobal = new List<string>();
        public List<VCProject> vcProjectList = new List<VCProject>();

        /// <summary>
        /// Returns false for an empty path or a missing file; a relative path is resolved against
        /// the current directory first. The lists are appended to rather than cleared, so each call
        /// adds to what earlier calls found.
        /// </summary>
        public bool Parse(string file)
        {
            if (string.IsNullOrEmpty(file))
                return false;

            //全部读完
            if (!Path.IsPathRooted(file))
            {
                file = Path.GetFullPath(file);
            }
            if (!File.Exists(file))
            {
                return false;
            }
            List<string> strList = new List<string>();
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fs);
            string strOut;
            while (true)
            {
                strOut = sr.ReadLine();
                if (strOut == null)
                    break;
                strList.Add(strOut);
            }
            fs.Close();

            PathEx pEx = new PathEx();
            pEx.absPath = file;
            // end records the first line of either configuration section; whichever of the two
            // appears first is used.
            int beig = -1, end = -1;
            for (int i = 0; i < strList.Count; i++)
            {
                //Project("
                string strLine = strList[i];
                if (strLine.IndexOf("Project(\"") == 0)
                {
                    VCProject vcPrject = new VCProject();
                    vcPrject.Parse(strLine, pEx);
                    vcProjectList.Add(vcPrject);
                    if (beig < 0)
                        beig = i;
                }
                else if (strLine.Trim() == "GlobalSection(ProjectConfigurationPlatforms) = postSolution")
                {
                    if (end < 0)
                        end = i;
                }
                else if (strLine.Trim() == "GlobalSection(SolutionConfigurationPlatforms) = preSolution")
                {
                    if (end < 0)
                        end = i;
                }
            }
            //保存Global节
            for (int i = end; i >= 0 && i < strList.Count; i++)
            {
                // With end still -1 no section was found and nothing is kept; otherwise every line
                // from that section to the end of the file is copied.
                strGlobal.Add(strList[i]);
            }
            FileInfo fInfo = new FileInfo(file);
            // Strips the extension: "App.sln" has a Name length of 7 and an Extension length of 4,
            // so Substring(0, 3) gives "App".
            projectName = fInfo.Name.Substring(0, fInfo.Name.Length - fInfo.Extension.Length);
            return true;
        }

        /// <summary>
        /// vcProjectList must hold at least one project, because index 0 is read unconditionally.
        /// The first project is the source and its file is never written. It keeps its own
        /// fileIngore, while each other project receives this solution's pattern before its filters
        /// are read.
        /// </summary>
        public void Synchro()
        {
            VCProject mVCProject0 = vcProjectList[0];
            mVCProject0.ReadFilters();
            for (int i = 1; i < this.vcProjectList.Count; i++)
            {
                VCProject mVCProject1 = vcProjectList[i];
                mVCProject1.fileIngore = fileIngore;
                mVCProject1.ReadFilters();
                mVCProject0.Synchro(mVCProject1);
            }
        }
    }
}
