/*
 * WinForms tests for the tutorial, the segmented control, the image viewer and the custom
 * development form. The statically imported All and Call are used here to walk a form's child
 * controls and to invoke protected handlers by name. Each test shows a form and calls
 * Application.DoEvents so pending messages run before controls are inspected.
 */
using PowerLogViewer.UI;
using PowerLogViewer.UI.Controls;
using static PowerLogViewer.Tests.NotifyTests;

namespace PowerLogViewer.Tests;

/// <summary>
/// Putting the class in the WinForms collection keeps xUnit from running it in parallel with other
/// tests in that collection.
/// </summary>
[Collection("WinForms")]
public class UiDialogTests
{
    [Fact]
    public void Tutorial_shows_each_chapter_with_its_figure_and_a_figure_opens_the_viewer()
    {
        using var form = new TutorialForm();
        form.Show();
        Application.DoEvents();
        Assert.Equal(13, TutorialForm.ChapterCount);
        for (var i = 0; i < TutorialForm.ChapterCount; i++)
        {
            // DoEvents after each jump lets the chapter content be built before its title and
            // figure count are checked.
            form.GoToChapter(i);
            Application.DoEvents();
            Assert.Equal(TutorialForm.ChapterTitleAt(i), form.CurrentChapterTitleForDiagnostics);
            // Only the authorisation-code chapter has no figure.
            Assert.Equal(i == TutorialForm.AuthCodeChapterIndex ? 0 : 1, All(form).OfType<PictureBox>().Count());
        }

        form.GoToChapter(0);
        Application.DoEvents();
        string? viewerTitle = null;
        // viewerTitle is asserted right after the click with no DoEvents, so the test relies on
        // the click running a message loop until the viewer closes. This timer fires inside that
        // loop and closes the viewer.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var viewer = Application.OpenForms.OfType<ImageViewerForm>().FirstOrDefault();
            // Keeps polling every 50 ms until the viewer is open, then stops first so it closes
            // the viewer only once.
            if (viewer == null) return;
            timer.Stop();
            viewerTitle = viewer.Text;
            viewer.Close();
        };
        timer.Start();
        Call(All(form).OfType<PictureBox>().Single(), "OnClick", EventArgs.Empty);
        Assert.Equal("主界面全貌（当前为开机会话视图）", viewerTitle);
    }

    [Fact]
    public void Segmented_control_paints_after_its_items_shrink_under_the_pointer()
    {
        using var control = new SegmentedControl();
        control.SetItems(["开机会话", "运行趋势", "事件明细"]);
        // Moves the pointer near the right edge, over the third item, and then shrinks the list to
        // one item, so any stored hover position now lies past the items. The test passes if
        // OnPaint does not throw.
        Call(control, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, control.Width - 10, 10, 0));
        control.SetItems(["开机会话"]);
        using var bitmap = new Bitmap(control.Width, control.Height);
        using var graphics = Graphics.FromImage(bitmap);
        Call(control, "OnPaint", new PaintEventArgs(graphics, control.ClientRectangle));
    }

    [Fact]
    public void Image_viewer_shows_the_image_closes_on_escape_and_disposes_it()
    {
        // Not wrapped in using, because the viewer is expected to dispose the image when it
        // closes.
        var image = new Bitmap(300, 200);
        var viewer = new ImageViewerForm(image, "图");
        viewer.Show();
        Application.DoEvents();
        Assert.Same(image, All(viewer).OfType<PictureBox>().Single().Image);
        Call(viewer, "OnKeyDown", new KeyEventArgs(Keys.Escape));
        Application.DoEvents();
        Assert.True(viewer.IsDisposed);
        // A disposed Bitmap throws ArgumentException on property access, which proves the viewer
        // released the image.
        Assert.Throws<ArgumentException>(() => image.Width);
    }

    [Fact]
    public void Custom_dev_copies_the_contact_and_reports_opening_the_website()
    {
        using var form = new CustomDevForm();
        form.Show();
        Application.DoEvents();
        var buttons = All(form).OfType<RoundedButton>().ToList();
        // Picks the one label whose text starts with a status prefix, and Single fails if none or
        // several match.
        string Status() => All(form).OfType<Label>().Select(l => l.Text)
            .Single(t => t.StartsWith("已") || t.StartsWith("复制失败") || t.StartsWith("打开浏览器失败"));

        buttons.First(b => b.Text == "复制").PerformClick();
        Assert.Equal("contact@devstudio.example", Clipboard.GetText());
        Assert.Equal("已复制邮箱：contact@devstudio.example", Status());

        // Without a desktop URL handler (Mono here) the form reports the failure itself.
        buttons.Single(b => b.Text == "打开官网").PerformClick();
        // The pattern accepts both the success and the failure message, so the test passes with or
        // without a URL handler.
        Assert.Matches("^(已在浏览器中打开|打开浏览器失败，请手动访问) www.devstudio.example", Status());
    }
}
