/*
 * Android screen for the task list. All its behaviour comes from ShelledActivityBase bound to the
 * TasksPR type.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Synotec.Mobile.Presenters;
using Synotec.Mobile;

namespace SyneLix.Activities
{
  /// <summary>
  /// Android keeps this activity alive through orientation and screen-size changes instead of
  /// rebuilding it.
  /// </summary>
  [Activity(Theme = "@style/Theme.Synotec", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
  public class TasksActivity : ShelledActivityBase<TasksPR>
  {
  }
}
