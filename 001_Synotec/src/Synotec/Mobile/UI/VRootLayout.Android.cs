/*
 * Attaches a root layout to a native view, either fresh or by reusing an existing native tree. For
 * reuse, each named child model is matched to the native view whose Id comes from its name. Each
 * match is attached before the root itself.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Synotec.Common.Utils;
using SyneLix.Utils;
using Synotec.Mobile.Abstraction;

namespace Synotec.Mobile.UI
{
	public partial class VRootLayout
	{
		public override void Attach (View element, bool isReuse = false)
		{
			if (!isReuse)
			{
				base.Attach(element);
                return;
			}
		    var views = (element as ViewGroup).CollectNamedViews();			
            if (!views.HasValues())
            {
                // Reuse depends on named views, so a tree without them fails at once.
                throw new System.Exception("Cannot reuse a native element which does not have named views for VView attachment purposes.");
            }
            Children.ResetChangedRecurse();
            foreach (var child in Children.CollectNamedItems())
		    {
                var v = views.FirstOrDefault(view => view.Id == child.Name.GetIdFromString());
                // A child with no native view of the matching Id is left unattached.
                if (v != null)
                {
                    child.Attach(v, isReuse);
                }		        
		    }
		    base.Attach(element);
        }
    }
}
