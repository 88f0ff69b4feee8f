/*
 * Base for widget presenters that hold a model, a parent page presenter and a VLayout view. The
 * constructor stores only the model and parent. Initialise calls the subclass's InitialiseView,
 * which must assign VView, and then links VView to the parent's VPage. Dispose detaches the view
 * and clears all three references.
 */
using Synotec.Mobile.Presenters;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Presenters.Widgets
{
	public abstract class WidgetPresenterBase<M, V, P> : VirtualUI, IWidgetPresenter
		where M : class, new()
		where V : VLayout
		where P : class, IPagePresenter
	{
		public M Model { get; protected set; }
		public P Parent { get; protected set; }
		public V VView { get; protected set; }

		abstract protected void InitialiseView();
		public WidgetPresenterBase(M model, P parent) : base()
		{
			Model = model;
			Parent = parent;
		}

		public virtual void Initialise()
		{
			InitialiseView();
			VView.UpdatePath(Parent.VPage);
		}

		public override void Dispose()
		{
			VView?.Detach();
			VView = null;
			Model = null;
			Parent = null;
		}
	}
}
