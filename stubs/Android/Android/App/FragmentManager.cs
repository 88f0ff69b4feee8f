// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using System.Linq;

namespace Android.App
{
    /// <summary>The fragments of an activity, by tag.</summary>
    public class FragmentManager : Java.Lang.Object
    {
        readonly Activity activity;
        internal readonly List<Fragment> fragments = new List<Fragment>();

        internal FragmentManager(Activity activity)
        {
            this.activity = activity;
        }

        internal Activity Activity => activity;

        public Fragment FindFragmentByTag(string tag) => fragments.LastOrDefault(f => f.Tag == tag);

        public Fragment FindFragmentById(int id) => fragments.LastOrDefault(f => f.Id == id);

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        public bool ExecutePendingTransactions() => false;
    }
}
