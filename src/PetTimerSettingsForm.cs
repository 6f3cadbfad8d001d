/*
 * A modal dialog whose constructor fills the title box and the picker from
 * PetPreferences.TimerTitleValue and TimerStartLocal. AcceptButton and CancelButton let Enter
 * confirm and Esc cancel. The form itself saves nothing; the caller reads TimerTitleValue and
 * StartValue after an OK result.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// Edits the companion timer's title and its start, in Beijing time as PetPreferences keeps it; the
/// panel passes TimerTitleValue and StartValue to PetPreferences.SetTimer.
/// </summary>
internal sealed class PetTimerSettingsForm : Form {
    /// <summary>
    /// MaxLength stops typing at 40 characters.
    /// </summary>
    internal readonly TextBox TitleBox = new TextBox { Width = 260, MaxLength = 40 };
    /// <summary>
    /// The custom format shows the seconds so they can be edited; the value is taken as Beijing
    /// time, as the label says.
    /// </summary>
    internal readonly DateTimePicker StartPicker = new DateTimePicker { Width = 260, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };
    internal readonly Button OkButton = new Button { Text = "确定", DialogResult = DialogResult.OK, AutoSize = true };

    public PetTimerSettingsForm() {
        Text = "修改文字与开始日期";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        TitleBox.Text = PetPreferences.TimerTitleValue;
        StartPicker.Value = PetPreferences.TimerStartLocal;
        Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
        AcceptButton = OkButton;
        CancelButton = cancel;
        FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        layout.Controls.AddRange(new Control[] { new Label { Text = "计时器文字", AutoSize = true }, TitleBox, new Label { Text = "开始时间（北京时间）", AutoSize = true }, StartPicker, OkButton, cancel });
        Controls.Add(layout);
    }

    internal string TimerTitleValue { get { return TitleBox.Text; } }
    internal DateTime StartValue { get { return StartPicker.Value; } }
}
