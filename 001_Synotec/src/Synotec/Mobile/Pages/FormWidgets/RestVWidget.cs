/*
 * Declares an empty view widget class that inherits all of its layout and behaviour from
 * FormVWidget and adds nothing of its own.
 */
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.Presenters.Widgets;
using NRosa.Form.Api;
using NRosa.Core;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Formmanager.View;
using Synotec.Common;
using ServiceStack;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class RestVWidget : FormVWidget
    {
    }
}
