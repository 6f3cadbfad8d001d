/*
 * Shows a fixed-size dialog with three steps, then a live-monitor checkbox and a status label.
 * Each step is a label and a button that calls an EdgeMonitorSetup action. The checkbox starts
 * from LiveMonitor.Enabled, and each later change calls LiveMonitor.SetEnabled, including changes
 * made in code. The status label follows LiveMonitor.StatusChanged while the form exists.
 */
using System;
using System.Windows.Forms;
using PelraLor;

/// <summary>
/// The steps that bind the Edge extension and Xiaohongshu to the pet, and the live-monitor switch
/// with its status.
/// </summary>
internal sealed class EdgeBindingWizard : Form {
    internal readonly CheckBox AutoDetect = new CheckBox { Text = "自动检测并保持直播状态", AutoSize = true };
    private readonly Label Status = new Label { AutoSize = true };
    /// <summary>
    /// Kept in a field so that the same delegate instance can be removed from the static event when
    /// the form is disposed.
    /// </summary>
    private readonly Action StatusRefresh;

    public EdgeBindingWizard(PetUser current) {
        Text = "绑定小红书 / Edge 扩展教程";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        layout.Controls.Add(new Label { Text = "当前账号：" + current.email, AutoSize = true });
        AddStep(layout, "第 1 步：打开扩展文件夹，里面是桌宠的 Edge 扩展。", "打开扩展文件夹", EdgeMonitorSetup.OpenExtensionFolder);
        AddStep(layout, "第 2 步：在 Edge 扩展页打开“开发人员模式”，选择“加载解压缩的扩展”并选中该文件夹。", "打开 Edge 扩展页", EdgeMonitorSetup.OpenExtensions);
        AddStep(layout, "第 3 步：在 Edge 中登录小红书，扩展才能读取直播状态。", "登录小红书", EdgeMonitorSetup.OpenXiaohongshuLogin);
        layout.Controls.Add(new Label { Text = "第 4 步：打开自动检测。", AutoSize = true });
        // The box is set before the handler is attached, so showing the current state does not
        // call SetEnabled.
        AutoDetect.Checked = LiveMonitor.Enabled;
        AutoDetect.CheckedChanged += (s, e) => LiveMonitor.SetEnabled(AutoDetect.Checked);
        layout.Controls.Add(AutoDetect);
        layout.Controls.Add(Status);
        Controls.Add(layout);
        Status.Text = LiveMonitor.StatusText;
        // StatusChanged is raised on listener threads, so the label is updated on the UI thread.
        StatusRefresh = () => { if (IsHandleCreated && !IsDisposed) try { BeginInvoke((Action)(() => Status.Text = LiveMonitor.StatusText)); } catch { } };
        // Because the event is static, the subscription lasts until Disposed removes it. The
        // handle and disposal checks, together with the empty catch, drop any status change that
        // arrives before the handle exists or while the form is closing.
        LiveMonitor.StatusChanged += StatusRefresh;
        Disposed += (s, e) => LiveMonitor.StatusChanged -= StatusRefresh;
    }

    private static void AddStep(FlowLayoutPanel layout, string text, string title, Action open) {
        Button button = new Button { Text = title, AutoSize = true };
        button.Click += (s, e) => open();
        // The labels are at most 420 pixels wide with no height limit, so long step text wraps.
        layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(420, 0) });
        layout.Controls.Add(button);
    }
}
