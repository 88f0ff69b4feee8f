/*
 * Pairs an AppView with the presenter and view types used for it.
 */
using System;
using Synotec.Mobile.Presenters;

namespace Synotec.Mobile.Abstraction
{
	public class ViewMapping
	{
		public AppView AppView { get; set; }
		public Type PresenterType { get; set; }
		public Type ViewType { get; set; }
	}
}
