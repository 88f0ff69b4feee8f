/*
 * A spinner that works as a plain single-choice spinner or, when built with isMultiSelect, opens a
 * checkbox dialog instead of its dropdown. SetItems stores the caller's list and rebuilds the
 * adapter. Each checkbox toggle flips that item's Selected flag in place and reports the selected
 * indices through ItemsSelected. Pressing OK rebuilds the adapter so the spinner shows the chosen
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;

namespace SyneLix.UI;

public class MultiSelectSpinner : Spinner
{
	private List<VPickerItem> _items;
    public bool IsMultiSelect { get; private set; }
    public bool DisplayRight { get; set; }
    public Action<IEnumerable<int>> ItemsSelected { get; set; }

    public MultiSelectSpinner(Context context, bool isMultiSelect) : base(context)
    {
        IsMultiSelect = isMultiSelect;
    }

    public MultiSelectSpinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
    {

    }

    public void SetItems(List<VPickerItem> items)
    {
		// Reference comparison only: passing the same list after changing it skips the rebuild, so
		// call ResetAdapter directly in that case.
		if (_items != items)
		{
			_items = items;
			ResetAdapter();
		}
    }

    public override bool PerformClick()
    {
        // Returns true so a click on a disabled spinner counts as handled without opening
        // anything.
        if (!Enabled)
            return true;

        try
        {
            SelectedView?.RequestFocusFromTouch();
        }
        catch (Exception)
        {

        }


        if (!IsMultiSelect)
            return base.PerformClick();

        if (_items == null)
            return true;

        var itemArray = _items.Select(i => i.Text).ToArray();
        var selectedItemArray = _items.Select(i => i.Selected).ToArray();

        var builder = new AlertDialog.Builder(Context);
        builder.SetMultiChoiceItems(itemArray, selectedItemArray, OnMultiChoiceSelection);

        var dialog = builder.Create();
        dialog.SetButton(AppStrings.Current.Ok, (a, b) =>
        {
            ResetAdapter();
        });
        dialog.Show();

        return true;
    }

    private void OnMultiChoiceSelection(object sender, DialogMultiChoiceClickEventArgs e)
    {
        // The dialog reports the row position, so each item's Index must equal its row position
        // and be unique, because Single needs exactly one match.
        var selectedItem = _items.Single(i => i.Index == e.Which);
        selectedItem.Selected = !selectedItem.Selected;

        // The query is lazy, so handlers see the Selected flags as they are when they enumerate
        // it.
        var selectedIndices = _items.Where(i => i.Selected).Select(i => i.Index);
        ItemsSelected?.Invoke(selectedIndices);
    }

    public void ResetAdapter()
    {
        List<string> itemString = null;
        // Multi-select shows one joined entry: with A and C selected out of A, B, C, the spinner
        // shows "A, C".
        if (IsMultiSelect && _items.HasValues())
        {
            itemString = new List<string>();

            itemString.Add(string.Join(", ", _items.Where(i => i.Selected).Select(i => i.Text)));
        }
        else if (_items != null)
        {
            itemString = _items.Select(i => i.Text).ToList();
        }

        if (itemString == null)
            itemString = new List<string>();

        // The existing adapter is reused, so DisplayRight only picks the layout when the adapter
        // is first created.
        if (Adapter is ArrayAdapter adapter)
        {
	        adapter.Clear();
	        adapter.AddAll(itemString);
        }
        else
        {	        	
			adapter = new ArrayAdapter<String>(Context, 
				DisplayRight ? Resource.Layout.asd_spinner_right : Resource.Layout.asd_spinner_left, Resource.Id.asd_text,
				itemString);

			adapter.SetDropDownViewResource (Resource.Layout.asd_spinner_item);
			Adapter = adapter;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (!disposing)
            base.Dispose(disposing);

        ItemsSelected = null;
        base.Dispose(disposing);
    }
}
