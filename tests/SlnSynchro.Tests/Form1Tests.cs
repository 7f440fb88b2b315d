/*
 * Exercises the main window end to end. Each test writes solution and project fixtures into its
 * own temporary folder, fills the three boxes and presses the button. It then checks the log list
 * and the rewritten files on disk. The constructor writes a.vcproj and c.dsp, which several tests
 * use as source and target, and shows the form; Dispose closes it and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using obdenia.com.SlnSynchro;
using Xunit;

namespace SlnSynchro.Tests
{
    /// <summary>
    /// Drives the main window as a user would: fill the boxes, click 同步, read the log and files.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// A fresh folder per instance; xUnit creates one instance per test, so tests do not share
        /// files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "slnsynchro-" + Guid.NewGuid().ToString("N"));
        readonly Form1 form = new Form1();

        /// <summary>
        /// Source project: main.cpp plus a Net filter nested under Source Files holding
        /// ..\src\net.cpp, and main.h under Header Files; targets are expected to end up with this
        /// tree.
        /// </summary>
        const string SourceVcproj = @"<?xml version=""1.0"" encoding=""utf-8""?>
<VisualStudioProject ProjectType=""Visual C++"" Version=""9.00"" Name=""a"">
  <Files>
    <Filter Name=""Source Files"" Filter=""cpp;c"">
      <File RelativePath="".\main.cpp""/>
      <Filter Name=""Net"" Filter=""cpp"">
        <File RelativePath=""..\src\net.cpp""/>
      </Filter>
    </Filter>
    <Filter Name=""Header Files"" Filter=""h"">
      <File RelativePath="".\main.h""/>
    </Filter>
  </Files>
</VisualStudioProject>
";
        /// <summary>
        /// Has ..\src\old.cpp, which synchronizing should delete, and neither the Net nor the
        /// Header Files filter.
        /// </summary>
        const string TargetVcproj = @"<?xml version=""1.0"" encoding=""utf-8""?>
<VisualStudioProject ProjectType=""Visual C++"" Version=""8.00"" Name=""d"">
  <Files>
    <Filter Name=""Source Files"" Filter=""cpp;c"">
      <File RelativePath="".\main.cpp""/>
      <File RelativePath=""..\src\old.cpp""/>
    </Filter>
  </Files>
</VisualStudioProject>
";
        /// <summary>
        /// Stale old.cpp and old.h items; the .filters text below assigns the same items to
        /// filters.
        /// </summary>
        const string TargetVcxproj = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Project DefaultTargets=""Build"" ToolsVersion=""4.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <ItemGroup Label=""ProjectConfigurations"">
    <ProjectConfiguration Include=""Debug|Win32"" />
  </ItemGroup>
  <ItemGroup>
    <ClCompile Include=""main.cpp"" />
    <ClCompile Include=""old.cpp"" />
  </ItemGroup>
  <ItemGroup>
    <ClInclude Include=""old.h"" />
  </ItemGroup>
</Project>
";
        const string TargetFilters = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""4.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <ItemGroup>
    <Filter Include=""Source Files"">
      <UniqueIdentifier>{4FC737F1-C7A5-4376-A066-2A32D752A2FF}</UniqueIdentifier>
      <Extensions>cpp;c</Extensions>
    </Filter>
    <Filter Include=""Header Files"">
      <UniqueIdentifier>{93995380-89BD-4b04-88EB-625FBE52EBFB}</UniqueIdentifier>
    </Filter>
  </ItemGroup>
  <ItemGroup>
    <ClCompile Include=""main.cpp""><Filter>Source Files</Filter></ClCompile>
    <ClCompile Include=""old.cpp""><Filter>Source Files</Filter></ClCompile>
  </ItemGroup>
  <ItemGroup>
    <ClInclude Include=""old.h""><Filter>Header Files</Filter></ClInclude>
  </ItemGroup>
</Project>
";
        /// <summary>
        /// VC6 target. old.cpp is stale, and keep.cpp is absent from the source, so it is removed
        /// unless an ignore pattern matches it.
        /// </summary>
        const string TargetDsp = @"# Microsoft Developer Studio Project File - Name=""c"" - Package Owner=<4>
# Begin Project
# Begin Target

# Name ""c - Win32 Debug""
# Begin Group ""Source Files""

# PROP Default_Filter ""cpp;c""
# Begin Source File

SOURCE=.\main.cpp
# End Source File
# Begin Source File

SOURCE=.\old.cpp
# End Source File
# Begin Source File

SOURCE=.\keep.cpp
# End Source File
# End Group
# End Target
# End Project
";

        /// <summary>
        /// Emits solution text with one Project entry per path, named after the file without its
        /// extension; prj\c.vcproj becomes project "c". Test 3 relies on that name to pair
        /// projects. The trailing Global section can be cut off by splitting on "Global".
        /// </summary>
        static string Sln(params string[] projects)
        {
            string text = "\r\nMicrosoft Visual Studio Solution File, Format Version 10.00\r\n";
            foreach (string p in projects)
            {
                text += "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"" + Path.GetFileNameWithoutExtension(p)
                    + "\", \"" + p + "\", \"{" + Guid.NewGuid().ToString().ToUpper() + "}\"\r\nEndProject\r\n";
            }
            return text + "Global\r\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\r\n\t\tDebug|Win32 = Debug|Win32\r\n"
                + "\tEndGlobalSection\r\nEndGlobal\r\n";
        }

        public Form1Tests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "prj"));
            Write(@"prj\a.vcproj", SourceVcproj);
            Write(@"prj\c.dsp", TargetDsp);
            // PerformClick raises Click only when the button can be selected, which needs a shown
            // form.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(dir, true);
        }

        void Write(string name, string text, Encoding encoding = null)
        {
            // Backslashes become forward slashes so the fixture paths also work where / is the
            // separator; the default encoding is UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(dir, name.Replace('\\', '/')), text, encoding ?? new UTF8Encoding(false));
        }

        string Read(string name, Encoding encoding = null)
        {
            return File.ReadAllText(Path.Combine(dir, name.Replace('\\', '/')), encoding ?? Encoding.UTF8);
        }

        T Find<T>(string name) where T : Control
        {
            // Searches nested controls too and takes the first match; an unknown name throws
            // because the result array is empty.
            return (T)form.Controls.Find(name, true)[0];
        }

        List<string> Click(string source, string target, string ingore)
        {
            Find<TextBox>("textBoxSln").Text = source;
            Find<TextBox>("textBoxTarget").Text = target;
            Find<TextBox>("textBoxIngore").Text = ingore;
            // The handler clears the log first, so the returned list holds only this click's
            // messages.
            Find<Button>("buttonSynchro").PerformClick();
            return Find<ListBox>("listBoxLog").Items.Cast<object>().Select(o => o.ToString()).ToList();
        }

        [Fact]
        public void OneSolution_FirstProjectIsSourceForEveryFormat()
        {
            // b, c and d are targets in three formats; a is listed first, so it is the source for
            // all of them.
            Write(@"prj\b.vcxproj", TargetVcxproj);
            Write(@"prj\b.vcxproj.filters", TargetFilters);
            Write(@"prj\d.vcproj", TargetVcproj);
            Write("all.sln", Sln(@"prj\a.vcproj", @"prj\b.vcxproj", @"prj\c.dsp", @"prj\d.vcproj"));

            List<string> log = Click(Path.Combine(dir, "all.sln"), "", "");

            string filters = Read(@"prj\b.vcxproj.filters"), vcxproj = Read(@"prj\b.vcxproj");
            // The nested filter must appear as Source Files\Net with net.cpp assigned to it, and
            // every old. item must leave both the .filters and .vcxproj files.
            Assert.Contains(@"<Filter Include=""Source Files\Net"">", filters);
            Assert.Contains(@"<ClCompile Include=""..\src\net.cpp"">", filters);
            Assert.Contains(@"<Filter>Source Files\Net</Filter>", filters);
            Assert.Contains(@"<ClInclude Include="".\main.h"">", filters);
            Assert.DoesNotContain("old.", filters);
            Assert.Contains(@"<ClCompile Include=""..\src\net.cpp"" />", vcxproj);
            Assert.Contains(@"<ClInclude Include="".\main.h"" />", vcxproj);
            Assert.DoesNotContain("old.", vcxproj);

            // Lines are joined with | after dropping blanks, so the asserts check the order of
            // group and file lines regardless of line endings.
            string dsp = string.Join("|", Read(@"prj\c.dsp").Split('\r', '\n').Where(l => l != ""));
            // Net must be nested inside Source Files with its own filter line, and Header Files
            // must follow as a new group.
            Assert.Contains(@"# Begin Group ""Source Files""|# PROP Default_Filter ""cpp;c""|# Begin Group ""Net""|# PROP Default_Filter ""cpp""|"
                + @"# Begin Source File|SOURCE=..\src\net.cpp|# End Source File|# End Group|", dsp);
            Assert.Contains(@"# End Group|# Begin Group ""Header Files""|# PROP Default_Filter ""h""|# Begin Source File|SOURCE=.\main.h|", dsp);
            Assert.DoesNotContain("old.cpp", dsp);
            // keep.cpp is absent from the source and no ignore pattern is set, so it is deleted
            // too.
            Assert.DoesNotContain("keep.cpp", dsp);

            string vcproj = Read(@"prj\d.vcproj");
            Assert.Matches(@"<Filter Name=""Net"" Filter=""cpp"">\s*<File RelativePath=""..\\src\\net.cpp"" />", vcproj);
            Assert.Matches(@"<Filter Name=""Header Files"" Filter=""h"">\s*<File RelativePath="".\\main.h"" />", vcproj);
            Assert.DoesNotContain("old.cpp", vcproj);

            // Log lines name each project by the path written in the .sln.
            Assert.Contains(@"VS2010项目<prj\b.vcxproj>增加新的文件:..\src\net.cpp", log);
            Assert.Contains(@"VS2010项目<prj\b.vcxproj>删除文件:old.cpp", log);
            Assert.Contains(@"项目<prj\c.dsp>增加新的文件:.\main.h", log);
            Assert.Contains(@"项目<prj\d.vcproj>删除文件:..\src\old.cpp", log);
            // Every log line must be an add or delete message; any other entry means something
            // else was logged.
            Assert.Equal(new string[0], log.Where(l => !l.Contains("增加新的文件") && !l.Contains("删除文件")));
        }

        [Fact]
        public void OneSolution_WithoutConfigurationSection()
        {
            // Keeping only the text before the first "Global" drops the configuration section
            // entirely.
            Write("plain.sln", Sln(@"prj\a.vcproj", @"prj\c.dsp").Split(new[] { "Global" }, StringSplitOptions.None)[0]);

            Click(Path.Combine(dir, "plain.sln"), "", "");

            Assert.Contains("SOURCE=.\\main.h", Read(@"prj\c.dsp"));
        }

        [Fact]
        public void TwoSolutions_SyncProjectOfSameNameIntoVc6Workspace()
        {
            // The source project is named c by its file; the workspace maps c to c.dsp and other
            // to a.vcproj.
            Write("src.sln", Sln(@"prj\c.vcproj"));
            Write(@"prj\c.vcproj", SourceVcproj);
            Write("dst.dsw", "Microsoft Developer Studio Workspace File, Format Version 6.00\r\n\r\n"
                + "Project: \"other\"=\".\\prj\\a.vcproj\" - Package Owner=<4>\r\n\r\n"
                + "Project: \"c\"=\".\\prj\\c.dsp\" - Package Owner=<4>\r\n\r\n");

            List<string> log = Click(Path.Combine(dir, "src.sln"), Path.Combine(dir, "dst.dsw"), "");

            string dsp = Read(@"prj\c.dsp");
            Assert.Contains("SOURCE=..\\src\\net.cpp", dsp);
            Assert.Contains("SOURCE=.\\main.h", dsp);
            Assert.DoesNotContain("old.cpp", dsp);
            // The workspace's "other" project has no namesake in the source solution, so a.vcproj
            // must stay exactly as written.
            Assert.Equal(SourceVcproj, Read(@"prj\a.vcproj"));
            // In two-solution mode the log names the project by the path written in the .dsw.
            Assert.Contains(@"项目<.\prj\c.dsp>删除文件:.\old.cpp", log);
        }

        /// <summary>
        /// VC6 files are in the ANSI code page, Encoding.Default; the README's test command makes it GBK.
        /// </summary>
        [Fact]
        public void TwoSolutions_Vc6FilesKeepTheirAnsiText()
        {
            Write("src.sln", Sln(@"prj\源.dsp"));
            // Source and target share main.cpp and keep.cpp; only the source has 新.cpp, only the
            // target 旧.cpp.
            Write(@"prj\源.dsp", TargetDsp.Replace("Source Files", "源文件").Replace("old", "新"), Encoding.Default);
            Write(@"prj\目标.dsp", TargetDsp.Replace("Source Files", "源文件").Replace("old", "旧"), Encoding.Default);
            // The workspace project is named 源 so it pairs with the source's 源.dsp, although its
            // file is 目标.dsp.
            Write("dst.dsw", "Project: \"源\"=\".\\prj\\目标.dsp\" - Package Owner=<4>\r\n", Encoding.Default);

            Click(Path.Combine(dir, "src.sln"), Path.Combine(dir, "dst.dsw"), "");

            // The Chinese group name must survive the rewrite. keep.cpp stays because the source
            // has it, 旧.cpp is gone and 新.cpp is appended at the end of the group.
            Assert.Contains("# Begin Group \"源文件\"|# PROP Default_Filter \"cpp;c\"|# Begin Source File|SOURCE=.\\main.cpp|# End Source File|"
                + "# Begin Source File|SOURCE=.\\keep.cpp|# End Source File|# Begin Source File|SOURCE=.\\新.cpp|# End Source File|# End Group",
                string.Join("|", Read(@"prj\目标.dsp", Encoding.Default).Split('\r', '\n').Where(l => l != "")));
        }

        [Fact]
        public void IngorePatterns_KeepTargetFiles_AndBadPatternIsLoggedAndSkipped()
        {
            Write("one.sln", Sln(@"prj\a.vcproj", @"prj\c.dsp"));

            // Splitting on ; gives "[", an invalid pattern that is logged and skipped, and
            // keep\.cpp, which shields keep.cpp from deletion while old.cpp is still removed.
            List<string> log = Click(Path.Combine(dir, "one.sln"), "", @"[;keep\.cpp");

            string dsp = Read(@"prj\c.dsp");
            Assert.Contains("SOURCE=.\\keep.cpp", dsp);
            Assert.DoesNotContain("old.cpp", dsp);
            Assert.Contains(log, l => l.StartsWith("正则表达式<[>异常:"));
        }

        [Fact]
        public void Mistakes_AreLogged_AndWindowStaysUsable()
        {
            // A project with no Files element.
            Write(@"prj\bad.vcproj", @"<VisualStudioProject Version=""9.00""></VisualStudioProject>");
            Write("bad.sln", Sln(@"prj\bad.vcproj", @"prj\c.dsp"));
            // The only log line is the missing-Files message, and the VC6 target is left exactly
            // as written.
            Assert.Equal(new[] { "没有找到Files节点" }, Click(Path.Combine(dir, "bad.sln"), "", ""));
            Assert.Equal(TargetDsp, Read(@"prj\c.dsp"));

            // An empty source box cannot be parsed, so the message ends at the colon. A single
            // entry also shows the earlier log was cleared and the window still responds.
            Assert.Equal(new[] { "无法打开解决方案:" }, Click("", "", ""));
        }
    }
}
