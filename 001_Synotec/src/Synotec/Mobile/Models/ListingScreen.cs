/*
 * Screen model for listings that loads its ListingDesign lazily from LayoutJsvPath like the other
 * screen types and works out which data source columns the layout uses. GetDSColumnBinds walks
 * every control and gathers header indexes from button and interaction formulas through
 * ScreenUtils.GetColumnBinds, plus each optional direct bind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LiteDB;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;
using ServiceStack;
using ServiceStack.Text;

namespace Synotec.Mobile.Models;

[Collection("Screen")]
public class ListingScreen : Screen
{
    private ListingDesign _layout;

    [BsonIgnore]
    public ListingDesign Layout
    {
        get
        {
            if(_layout != null) return _layout;
            if (!AppConfig.FileSystem.FileExists(LayoutJsvPath)) return null;
            using (FileStream fs = AppConfig.FileSystem.FileOpen(LayoutJsvPath, FileMode.Open))
            using (StreamReader sr = new StreamReader(fs))
            {
                _layout = TypeSerializer.DeserializeFromReader<ListingDesign>(sr);
                sr.Close();
                fs.Close();
            }
            return _layout;
        }
    }

    public List<int> GetDSColumnBinds(List<HeaderConfig> headers)
    {
        // With no binding source the result is null rather than an empty list, so callers must
        // tell "no data source" apart from "no columns used".
        if(GetBindingSourceId() == Guid.Empty) return null;
        List<int> indexes = new List<int>();
        // Indexes are merged through AddIfNotExists and AddRangeIfNotExists in control order, with
        // each control's title buttons first and its interaction last.
        foreach (var c in Layout.Controls)
        {
            indexes.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(c.TitleLeftBtn0, FormulaPlaceholderType.This, headers));
            indexes.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(c.TitleRightBtn0, FormulaPlaceholderType.This, headers));
            indexes.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(c.TitleRightBtn1, FormulaPlaceholderType.This, headers));
            if (c.DSTitleBind.HasValue) indexes.AddIfNotExists(c.DSTitleBind.Value);
            if (c.DSTitleRightBind.HasValue) indexes.AddIfNotExists(c.DSTitleRightBind.Value);
            if (c.DSSubtitleBind.HasValue) indexes.AddIfNotExists(c.DSSubtitleBind.Value);
            if (c.DSSubtitleRightBind.HasValue) indexes.AddIfNotExists(c.DSSubtitleRightBind.Value);
            if (c.DSThumbnailBind.HasValue) indexes.AddIfNotExists(c.DSThumbnailBind.Value);
            // An explicit group bind takes precedence: DSGroupByBind is read only when DSGroupBind
            // is null, so a control that has both adds just DSGroupBind.Header.
            if (c.DSGroupBind != null) indexes.AddIfNotExists(c.DSGroupBind.Header);
            else if (c.DSGroupByBind.HasValue) indexes.AddIfNotExists(c.DSGroupByBind.Value);
            if (c.DSOrderBind != null) indexes.AddIfNotExists(c.DSOrderBind.Header);
            indexes.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(c.Interaction, FormulaPlaceholderType.This, headers));
        }
        return indexes;
    }
}
