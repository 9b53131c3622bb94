/*
 * Drives NumberField and the report guide through the fake GUIUser input, then checks the stored
 * config values and the controls that were drawn. A number entry must change while a slider is
 * dragged or valid text is typed. Out-of-range or unparsable text waits for Enter or loss of
 * focus.
 */
using IncreasedEnemyCount;
using UnityEngine;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// The control names take the form me.num.&lt;section&gt;.&lt;key&gt;, which GUIUser uses to
    /// target a field.
    /// </summary>
    const string Spacing = "me.num.General.SpawnSpacing";
    const string Standard = "me.num.Multipliers.StandardEnemies";

    [Fact]
    public void NumberFieldDragsTypesAndCommitsOnEnter()
    {
        Run.Start();
        // A drag to 3.46 is stored as 3.5, so dragged values are rounded.
        GUIUser.DragSlider(3.46f);
        NumberField.Draw(Plugin.SpawnSpacing);
        Assert.Equal(3.5f, Plugin.SpawnSpacing.Value);

        // A comma works as the decimal point.
        GUIUser.Type(Spacing, "4,25");
        NumberField.Draw(Plugin.SpawnSpacing);
        Assert.Equal(4.25f, Plugin.SpawnSpacing.Value);

        // 40 is above the spacing range, so it waits for Enter and is then stored as the maximum,
        // 10. The Enter event is marked Used.
        GUIUser.Type(Spacing, "40");
        NumberField.Draw(Plugin.SpawnSpacing);
        Assert.Equal(4.25f, Plugin.SpawnSpacing.Value);
        GUIUser.PressKey(KeyCode.Return);
        NumberField.Draw(Plugin.SpawnSpacing);
        NumberField.Draw(Plugin.SpawnSpacing);
        Assert.Equal(10f, Plugin.SpawnSpacing.Value);
        Assert.Equal(EventType.Used, Event.current.type);
    }

    [Fact]
    public void WholeNumbersCommitRoundedOnLosingFocusAndOtherEntriesShowALabel()
    {
        Run.Start();
        // For whole-number entries, 2.5 is stored as 2. 3.6 waits until focus is lost and is then
        // rounded to 4.
        GUIUser.Type(Standard, "2.5");
        NumberField.Draw(Plugin.StandardMultiplier);
        Assert.Equal(2, Plugin.StandardMultiplier.Value);
        GUIUser.Type(Standard, "3.6");
        NumberField.Draw(Plugin.StandardMultiplier);
        Assert.Equal(2, Plugin.StandardMultiplier.Value);
        GUIUser.Focus(null);
        NumberField.Draw(Plugin.StandardMultiplier);
        Assert.Equal(4, Plugin.StandardMultiplier.Value);

        // Text that cannot be parsed leaves the last value in place.
        GUIUser.Type(Standard, "abc");
        NumberField.Draw(Plugin.StandardMultiplier);
        GUIUser.Focus(null);
        NumberField.Draw(Plugin.StandardMultiplier);
        Assert.Equal(4, Plugin.StandardMultiplier.Value);

        // Entries that are not numbers are drawn as a plain label.
        NumberField.Draw(Plugin.Enabled);
        Assert.Contains("Label: True", GUIUser.Drawn);
    }

    [Fact]
    public void ReportGuideOpensFromItsButtonAndClosesWithOk()
    {
        Run.Start("[Debug]\nDesyncSnapshotKey = F9\n");
        EngineLoop.Frame();
        Assert.DoesNotContain(GUIUser.Drawn, d => d.StartsWith("Window:"));
        GUIUser.ClickButton("How to send a useful co-op report (click to read)");
        ReportGuide.DrawButton(null);
        GUIUser.ClickButton("Open the log folder");
        EngineLoop.Frame();
        Assert.Contains("Window: More Enemies: reporting co-op problems", GUIUser.Drawn);
        Assert.Contains(GUIUser.Drawn, d => d.Contains("press <b>F9</b>"));
        Assert.Equal("file:///" + Run.Root.Replace('\\', '/'), Application.OpenedURLs[0]);

        // After OK, a frame later nothing at all is drawn.
        GUIUser.ClickButton("OK");
        EngineLoop.Frame();
        GUIUser.Drawn.Clear();
        EngineLoop.Frame();
        Assert.Empty(GUIUser.Drawn);
    }
}
