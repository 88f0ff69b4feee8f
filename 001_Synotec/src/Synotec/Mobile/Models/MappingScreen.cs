/*
 * Screen model for maps that loads its MappingDesign lazily from LayoutJsvPath and reports which
 * data source columns the map controls use, following the same pattern as the listing screen.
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
public class MappingScreen : Screen
{
    private MappingDesign _layout;
    [BsonIgnore]
    public MappingDesign Layout
    {
        get
        {
            // The layout is cached after the first successful load; while the file is missing,
            // null is returned and the load is tried again on the next access.
            if(_layout != null) return _layout;
            if (!AppConfig.FileSystem.FileExists(LayoutJsvPath)) return null;
            using (FileStream fs = AppConfig.FileSystem.FileOpen(LayoutJsvPath, FileMode.Open))
            using (StreamReader sr = new StreamReader(fs))
            {
                _layout = TypeSerializer.DeserializeFromReader<MappingDesign>(sr);
                sr.Close();
                fs.Close();
            }
            return _layout;
        }
    }

    public List<int> GetDSColumnBinds(List<HeaderConfig> headers)
    {
        // Returns null when the screen has no binding source, not an empty list.
        if(GetBindingSourceId() == Guid.Empty) return null;
        List<int> indexes = new List<int>();
        // For each control, indexes come from the three title button formulas, then the optional
        // title, subtitle, coordinate and pin colour binds, then the interaction formula; binds
        // that are unset add nothing.
        foreach (var c in Layout.Controls)
        {
            indexes.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(c.TitleLeftBtn0, FormulaPlaceholderType.This, headers));
            indexes.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(c.TitleRightBtn0, FormulaPlaceholderType.This, headers));
            indexes.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(c.TitleRightBtn1, FormulaPlaceholderType.This, headers));
            if (c.TitleBind.HasValue) indexes.AddIfNotExists(c.TitleBind.Value);
            if (c.SubtitleBind.HasValue) indexes.AddIfNotExists(c.SubtitleBind.Value);
            if (c.CoordBind.HasValue) indexes.AddIfNotExists(c.CoordBind.Value);
            if (c.PinColorBind.HasValue) indexes.AddIfNotExists(c.PinColorBind.Value);
            indexes.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(c.Interaction, FormulaPlaceholderType.This, headers));
        }
        return indexes;
    }
}
