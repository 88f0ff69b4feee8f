/*
 * Lays out a list of visual elements as a grid whose column count comes from the first breakpoint
 * that matches the screen width. UpdateUI filters the visible elements and picks that breakpoint.
 * It rebuilds the child rows only when the breakpoint or the ordered names of the visible elements
 * differ from the last grid build. Each row is a horizontal VLayout of equal-width column layouts,
 * and the last row is padded with empty columns. With no breakpoint or a non-positive column
 * count, the visible elements become direct children instead.
 */
using System.Collections.Generic;using System.Linq;using Synotec.Common.ServiceModel.Screens;using Synotec.Common.Utils;namespace Synotec.Mobile.UI;

public class VFlowLayout : VLayout
{
    private readonly FlowLayoutInfo _info;
    private FlowLayoutBreakpoint _currentBreakPoint;
    
    public string FlowLayoutId => _info.LayoutId;
    public List<VVisualElement> VisualElements { get; } = [];

    /// <summary>
    /// Screen width split evenly by the breakpoint's column count, or the full width with no
    /// breakpoint; e.g. 360 wide with 3 columns gives 120.
    /// </summary>
    public float CellWidth => AppConfig.DeviceInfo.ScreenWidth / (_currentBreakPoint?.ColumnCount ?? 1f); 
    public int ContentMargin { get; set; } = 10;
    
    /// <summary>
    /// Ordered names of the visible elements at the last grid build; ShouldRebuild compares against
    /// it, so any reorder also counts as a change.
    /// </summary>
    private List<string> _lastVisibleNames = [];
    
    public VFlowLayout(FlowLayoutInfo info)
    { 
        _info = info;
        Name  = info.LayoutId;
        Flex.Direction = FlexDirection.Column;

        // Only return visible when some of their children are visible
        VisibleFn = _ => VisualElements.Any(w => w.Visible);
    }
    
    public override void Clear()
    {
        // Only wrapper rows are unpacked; elements added directly on the no-column path are
        // skipped here and removed by Children.Clear below.
        foreach (var row in Children.OfType<VLayout>().Where(r => !VisualElements.Contains(r)))
        {
            foreach (var column in row.Children.OfType<VLayout>())
            {
                // Emptying the column wrappers takes the elements out of them, so the same
                // elements can be placed into new columns on the next build.
                column.Children.Clear();
            }
            row.Children.Clear();
        }
        Children.Clear();
        _lastVisibleNames.Clear();
    } 
    
    private bool ShouldRebuild(FlowLayoutBreakpoint newBreakpoint, List<VVisualElement> visibleElements)
    {
        // Any difference between the stored and new breakpoint (by !=) forces a rebuild even if
        // the visible names are unchanged.
        if (_currentBreakPoint != newBreakpoint)
            return true; // Breakpoint changed

        var currentNames = visibleElements.Select(w => w.Name).ToList();
        return !_lastVisibleNames.SequenceEqual(currentNames); // Only rebuild if visible widgets change
    }
    
    public override bool UpdateUI(bool updateAllProps = false)
    {
        var visibleElements = VisualElements
            .Where(w => w.Visible)
            .ToList();

        if (visibleElements.Count == 0)
        {
            // Clear also empties _lastVisibleNames, so elements that become visible again are
            // treated as a change.
            Clear();
            return base.UpdateUI(updateAllProps);
        }

        // The first match wins, and a null bound is open-ended; e.g. width 400 matches a
        // breakpoint with no minimum and maximum 599. The result is null if Breakpoints is null or
        // nothing matches.
        var currentBreakpoint = _info.Breakpoints?.FirstOrDefault(b =>
             (b.MinDisplayWidth == null || AppConfig.DeviceInfo.ScreenWidth >= b.MinDisplayWidth) &&
             (b.MaxDisplayWidth == null || AppConfig.DeviceInfo.ScreenWidth <= b.MaxDisplayWidth));

        if (!ShouldRebuild(currentBreakpoint, visibleElements))
            return base.UpdateUI(updateAllProps);
        
        
        // The breakpoint is stored before Clear, which resets only the recorded names.
        _currentBreakPoint = currentBreakpoint;
        Clear();
       
        int columns = currentBreakpoint?.ColumnCount ?? 0;
        if (columns <= 0)
        {
            Children.AddRange(visibleElements);
            return base.UpdateUI(updateAllProps);
        }

        // Pads the cell count up to whole rows; e.g. 5 elements in 2 columns gives (5+1)/2 = 3
        // rows, 6 cells, with one left empty.
        int pad = ((visibleElements.Count + columns - 1) / columns) * columns; // round up
        
        VLayout row = null;
        for (var i = 0; i < pad; i++)
        {
            // A new row starts before the first cell and whenever the current row already holds
            // `columns` cells. Only rows after the first get a top margin.
            if ( row == null || row.Children.Count >= columns )  // Append new row
            {
                row = new VLayout
                {
                    Flex = 
                    {
                        Width          = 1, // occupy the whole width
                        Direction      = FlexDirection.Row,
                        AlignItems     = FlexAlign.Stretch,
                        PreemptLayout  = FlexPreempt.SelfRecurse,
                        Margin = (Children.Count == 0 ? 0.All() : ContentMargin.Top())
                    }
                };
                
                Children.Add(row);
            }
                
            // The last column gets margins on both sides and the others only on the left, so the
            // gaps between columns are not doubled.
            bool lastInRow    = row.Children.Count == columns - 1;
            
            var col = new VLayout
            {
                Flex =
                {
                    Direction = FlexDirection.Column,
                    Width         = 1f / columns,
                    Margin    = (lastInRow ? ContentMargin.LeftRight() : ContentMargin.Left())
                }
            };

            // Cells past the last element stay empty so the final row keeps the same column
            // widths.
            if (i < visibleElements.Count)
                col.Children.Add(visibleElements[i]);
            
            row.Children.Add(col);
        }
        // Names are recorded only after a grid build; the no-column path returns before this.
        _lastVisibleNames = visibleElements.Select(w => w.Name).ToList();
        
        return base.UpdateUI(updateAllProps);
    }
}
