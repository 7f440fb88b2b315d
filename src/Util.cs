/*
 * Loads the projects listed in a Visual Studio .sln or a Visual C++ .dsw workspace into VCProject
 * objects, then pairs them by name with another solution's projects to synchronize them. GLog
 * passes log text to a form when one has been assigned. PathEx resolves a relative path against a
 * base directory. slnPath.absPath must be set before Read runs, and Synchro relies on prjList
 * having been filled by Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace obdenia.com.SlnSynchro
{
    public static class GLog
    {
        /// <summary>
        /// While this is null, every AddLog and ClearLog call returns without doing anything, so
        /// log text is dropped until a form is assigned.
        /// </summary>
        public static Form1 form;

        public static void AddLog(string format, params object[] args)
        {
            if (form == null)
                return;
            GLog.form.AddLog(String.Format(format, args));
        }
        public static void AddLog(string log)
        {
            if (form == null)
                return;
            GLog.form.AddLog(log);
        }
        public static void ClearLog()
        {
            if (form == null)
                return;
            GLog.form.ClearLog();
        }
    }

    public class PathEx
    {
        public string absPath;
        public string relPath;
        public string basePath;

        /// <summary>
        /// A leading ".\" is stripped first, so basePath "C:\a" and relPath ".\b\x.dsp" give
        /// "C:\a\b\x.dsp". A relPath of two characters or fewer is combined unchanged, including
        /// ".\" itself.
        /// </summary>
        public void Combine()
        {
            if (relPath.Length > 2 && String.Compare(relPath.Substring(0, 2), ".\\", true) == 0)
                absPath = Path.Combine(basePath, relPath.Substring(2, relPath.Length - 2));
            else
                absPath = Path.Combine(basePath, relPath);
        }
    }

    public partial class SlnFile
    {

        /// <summary>
        /// prjList is cleared first and then rebuilt. The extension is compared ignoring case, and
        /// any extension other than .sln or .dsw leaves the list empty.
        /// </summary>
        public void Read()
        {
            prjList.Clear();
            if (String.Compare(Path.GetExtension(slnPath.absPath), ".sln", true) == 0)
            {
                FileStream fs = new FileStream(slnPath.absPath, FileMode.Open, FileAccess.Read);
                StreamReader fr = new StreamReader(fs);
                // Once a line parses as a project, the lines after it are skipped up to a line
                // equal to "EndProject" (ignoring case). This keeps the contents of that project
                // block from being parsed as new projects.
                bool isSkipNext = false;
                while (true)
                {
                    string lineText = fr.ReadLine();
                    if (lineText == null)
                        break;

                    if (isSkipNext)
                    {
                        if (String.Compare(lineText, "EndProject", true) == 0)
                            isSkipNext = false;
                        continue;
                    }

                    VCProject prj = new VCProject();
                    // Each line that is not skipped is offered to VCProject.Parse, and lines it
                    // rejects are ignored.
                    if (prj.Parse(lineText, slnPath))
                    {
                        prj.ReadFilters();
                        prj.fileIngore = fileIngore;
                        prjList.Add(prj);
                        isSkipNext = true;
                    }
                }

                fs.Close();
            }
            else if (String.Compare(Path.GetExtension(slnPath.absPath), ".dsw", true) == 0)
            {
                FileStream fs = new FileStream(slnPath.absPath, FileMode.Open, FileAccess.Read);
                StreamReader fr = new StreamReader(fs, System.Text.Encoding.Default);
                while (true)
                {
                    string lineText = fr.ReadLine();
                    if (lineText == null)
                        break;
                    // Only lines that begin with "Project:" are used. For Project:
                    // "Core"=".\Core\Core.dsp", s is 9 and e is 14, which gives the name "Core"
                    // and the relative path ".\Core\Core.dsp".
                    int idxproj = lineText.IndexOf("Project:");
                    if (idxproj != 0)
                        continue;

                    int s = lineText.IndexOf("\"", 8);
                    if (s < 0)
                        continue;

                    int e = lineText.IndexOf("\"=\"", s + 1);
                    if (e < 0)
                        continue;
                    int f = lineText.IndexOf("\"", e + 3);
                    if (f < 0)
                        continue;
                    string prjName = lineText.Substring(s + 1, e - 1 - (s + 1) + 1);
                    string relPath = lineText.Substring(e + 3, f - 1 - (e + 3) + 1);

                    VCProject prj = new VCProject();
                    prj.prjPath.relPath = relPath;
                    // Relative paths in a .dsw are resolved against the folder that holds the
                    // workspace file.
                    prj.prjPath.basePath = Path.GetDirectoryName(slnPath.absPath);
                    prj.prjPath.Combine();
                    prj.fileIngore = fileIngore;
                    prj.prjName = prjName;
                    prj.ReadFilters();
                    prjList.Add(prj);
                }
                fs.Close();
            }
        }
        
        public PathEx slnPath = new PathEx();
        public List<VCProject> prjList = new List<VCProject>();

        /// <summary>
        /// Each project here is matched with every project in sln whose name is the same ignoring
        /// case. Unmatched projects are left alone, and a name that appears twice in sln leads to
        /// two Synchro calls.
        /// </summary>
        public void Synchro(SlnFile sln)
        {
            foreach(VCProject prj1 in prjList)
            {
                foreach (VCProject prj2 in sln.prjList)
                {
                    if (String.Compare(prj1.prjName, prj2.prjName, true) != 0)
                        continue;

                    prj1.Synchro(prj2);
                }
            }
        }
    }
}
