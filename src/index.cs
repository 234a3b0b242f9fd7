/*
 * Lets the user pick an installation of the target program, either by scanning the drives or
 * through a folder dialog, and then run one of several repair jobs on it on a background thread.
 * The user picks a target from the combo box, and that selection drives the info labels and which
 * buttons are enabled. Each job reads its target, and most also read the edition, on the UI
 * thread, then calls SetRunning(true) and hands the work to the FullRescue, Upgrader or
 * ResourceRescue helpers with the form as their IUpgradeHost. The results come back through
 * BeginInvoke, which resets the controls, refreshes the info and shows a message box. Log and
 * Progress post to the UI thread, and IsCancelRequested exposes the volatile cancel flag that the
 * Cancel button sets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LorriRa {
  /// <summary>
  ///  主窗口 —— 柠檬虾（GARVOTIA）自救工具的界面。
  ///
  ///  设计取向：客户场景是「软件出故障 → 点一个按钮 → 恢复正常」。
  ///   - 主界面只留「一键自救」一个动作按钮 + 状态区
  ///   - 技术细节（查新版 / 只升权限 / 回滚）收进「高级选项」，排障用，文案务实
  ///   - 后台工作线程的结果统一经 this.BeginInvoke 转回界面线程
  /// </summary>
  public class MainForm : Form, IUpgradeHost {
    /// <summary>
    /// The normal height ends the window just below the advanced checkbox, which spans y 540 to
    /// 564. The advanced height fits the advanced group box, which spans y 568 to 708, with a 12 px
    /// margin.
    /// </summary>
    const int WidthPx = 740;
    const int HeightNormal = 575;
    const int HeightAdvanced = 720;

    // --- 控件 ---
    ComboBox cboTargets;
    Button btnRescan, btnBrowse;
    Button btnRescue;                       // 唯一主按钮：一键自救（客户功能）
    Button btnCancel, btnStart, btnRollback, btnResRollback, btnResReset, btnResDownload, btnRestoreBackup;
    CheckBox chkLaunch, chkAdvanced;
    Label lblInfo, lblStatus, lblResInfo;
    ProgressBar progress;
    TextBox txtLog;
    GroupBox gAdv;                           // 高级选项区

    // --- 状态 ---
    volatile bool cancel;
    volatile bool running;
    /// <summary>
    /// Startup folder of this helper, passed to FullRescue.Run, Upgrader.Prepare and
    /// ResourceRescue.Redownload.
    /// </summary>
    string helperDir;

    public MainForm() {
      helperDir = Application.StartupPath;
      BuildUi();
      // The first scan waits for Load, when the window handle exists for its BeginInvoke calls.
      Load += (s, e) => BeginScan();
    }

    void BuildUi() {
      Text = "柠檬虾升级助手";
      // If icon extraction fails, the window keeps its default icon instead of aborting
      // construction.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
      Font = new Font("Microsoft YaHei UI", 9.0f);
      StartPosition = FormStartPosition.CenterScreen;
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      ClientSize = new Size(WidthPx, HeightNormal);
      BackColor = Color.FromArgb(245, 246, 248);

      // 主标题
      var ltitle = new Label();
      ltitle.Text = "柠檬虾 · 自救助手";
      ltitle.Font = new Font("Microsoft YaHei UI", 15.0f, FontStyle.Bold);
      ltitle.AutoSize = true;
      ltitle.Location = new Point(20, 16);
      Controls.Add(ltitle);
      var lsub = new Label();
      lsub.Text = "软件打不开、升级出问题时，点下面一个按钮即可恢复正常；授权和资料不会丢。";
      lsub.AutoSize = true;
      lsub.ForeColor = Color.FromArgb(90, 90, 90);
      lsub.Location = new Point(22, 52);
      Controls.Add(lsub);

      // 目标选择区
      var g1 = new GroupBox();
      g1.Text = " 选择要处理的柠檬虾（一般已自动选好，无需更改） ";
      g1.SetBounds(18, 80, 704, 108);
      Controls.Add(g1);

      cboTargets = new ComboBox();
      cboTargets.DropDownStyle = ComboBoxStyle.DropDownList;
      cboTargets.DisplayMember = "Display";
      cboTargets.SetBounds(18, 28, 540, 24);
      // Changing the selection, including when code sets SelectedIndex, re-reads the edition,
      // backup state and resource state for the new target.
      cboTargets.SelectedIndexChanged += (s, e) => RefreshInfo();
      g1.Controls.Add(cboTargets);

      btnRescan = new Button();
      btnRescan.Text = "重新扫描";
      btnRescan.SetBounds(568, 26, 62, 28);
      btnRescan.Click += (s, e) => BeginScan();
      g1.Controls.Add(btnRescan);

      btnBrowse = new Button();
      btnBrowse.Text = "手动选择…";
      btnBrowse.SetBounds(636, 26, 56, 28);
      btnBrowse.Click += (s, e) => BrowseFolder();
      g1.Controls.Add(btnBrowse);

      lblInfo = new Label();
      lblInfo.Text = "正在扫描驱动器…";
      lblInfo.SetBounds(18, 58, 672, 42);
      lblInfo.ForeColor = Color.FromArgb(70, 70, 70);
      g1.Controls.Add(lblInfo);

      // 动作区（一键自救：恢复出厂，唯一客户主功能）
      var g2 = new GroupBox();
      g2.Text = " 一键自救（恢复出厂） ";
      g2.SetBounds(18, 196, 704, 100);
      Controls.Add(g2);

      btnRescue = new Button();
      btnRescue.Text = "一键自救";
      btnRescue.Font = new Font("Microsoft YaHei UI", 14.0f, FontStyle.Bold);
      btnRescue.FlatStyle = FlatStyle.Flat;
      btnRescue.FlatAppearance.BorderSize = 0;
      btnRescue.BackColor = Color.FromArgb(255, 164, 27);
      btnRescue.ForeColor = Color.White;
      btnRescue.SetBounds(18, 26, 200, 56);
      btnRescue.Click += (s, e) => OnRescue();
      g2.Controls.Add(btnRescue);

      chkLaunch = new CheckBox();
      chkLaunch.Text = "完成后自动启动柠檬虾";
      chkLaunch.Checked = true;
      chkLaunch.AutoSize = true;
      chkLaunch.SetBounds(232, 30, 180, 24);
      g2.Controls.Add(chkLaunch);

      var lhint2 = new Label();
      lhint2.Text = "将把程序恢复到正常可用版本；授权、账号密钥、记忆、生成的文件和数据都不会丢。";
      lhint2.SetBounds(232, 58, 460, 40);
      lhint2.ForeColor = Color.FromArgb(150, 90, 0);
      g2.Controls.Add(lhint2);

      btnCancel = new Button();
      btnCancel.Text = "取消";
      btnCancel.SetBounds(630, 300, 62, 32);
      btnCancel.Enabled = false;
      // The click only sets the flag. Work stops only where worker code polls it, either through
      // IsCancelRequested or through the explicit checks in OnStart.
      btnCancel.Click += (s, e) => { cancel = true; Log("已请求取消，将在当前文件操作完成后停止…"); };
      Controls.Add(btnCancel);

      // 进度区
      lblStatus = new Label();
      lblStatus.Text = "就绪。";
      lblStatus.AutoSize = true;
      lblStatus.SetBounds(20, 304, 600, 20);
      Controls.Add(lblStatus);

      progress = new ProgressBar();
      progress.SetBounds(18, 324, 704, 20);
      progress.Minimum = 0;
      progress.Maximum = 100;
      progress.Value = 0;
      Controls.Add(progress);

      var lLog = new Label();
      lLog.Text = "操作日志：";
      lLog.AutoSize = true;
      lLog.SetBounds(20, 352, 100, 18);
      Controls.Add(lLog);

      txtLog = new TextBox();
      txtLog.Multiline = true;
      txtLog.ReadOnly = true;
      txtLog.ScrollBars = ScrollBars.Vertical;
      txtLog.BackColor = Color.FromArgb(30, 30, 34);
      txtLog.ForeColor = Color.FromArgb(220, 225, 230);
      txtLog.Font = new Font("Consolas", 9.0f);
      txtLog.SetBounds(18, 372, 704, 160);
      Controls.Add(txtLog);

      // 高级选项开关
      chkAdvanced = new CheckBox();
      chkAdvanced.Text = "高级选项（排障用，普通用户无需打开）";
      chkAdvanced.AutoSize = true;
      chkAdvanced.SetBounds(20, 540, 320, 24);
      chkAdvanced.CheckedChanged += (s, e) => {
        gAdv.Visible = chkAdvanced.Checked;
        // Resizing hides or reveals the advanced group box, which sits entirely below
        // HeightNormal.
        ClientSize = new Size(WidthPx, chkAdvanced.Checked ? HeightAdvanced : HeightNormal);
      };
      Controls.Add(chkAdvanced);

      // The CheckedChanged handler above refers to gAdv only when it fires, so creating gAdv after
      // wiring the handler is fine.
      BuildAdvanced();
    }

    void BuildAdvanced() {
      // 高级区（外壳 + 资源两个版本线，各自独立恢复）
      gAdv = new GroupBox();
      gAdv.Text = " 高级选项（技术操作，普通自救请用上方「一键自救」） ";
      // With y 568 and height 140, the box ends at 708, inside the 720 px advanced client height.
      gAdv.SetBounds(18, 568, 704, 140);
      gAdv.Visible = false;
      Controls.Add(gAdv);

      var la = new Label(); la.Text = "外壳："; la.AutoSize = true; la.SetBounds(16, 28, 50, 24);
      gAdv.Controls.Add(la);
      btnStart = new Button();
      btnStart.Text = "开始升级";
      btnStart.SetBounds(70, 24, 100, 30);
      btnStart.Click += (s, e) => OnStart();
      gAdv.Controls.Add(btnStart);
      btnRollback = new Button();
      btnRollback.Text = "回滚外壳";
      btnRollback.SetBounds(178, 24, 100, 30);
      btnRollback.Enabled = false;
      btnRollback.Click += (s, e) => OnRollback();
      gAdv.Controls.Add(btnRollback);

      var lb = new Label(); lb.Text = "资源："; lb.AutoSize = true; lb.SetBounds(16, 64, 50, 24);
      gAdv.Controls.Add(lb);
      btnResRollback = new Button();
      btnResRollback.Text = "回滚上一版"; btnResRollback.SetBounds(70, 60, 110, 30);
      btnResRollback.Enabled = false;
      btnResRollback.Click += (s, e) => OnResourceRollback();
      gAdv.Controls.Add(btnResRollback);
      btnResReset = new Button();
      btnResReset.Text = "重置回内置"; btnResReset.SetBounds(188, 60, 110, 30);
      btnResReset.Enabled = false;
      btnResReset.Click += (s, e) => OnResourceReset();
      gAdv.Controls.Add(btnResReset);
      btnResDownload = new Button();
      btnResDownload.Text = "重下对版资源"; btnResDownload.SetBounds(306, 60, 120, 30);
      btnResDownload.Enabled = false;
      btnResDownload.Click += (s, e) => OnResourceDownload();
      gAdv.Controls.Add(btnResDownload);
      var lc = new Label(); lc.Text = "备份："; lc.AutoSize = true; lc.SetBounds(16, 100, 50, 24);
      gAdv.Controls.Add(lc);
      btnRestoreBackup = new Button();
      btnRestoreBackup.Text = "恢复自救前备份"; btnRestoreBackup.SetBounds(70, 96, 150, 30);
      btnRestoreBackup.Enabled = false;
      btnRestoreBackup.Click += (s, e) => OnRestoreBackup();
      gAdv.Controls.Add(btnRestoreBackup);
      lblResInfo = new Label();
      lblResInfo.Text = "资源版本：读取中…";
      lblResInfo.SetBounds(240, 100, 450, 32);
      lblResInfo.ForeColor = Color.FromArgb(70, 70, 70);
      gAdv.Controls.Add(lblResInfo);
    }

    // ---------------- 扫描逻辑 ----------------
    InstallInfo Selected() { return cboTargets.SelectedItem as InstallInfo; }

    /// <summary>
    /// This runs on selection change and after every job finishes. With no selection it only
    /// updates the label and leaves all button states as they were.
    /// </summary>
    void RefreshInfo() {
      var t = Selected();
      if (t == null) { lblInfo.Text = "未选择。"; return; }
      var edition = Dongle.ReadEdition(t.InstallDir);
      // Two different backups are checked here. The shell backup file from Upgrader.BackupPath
      // gates shell rollback, and FullRescue.HasBackup gates restoring the backup taken before a
      // rescue.
      var hasBackup = File.Exists(Upgrader.BackupPath(t));
      btnRollback.Enabled = hasBackup;
      btnRestoreBackup.Enabled = FullRescue.HasBackup(t.InstallDir);
      lblInfo.Text = "位置：" + t.AsarPath
        + "\r\n版本(edition)：" + edition
        + "    外壳大小：" + UpdateApi.Fmt(t.AsarSize)
        + "    修改时间：" + t.AsarModified.ToString("yyyy-MM-dd HH:mm");
      RefreshResourceInfo(t);
    }

    void RefreshResourceInfo(InstallInfo t) {
      var s = ResourceRescue.Status(t.InstallDir);
      // If a hot-update version is recorded but its directory is gone, the version is still shown
      // with a missing-directory marker. A null version means the built-in resources are in use.
      var cur = s.CurrentVersion == null ? "无热更（使用内置）" : s.CurrentVersion + (s.CurrentDirExists ? "" : "（目录缺失！）");
      var prev = s.PreviousVersion == null ? "无" : s.PreviousVersion + (s.PreviousDirExists ? "" : "（目录缺失）");
      lblResInfo.Text = "当前资源：" + cur + "    上一版：" + prev;
      btnResRollback.Enabled = ResourceRescue.CanRollback(t.InstallDir);
      // Reset is offered only when a hot-update version is recorded, because otherwise the target
      // is already on built-in resources. Redownload is always offered.
      btnResReset.Enabled = s.CurrentVersion != null;
      btnResDownload.Enabled = true;
    }

    /// <summary>
    /// The list is cleared and a placeholder shown immediately, and the drive scan then runs off
    /// the UI thread so the window stays responsive.
    /// </summary>
    void BeginScan() {
      cboTargets.Items.Clear();
      lblInfo.Text = "正在扫描驱动器…";
      Log("开始扫描各驱动器中的柠檬虾…");
      new Thread(() => {
        // A null argument is passed to InstallLocator.Scan.
        List<InstallInfo> found = InstallLocator.Scan(null);
        this.BeginInvoke((MethodInvoker)(() => {
        foreach (var i in found) cboTargets.Items.Add(i);
        Log("扫描完成，找到 " + found.Count + " 个柠檬虾。");
        // Setting SelectedIndex fires SelectedIndexChanged, so RefreshInfo runs for the first hit
        // without an explicit call.
        if (found.Count > 0) cboTargets.SelectedIndex = 0;
        else {
          lblInfo.Text = "没有自动找到柠檬虾，请插入 U 盘后点「重新扫描」，或点「手动选择…」。";
          Log("未自动找到柠檬虾。");
        }
      }));
      }) { IsBackground = true }.Start();
    }

    void BrowseFolder() {
      using (var dlg = new FolderBrowserDialog()) {
        dlg.Description = "请选择柠檬虾所在的文件夹（含「柠檬虾.exe」的那一层）";
        if (dlg.ShowDialog(this) == DialogResult.OK) {
          try {
            // FromDirectory runs before the list is cleared. If it throws, the error is shown and
            // the existing targets stay in the combo box.
            var i = InstallLocator.FromDirectory(dlg.SelectedPath);
            cboTargets.Items.Clear();
            cboTargets.Items.Add(i);
            cboTargets.SelectedIndex = 0;
            Log("已手动选择：" + i.InstallDir);
          } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "无法识别");
          }
        }
      }
    }

    // ---------------- 升级动作 ----------------
    void SetRunning(bool v) {
      // Advanced button states are recomputed from the current files on disk rather than restored
      // from before the job, so a job that creates or removes a backup is reflected. With no
      // selection, the advanced buttons are left untouched.
      running = v;
      btnRescue.Enabled = !v;
      btnRescan.Enabled = !v;
      btnBrowse.Enabled = !v;
      // Locking the checkbox stops the advanced panel from being toggled while a job runs.
      chkAdvanced.Enabled = !v;
      if (Selected() != null) {
        btnRollback.Enabled = !v && File.Exists(Upgrader.BackupPath(Selected()));
        btnResRollback.Enabled = !v && ResourceRescue.CanRollback(Selected().InstallDir);
        btnResReset.Enabled = !v && ResourceRescue.Status(Selected().InstallDir).CurrentVersion != null;
        btnResDownload.Enabled = !v;
        btnRestoreBackup.Enabled = !v && FullRescue.HasBackup(Selected().InstallDir);
        btnStart.Enabled = !v;
      }
      btnCancel.Enabled = v;
    }

    /// <summary>
    ///  一键自救 —— 客户的唯一核心功能。
    ///  从服务器下载完整自救包，把程序整体恢复到正常可用版本；
    ///  授权 / 账号密钥 / 记忆 / 生成文件 / 数据不改动。
    /// </summary>
    void OnRescue() {
      var target = Selected();
      if (target == null) {
        MessageBox.Show(this, "请先选择要处理的柠檬虾。", "提示");
        return;
      }
      if (MessageBox.Show(this,
            "将关闭柠檬虾，从服务器下载完整自救包并把程序整体恢复到正常版本。\r\n"
            + "授权、账号密钥、记忆、生成的文件和数据都不会改动。确定继续吗？",
            "一键自救确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;

      // The edition is read on the UI thread before the worker starts and is passed into
      // FullRescue.Run.
      var edition = Dongle.ReadEdition(target.InstallDir);
      cancel = false;
      progress.Value = 0;
      SetRunning(true);
      new Thread(() => {
        try {
          // FullRescue.Run returns the version string shown in the success dialog. Any exception
          // goes to the catch branch, which resets the UI and reports the message.
          string ver = FullRescue.Run(helperDir, target, edition, this, chkLaunch.Checked);
          this.BeginInvoke((MethodInvoker)(() => {
            SetRunning(false);
            Progress(100, "自救完成");
            RefreshInfo();
            MessageBox.Show(this, "自救完成！程序已恢复到正常可用版本（" + ver + "），授权和资料都没有改动。",
              "自救完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
          }));
        } catch (Exception ex) {
          this.BeginInvoke((MethodInvoker)(() => {
            SetRunning(false);
            Progress(0, "自救失败");
            RefreshInfo();
            Log("自救失败：" + ex.Message);
            MessageBox.Show(this, ex.Message, "自救失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          }));
        }
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Each resource job closes the program before touching its resources, inside the worker so the
    /// UI stays responsive during the close.
    /// </summary>
    void OnResourceRollback() {
      if (MessageBox.Show(this, "确定把资源（内核）回滚到上一版吗？", "确认",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      RunResourceJob("资源回滚", (target, edition) => {
        Upgrader.CloseApp(target, this);
        return ResourceRescue.Rollback(target.InstallDir, this);
      });
    }

    void OnResourceReset() {
      if (MessageBox.Show(this, "确定移除热更指针、回退到出厂内置资源吗？指针会先备份。", "确认",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      RunResourceJob("重置内置资源", (target, edition) => {
        Upgrader.CloseApp(target, this);
        ResourceRescue.ResetToBuiltin(target.InstallDir, this);
        // Returning null makes RunResourceJob omit the version part of its completion message.
        return null;
      });
    }

    void OnResourceDownload() {
      if (MessageBox.Show(this, "将关闭柠檬虾，重下并应用对版资源包，确定继续吗？", "确认",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      RunResourceJob("重下资源", (target, edition) => {
        Upgrader.CloseApp(target, this);
        return ResourceRescue.Redownload(helperDir, target.InstallDir, edition, this);
      });
    }

    void OnRestoreBackup() {
      if (MessageBox.Show(this, "确定用最近一次自救前的备份恢复程序吗？", "确认",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      RunResourceJob("恢复备份", (target, edition) => {
        // This job calls FullRescue.RestoreLastBackup directly, without an Upgrader.CloseApp call
        // here.
        FullRescue.RestoreLastBackup(target, this);
        return null;
      });
    }

    /// <summary>
    /// This is the shared runner for the advanced resource and backup jobs. The work delegate gets
    /// the target and edition and returns a version string or null. For example, a rollback job
    /// returning a version string produces a completion message containing that version, while null
    /// produces just the job name plus "完成。".
    /// </summary>
    void RunResourceJob(string jobName, Func<InstallInfo, string, string> work) {
      var target = Selected();
      if (target == null) {
        MessageBox.Show(this, "请先选择要处理的柠檬虾。", "提示");
        return;
      }
      // The edition is read for every job even though only Redownload uses it.
      var edition = Dongle.ReadEdition(target.InstallDir);
      cancel = false;
      progress.Value = 0;
      SetRunning(true);
      new Thread(() => {
        try {
          string result = work(target, edition);
          this.BeginInvoke((MethodInvoker)(() => {
            SetRunning(false);
            Progress(100, "完成");
            RefreshInfo();
            MessageBox.Show(this, jobName + "完成" + (result == null ? "。" : "（版本：" + result + "）。"),
              "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
          }));
        } catch (Exception ex) {
          this.BeginInvoke((MethodInvoker)(() => {
            SetRunning(false);
            Progress(0, "失败");
            RefreshInfo();
            Log(jobName + "失败：" + ex.Message);
            MessageBox.Show(this, ex.Message, jobName + "失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          }));
        }
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Upgrades the shell in stages: prepare the payload, close the program, then apply.
    /// Cancellation is checked only between stages, so once Apply has started, stopping depends on
    /// Apply polling the host.
    /// </summary>
    void OnStart() {
      var target = Selected();
      if (target == null) {
        MessageBox.Show(this, "请先选择要升级的柠檬虾（U 盘）。", "提示");
        return;
      }
      // Installs not on removable drives need an extra confirmation before the upgrade runs.
      if (!target.Removable) {
        if (MessageBox.Show(this, "当前选择的是本地盘目录，确定对它执行升级吗？",
              "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      }

      var edition = Dongle.ReadEdition(target.InstallDir);
      cancel = false;
      progress.Value = 0;
      SetRunning(true);

      new Thread(() => {
        PreparedPayload payload = null;
        try {
          // Calling Progress from the worker thread works because Progress posts its update
          // through BeginInvoke.
          Progress(0, "正在准备升级包…");
          payload = Upgrader.Prepare(helperDir, this, edition);
          // A null payload from Prepare is handled the same way as a user cancel.
          if (payload == null || cancel) { FinishCancel(); return; }

          Upgrader.CloseApp(target, this);
          if (cancel) { FinishCancel(); return; }

          Upgrader.Apply(target, payload, this);

          this.BeginInvoke((MethodInvoker)(() => {
            SetRunning(false);
            // An empty version falls back to generic "latest version" wording in the log and
            // dialog.
            var ver = string.IsNullOrEmpty(payload.Version) ? "最新版本" : payload.Version;
            Log("升级成功，当前版本：" + ver + "（来源：" + payload.Source + "）。");
            RefreshInfo();
            MessageBox.Show(this, "升级成功！柠檬虾外壳已更新到 " + ver + "。",
              "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // When launch is checked, the helper starts the program and closes itself. A failed
            // launch is ignored and the window still closes.
            if (chkLaunch.Checked) {
              try { Upgrader.Launch(target); } catch {}
              Close();
            }
          }));
        } catch (Exception ex) {
          this.BeginInvoke((MethodInvoker)(() => {
            SetRunning(false);
            Progress(0, "升级失败");
            RefreshInfo();
            Log("失败：" + ex.Message);
            MessageBox.Show(this, ex.Message, "升级失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          }));
        } finally {
          // This runs on success, on failure and on both cancel returns. The payload may still be
          // null here if Prepare threw or returned null.
          Upgrader.CleanupTemp(payload);
        }
      }) { IsBackground = true }.Start();
    }

    void OnRollback() {
      var target = Selected();
      if (target == null) return;
      // The backup file's existence is checked on the UI thread before confirming, so a missing
      // backup never starts a worker.
      if (!File.Exists(Upgrader.BackupPath(target))) {
        MessageBox.Show(this, "没有找到可用的外壳备份（app.asar.bak）。", "无法回滚");
        return;
      }
      if (MessageBox.Show(this, "确定用备份覆盖当前外壳，恢复到升级前吗？",
            "确认回滚", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

      cancel = false;
      SetRunning(true);
      new Thread(() => {
        try {
          Upgrader.CloseApp(target, this);
          Upgrader.TryRestore(target, this);
          this.BeginInvoke((MethodInvoker)(() => {
            SetRunning(false);
            Progress(100, "已回滚");
            RefreshInfo();
            MessageBox.Show(this, "已恢复到升级前的外壳版本。", "回滚完成",
              MessageBoxButtons.OK, MessageBoxIcon.Information);
          }));
        } catch (Exception ex) {
          // The failure path does not call Progress, so the bar and status keep their last values.
          this.BeginInvoke((MethodInvoker)(() => {
            SetRunning(false);
            RefreshInfo();
            MessageBox.Show(this, ex.Message, "回滚失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          }));
        }
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The reset is posted to the UI thread because this is called from the worker thread in
    /// OnStart.
    /// </summary>
    void FinishCancel() {
      this.BeginInvoke((MethodInvoker)(() => {
        SetRunning(false);
        Progress(0, "已取消");
        Log("已取消，未做任何修改。");
      }));
    }

    // ---------------- IUpgradeHost ----------------
    public void Log(string msg) {
      // The timestamp is taken on the calling thread when Log is called, not when the UI thread
      // later appends the line.
      if (IsDisposed) return;
      var line = DateTime.Now.ToString("HH:mm:ss") + "  " + msg + "\r\n";
      try {
        // BeginInvoke can throw once the window handle is gone. That is swallowed, so logging from
        // a worker during shutdown drops the message instead of killing the thread.
        this.BeginInvoke((MethodInvoker)(() => {
          txtLog.AppendText(line);
          // Moving the caret to the end and scrolling keeps the newest line in view.
          txtLog.SelectionStart = txtLog.TextLength;
          txtLog.ScrollToCaret();
        }));
      } catch {}
    }

    public void Progress(int percent, string status) {
      if (IsDisposed) return;
      // Clamping keeps the value inside the bar's 0–100 range, where ProgressBar.Value would
      // otherwise throw. For example, 150 becomes 100 and -5 becomes 0.
      if (percent < 0) percent = 0;
      if (percent > 100) percent = 100;
      try {
        this.BeginInvoke((MethodInvoker)(() => {
          progress.Value = percent;
          lblStatus.Text = status;
        }));
      } catch {}
    }

    /// <summary>
    /// This is an explicit interface implementation for the helpers, which poll it from worker
    /// threads. Because the flag is volatile, a Cancel click on the UI thread becomes visible to
    /// them.
    /// </summary>
    bool IUpgradeHost.IsCancelRequested() { return cancel; }
  }

  // ============================================================
  //  入口
  // ============================================================
  static class Program {
    /// <summary>
    /// Windows Forms and its common dialogs, such as FolderBrowserDialog, require a single-threaded
    /// apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Exceptions that propagate out of Application.Run are shown with their stack trace in a
      // message box before the process exits.
      try {
        Application.Run(new MainForm());
      } catch (Exception ex) {
        MessageBox.Show("程序发生错误：" + ex.Message + "\r\n" + ex.StackTrace,
          "柠檬虾升级助手", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }
  }

  // ---------------- 自救条目 ----------------
  public class RescueEntry {
    /// <summary>
    /// A plain data holder with edition, version, two URL fields, a SHA-512 digest string and a
    /// size. It has no behavior of its own.
    /// </summary>
    public string Edition;
    public string Version;
    public string Url;
    public string ResolvedUrl;
    public string Sha512;
    public long Size;
  }
}
