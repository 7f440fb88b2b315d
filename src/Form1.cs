/*
 * Hosts the window that drives project-file synchronization. Three text boxes take a source
 * solution, an optional target solution and ignore patterns, and the 同步 button runs one pass whose
 * messages land in the list box. A blank target means the source solution is parsed and
 * synchronized within itself; otherwise both solutions are read and the source is synchronized
 * into the target. Any exception from a pass is caught and logged, so the window stays usable for
 * the next click.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace obdenia.com.SlnSynchro
{
    /// <summary>
    /// 主窗口: 源解决方案, 目标解决方案(可空), 忽略文件, 同步按钮和日志
    /// </summary>
    public class Form1 : Form
    {
        TextBox textBoxSln = new TextBox();
        TextBox textBoxTarget = new TextBox();
        TextBox textBoxIngore = new TextBox();
        Button buttonSynchro = new Button();
        ListBox listBoxLog = new ListBox();

        public Form1()
        {
            Text = "VC项目文件同步";
            ClientSize = new Size(640, 420);
            // Names are set on each control so callers can find them with Controls.Find, as the
            // tests do.
            AddRow(0, "源解决方案(.sln/.dsw):", textBoxSln, "textBoxSln");
            AddRow(1, "目标解决方案(可空):", textBoxTarget, "textBoxTarget");
            AddRow(2, "忽略文件(正则, ;分隔):", textBoxIngore, "textBoxIngore");
            buttonSynchro.Name = "buttonSynchro";
            buttonSynchro.Text = "同步";
            buttonSynchro.Bounds = new Rectangle(540, 100, 90, 26);
            buttonSynchro.Click += new EventHandler(buttonSynchro_Click);
            listBoxLog.Name = "listBoxLog";
            listBoxLog.Bounds = new Rectangle(10, 135, 620, 275);
            listBoxLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(buttonSynchro);
            Controls.Add(listBoxLog);
            // Registers this window with GLog; the tests read GLog's messages back from
            // listBoxLog.
            GLog.form = this;
        }

        void AddRow(int row, string label, TextBox box, string name)
        {
            Label l = new Label();
            l.Text = label;
            // Rows are 30 pixels apart, and each label sits 3 pixels lower than its box: row 2
            // puts the box at y 70 and the label at y 73.
            l.Bounds = new Rectangle(10, 13 + row * 30, 170, 20);
            box.Name = name;
            box.Bounds = new Rectangle(180, 10 + row * 30, 450, 22);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(l);
            Controls.Add(box);
        }

        public void AddLog(string log)
        {
            listBoxLog.Items.Add(log);
        }

        public void ClearLog()
        {
            listBoxLog.Items.Clear();
        }

        /// <summary>
        /// Resolves the path to absolute and sets the ignore patterns before Read, the same order
        /// the single-solution branch uses before Parse.
        /// </summary>
        SlnFile ReadSln(string file)
        {
            SlnFile sln = new SlnFile();
            sln.slnPath.absPath = Path.GetFullPath(file);
            sln.fileIngore = textBoxIngore.Text;
            sln.Read();
            return sln;
        }

        void buttonSynchro_Click(object sender, EventArgs e)
        {
            // Clearing first makes the list show only this pass's messages.
            GLog.ClearLog();
            try
            {
                // A blank or whitespace-only target selects single-solution mode.
                if (textBoxTarget.Text.Trim() == "")
                {
                    SlnFile sln = new SlnFile();
                    sln.fileIngore = textBoxIngore.Text;
                    // Parse signals failure by returning false; with an empty source box the
                    // logged line is "无法打开解决方案:" with nothing after the colon.
                    if (sln.Parse(textBoxSln.Text.Trim()))
                        sln.Synchro();
                    else
                        GLog.AddLog("无法打开解决方案:{0}", textBoxSln.Text);
                }
                else
                {
                    // Both solutions are read before Synchro runs, so a failure reading either
                    // throws into the catch below before any synchronizing.
                    SlnFile source = ReadSln(textBoxSln.Text.Trim());
                    source.Synchro(ReadSln(textBoxTarget.Text.Trim()));
                }
            }
            catch (Exception ex)
            {
                GLog.AddLog(ex.Message);
            }
        }
    }
}
