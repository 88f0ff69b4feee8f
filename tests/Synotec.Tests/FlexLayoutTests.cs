using Android.StandIn;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;

namespace Synotec.Tests;

/// <summary>
/// The flex layout of real pages after sign-in (the start screen's icon board, the tasks page),
/// laid out by FlexEngine through their root and applied to the Android views.
/// </summary>
[Collection("App")]
public class FlexLayoutTests
{
    private static float[] F(IFlexItem item) => item.Flex.Frame;

    [Fact]
    public void IconBoardFillsTheScreenGrowsShrinksWrapsAndSizesItsText()
    {
        RunningApp.SignedInAtStart();
        var page = Assert.IsType<IconBoardVPage>(AppConfig.Navigation.CurrentVView);
        var width = (float)Math.Round(Host.ScreenWidthPixels / Host.Density);
        var height = F(page)[3];
        Assert.Equal(width, F(page)[2]);
        Assert.True(height > 600);

        // The nav bar fills the width; its title part keeps its size (no shrink) and the button
        // halves (half the width each, less their margin) shrink alike to make room for it.
        var navBar = page.NavBar;
        Assert.Equal(new[] { 0f, 0, width, 40 }, F(navBar));
        var row = (IFlexContainer)navBar.Children[0];
        var left = (IFlexItem)row.Children[0];
        var title = (IFlexItem)row.Children[1];
        var right = (IFlexItem)row.Children[2];
        Assert.Equal(width, F(row)[2]);
        Assert.Equal(F(left)[2], F(right)[2], 2);
        Assert.True(F(left)[2] < width / 2 - 8);
        Assert.Equal(8, F(left)[0]);
        Assert.Equal(F(left)[0] + F(left)[2] + 10, F(title)[0], 2);
        Assert.Equal(F(title)[0] + F(title)[2] + 10, F(right)[0], 2);
        Assert.Equal(width, F(right)[0] + F(right)[2] + 8, 2);

        // Under the bar the content column takes the rest of the page; the scroller grows into
        // what the task summary and the tray (fixed heights, margins 10 around and 15 below) leave.
        var content = (IFlexContainer)page.Children[1];
        Assert.Equal(new[] { 0f, 40, width, height - 40 }, F(content));
        var scroller = Assert.IsType<VScrollLayout>(content.Children.Single(c => c is VScrollLayout));
        var tasks = page.TasksLayout;
        var tray = page.TrayIcons;
        Assert.Equal(0, F(scroller)[1]);
        Assert.Equal(height - 40 - (10 + 50 + 15) - (10 + 40 + 15), F(scroller)[3], 2);
        Assert.Equal(F(scroller)[3] + 10, F(tasks)[1], 2);
        Assert.Equal(F(tasks)[1] + 50 + 15 + 10, F(tray)[1], 2);

        // The task summary's width is 0: it is as wide as its icon, its text column and padding,
        // centred between its margins; the column is as wide as its longer label, whose width is
        // its text's, and as high as the summary, its labels centred in it.
        var text = (IFlexItem)tasks.Children[1];
        Assert.Equal("2 tasks outstanding", page.TasksTitle.Text);
        var titleWidth = (float)Math.Ceiling(TextMeasure.Width(page.TasksTitle.Text, page.TasksTitle.FontSize)) + 2;
        Assert.Equal(titleWidth, F(page.TasksTitle)[2]);
        Assert.Equal(titleWidth, F(page.TasksDetails)[2]);
        Assert.Equal(titleWidth, F(text)[2]);
        Assert.Equal(8 + 32 + 4 + titleWidth + 8, F(tasks)[2]);
        Assert.Equal((width - F(tasks)[2]) / 2, F(tasks)[0], 2);
        Assert.True(F(page.TasksTitle)[3] >= TextMeasure.LineHeight(page.TasksTitle.FontSize));
        Assert.Equal(50, F(text)[3]);
        Assert.Equal(F(page.TasksTitle)[1] + F(page.TasksTitle)[3] + 2, F(page.TasksDetails)[1], 2);
        Assert.Equal(50 - F(page.TasksDetails)[1] - F(page.TasksDetails)[3], F(page.TasksTitle)[1], 2);

        // The icons wrap into rows evenly spread across the width and down the scroller.
        var icons = page.Icons.Children.OfType<VBadgeButton>().ToList();
        Assert.Equal(new[] { "Site inspection", "Asset survey", "Sites", "Sites map", "Tasks" }, icons.Select(i => i.Text));
        var rows = icons.GroupBy(i => F(i)[1]).ToList();
        Assert.Equal(new[] { 2, 2, 1 }, rows.Select(r => r.Count()));
        Assert.True(rows[1].Key >= rows[0].Key + F(icons[0])[3]);
        Assert.Equal(F(page.Icons)[2], width);
        Assert.Equal(width - F(icons[1])[0] - F(icons[1])[2], F(icons[0])[0], 2);

        // The Android views got the frames, in pixels.
        Assert.Equal((int)(F(tasks)[2] * Host.Density), tasks.NativeView.LayoutParameters.Width);
        Assert.Equal((int)(50 * Host.Density), tasks.NativeView.Height);
        Assert.Equal((int)(F(navBar)[2] * Host.Density), navBar.NativeView.Width);
    }

    [Fact]
    public void BoxesWithoutAWidthTakeTheWidthOfACentredColumn()
    {
        // The tasks page: under the nav bar a column centres its items; its search row spreads
        // the two 0.4-wide controls to its ends and the task list takes the width and the height
        // left below it.
        RunningApp.SignedInAtStart();
        RunningApp.Pump(() => AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.Tasks)));
        var page = Assert.IsType<TasksVPage>(AppConfig.Navigation.CurrentVView);
        var column = (IFlexContainer)page.Children[1];
        var width = F(column)[2];
        Assert.Equal(F(page)[2] - 20, width);

        var row = (IFlexItem)column.Children[0];
        Assert.Equal(0, F(row)[0]);
        Assert.Equal(width, F(row)[2]);
        Assert.Equal(0, F(page.Search)[0]);
        Assert.Equal(0.4f * width, F(page.Search)[2], 2);
        Assert.Equal(0.4f * width, F(page.ClaimedStatusSelector)[2], 2);
        Assert.Equal(width, F(page.ClaimedStatusSelector)[0] + F(page.ClaimedStatusSelector)[2], 2);

        var list = page.TaskList;
        Assert.Equal(new[] { 0f, F(row)[3] + 5, width, F(column)[3] - F(row)[3] - 5 }, F(list));
        Assert.Equal((int)(width * Host.Density), list.NativeView.Width);
    }

    [Fact]
    public void ALabelIsAsWideAsItsLongestLineAndAsHighAsItsLines()
    {
        // The settings page's sync status: two lines of small text.
        RunningApp.SignedInAtStart();
        RunningApp.Pump(() => AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.Settings)));
        var label = Assert.IsType<SettingsVPage>(AppConfig.Navigation.CurrentVView).UploadStatus;
        var lines = label.Text.Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.Equal((float)Math.Ceiling(TextMeasure.Width(label.Text, label.FontSize)) + 2, F(label)[2]);
        Assert.Equal(2 * TextMeasure.LineHeight(label.FontSize) + 1, F(label)[3]);
    }

    [Fact]
    public void AFlowLayoutWithoutBreakpointsKeepsTheContentOfItsWidgetsWhenItRebuilds()
    {
        // Without a breakpoint the widgets stand in the flow layout as one column; a widget that
        // stops being relevant makes it rebuild, and the widgets left keep their content.
        RunningApp.SignedInAtStart();
        var first = new VLayout { Name = "First" };
        first.Add(new VLabel("FirstLabel"));
        var second = new VLayout { Name = "Second" };
        second.Add(new VLabel("SecondLabel"));
        var flow = new VFlowLayout(new FlowLayoutInfo { LayoutId = "Row" });
        flow.VisualElements.AddRange(new[] { first, second });
        flow.UpdateUI();
        Assert.Equal(new VVisualElement[] { first, second }, flow.Children);

        second.Visible = false;
        flow.UpdateUI();
        Assert.Equal(new VVisualElement[] { first }, flow.Children);
        Assert.Equal("FirstLabel", Assert.Single(first.Children).Name);
    }
}
