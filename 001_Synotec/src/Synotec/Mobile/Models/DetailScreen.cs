/*
 * Stored in the Screen collection, a detail screen reads its layout from a JSV file on the app
 * file system the first time it is needed and keeps it in a field. GetDSColumnBinds walks that
 * layout's controls and gathers the data-source column indexes that their buttons, labels,
 * visibility formulas and interactions refer to, so callers can see which columns the screen
 * depends on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;
using LiteDB;
using ServiceStack;
using ServiceStack.Text;

namespace Synotec.Mobile.Models
{
    [Collection("Screen")]
    public class DetailScreen : Screen, IDisplayable
    {
        /// <summary>
        /// Cache behind Layout; it stays null until the JSV file has been read once.
        /// </summary>
        private DetailDesign _layout;

        [BsonIgnore]
        public DetailDesign Layout
        {
            get
            {
                if (_layout != null)
                    return _layout;

                // With no layout file, null is returned and nothing is cached, so a later read
                // tries the file again.
                if (!AppConfig.FileSystem.FileExists(LayoutJsvPath))
                    return null;

                using (var stream = AppConfig.FileSystem.FileOpen(LayoutJsvPath, FileMode.Open))
                using (var reader = new StreamReader(stream))
                {
                    _layout = TypeSerializer.DeserializeFromReader<DetailDesign>(reader);

                    reader.Close();
                    stream.Close();
                }

                return _layout;
            }
        }

        public List<int> GetDSColumnBinds(List<HeaderConfig> headers)
        {
            // A screen with no binding source gives null, not an empty list, so callers can tell
            // "not bound" apart from "bound but no columns".
            if (GetBindingSourceId() == Guid.Empty)
                return null;

            var result = new List<int>();
            // Each control adds the columns referenced from its three title buttons, label, right
            // button, visibility formula and deprecated interaction, merged through the
            // IfNotExists helpers; visibility goes through FormulaUtils while the others go
            // through ScreenUtils.
            foreach (var control in Layout.Controls)
            {
                result.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(control.TitleLeftBtn0, FormulaPlaceholderType.This,
                    headers));
                result.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(control.TitleRightBtn0, FormulaPlaceholderType.This,
                    headers));
                result.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(control.TitleRightBtn1, FormulaPlaceholderType.This,
                    headers));
                result.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(control.Label, FormulaPlaceholderType.This,
                    headers));
                result.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(control.RightBtn0, FormulaPlaceholderType.This,
                    headers));
                result.AddRangeIfNotExists(FormulaUtils.GetColumnBinds(control.Visibility, FormulaPlaceholderType.This,
                    headers));
                result.AddRangeIfNotExists(ScreenUtils.GetColumnBinds(control.DeprecatedInteraction, FormulaPlaceholderType.This,
                    headers));

                // Older controls may name a column directly rather than through a formula, and
                // that index is merged in as well.
                if (control.DeprecatedDSColumnBind.HasValue)
                    result.AddIfNotExists(control.DeprecatedDSColumnBind.Value);
            }

            return result;
        }
    }
}
