/*
 * These tests call PetForm members directly on its UI thread, with live monitoring off, so only
 * the ledger values, the chosen state and mouse input decide the row. They cover how the activity
 * value picks a mood and its rows, how picking a state leaves work mode and is saved, the state
 * label recorded for each row, and how dragging steps through frames. Private members are reached
 * by reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PelraLor;
using Xunit;

public class PetFormTests {
    /// <summary>
    /// Indexed by mood: mood 0 uses rows 1–4, mood 1 uses rows 0, 7 and 8, mood 2 uses rows 5 and
    /// 6, and mood 3 uses row 12.
    /// </summary>
    private static readonly int[][] MoodRows = { new[] { 1, 2, 3, 4 }, new[] { 0, 7, 8 }, new[] { 5, 6 }, new[] { 12 } };

    [Fact]
    public void PickingAStateLeavesWorkModeAndPlaysItsLoops() {
        // The work-mode flag is written to this settings file as soon as it changes.
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "pet-settings.json");
        Ui.Do(() => {
            LiveMonitor.SetEnabled(false);
            Ui.Pet.SetWorkStudy(true);
            Assert.Contains("\"workStudy\":true", File.ReadAllText(settings));
            // Picking a state turns work mode off and saves that to the file straight away.
            Ui.Pet.SelectState(3, 2);
            Assert.Equal(3, Ui.Pet.CurrentRow);
            Assert.False(Ui.Pet.WorkStudyEnabled);
            Assert.Contains("\"workStudy\":false", File.ReadAllText(settings));
        });
        // Two loops of row 3's four frames, then the pet falls back to row 0.
        Assert.True(Ui.WaitFor(() => Ui.Do(() => Ui.Pet.CurrentRow) == 0));
    }

    [Fact]
    public void ActivityValueChoosesTheMoodAndItsRows() {
        // Pairs of activity value and expected mood: 90 and above gives mood 0, 70–89 gives 1,
        // 50–69 gives 2, and below 50 gives 3.
        var cases = new[] { (90, 0), (89, 1), (70, 1), (69, 2), (50, 2), (49, 3) };
        Ui.Do(() => {
            LiveMonitor.SetEnabled(false);
            // Each round turns work mode on, so the ledger's work flag always changes the mode back.
            Ui.Pet.SetWorkStudy(true);
            foreach (var (value, mood) in cases) {
                PetPreferences.ActivityValue = value;
                PetPreferences.WorkStudy = false;
                Ui.Pet.RefreshActivityFromLedger();
                Assert.Equal(mood, Ui.Pet.ActiveMood);
                Assert.Contains(Ui.Pet.CurrentRow, MoodRows[mood]);
                Ui.Pet.SetWorkStudy(true);
                // Work mode shows row 13 + mood, so value 49 gives mood 3 and row 16.
                Assert.Equal(13 + mood, Ui.Pet.CurrentRow);
            }
            // Sets value 100 (mood 0) with work mode off, so later tests start from the top mood.
            PetPreferences.ActivityValue = 100;
            PetPreferences.WorkStudy = false;
            Ui.Pet.RefreshActivityFromLedger();
        });
    }

    [Fact]
    public void EachRowRecordsItsStateLabel() {
        // One label per row 0–16; rows 9–11 are the live states and rows 13–16 are the work-mode
        // states.
        string[] labels = { "平静", "活跃", "活跃", "活跃", "活跃", "疲惫", "疲惫", "平静", "平静", "直播 · 和安安玩耍", "直播 · 手机游戏", "直播 · 电脑游戏", "哭哭", "工作学习 · 活跃", "工作学习 · 平静", "工作学习 · 疲惫", "工作学习 · 哭哭" };
        Ui.Do(() => {
            LiveMonitor.SetEnabled(false);
            for (int row = 0; row < labels.Length; row++) {
                Ui.Pet.SelectState(row, 0);
                // CloudValue sends CloudData through a JSON round trip, so the label is compared
                // in the form the cloud receives.
                Assert.Equal(labels[row], Ui.CloudValue("currentState"));
            }
        });
    }

    [Fact]
    public void DraggingWalksThroughTheRowsFrames() {
        MethodInfo down = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
        MethodInfo move = typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance);
        // Animate and the Frame field are private to PetForm, so they are reached by reflection.
        MethodInfo animate = typeof(PetForm).GetMethod("Animate", BindingFlags.NonPublic | BindingFlags.Instance);
        FieldInfo frame = typeof(PetForm).GetField("Frame", BindingFlags.NonPublic | BindingFlags.Instance);
        // Moves the real cursor at a fixed y of 300, then raises OnMouseMove, so only the
        // horizontal distance changes.
        Action<int> dragTo = x => { Cursor.Position = new Point(x, 300); move.Invoke(Ui.Pet, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0) }); };
        Ui.Do(() => {
            LiveMonitor.SetEnabled(false);
            PetPreferences.ActivityValue = 100;
            Ui.Pet.RefreshActivityFromLedger();
            Ui.Pet.SelectState(0, 0);
            Cursor.Position = new Point(300, 300);
            down.Invoke(Ui.Pet, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
            // With mood 0, a drag from x 300 to 340 with one Animate tick in between ends on row 1
            // at frame 1.
            dragTo(320);
            animate.Invoke(Ui.Pet, null);
            dragTo(340);
            Assert.Equal(1, Ui.Pet.CurrentRow);
            Assert.Equal(1, (int)frame.GetValue(Ui.Pet));
        });
    }
}
