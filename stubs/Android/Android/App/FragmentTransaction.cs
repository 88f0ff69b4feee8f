// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;

namespace Android.App
{
    /// <summary>Adds and removes fragments; applied on Commit.</summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly List<Action> ops = new List<Action>();
        static int nextCommit;

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
        {
            ops.Add(() =>
            {
                fragment.Id = containerViewId;
                fragment.Tag = tag;
                fragment.Activity = manager.Activity;
                manager.fragments.Add(fragment);
            });
            return this;
        }

        public FragmentTransaction Add(Fragment fragment, string tag) => Add(0, fragment, tag);

        public FragmentTransaction Remove(Fragment fragment)
        {
            ops.Add(() =>
            {
                manager.fragments.Remove(fragment);
                fragment.Activity = null;
            });
            return this;
        }

        public int Commit()
        {
            // The queued adds and removes run at once here; Android applies a commit later on the
            // main thread. The returned number only counts commits.
            foreach (var op in ops)
                op();
            ops.Clear();
            return ++nextCommit;
        }

        public int CommitAllowingStateLoss() => Commit();
    }
}
