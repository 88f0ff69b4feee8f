/*
 * Screen model for icon boards whose layout is read on first access from the JSV file at
 * LayoutJsvPath and then cached; the property returns null, caching nothing, while that file does
 * not exist.
 */
using System.IO;
using LiteDB;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Utils;
using ServiceStack;
using ServiceStack.Text;

namespace Synotec.Mobile.Models;

[Collection("Screen")]
public class IconBoardScreen : Screen
{
    private IconBoardDesign _layout;
    [BsonIgnore]
    public IconBoardDesign Layout
    {
        get
        {
            if(_layout != null) return _layout;
            if (!AppConfig.FileSystem.FileExists(LayoutJsvPath)) return null;
            using (FileStream fs = AppConfig.FileSystem.FileOpen(LayoutJsvPath, FileMode.Open))
            using (StreamReader sr = new StreamReader(fs))
            {
                _layout = TypeSerializer.DeserializeFromReader<IconBoardDesign>(sr);
                sr.Close();
                fs.Close();
            }
            return _layout;
        }
    }
}
