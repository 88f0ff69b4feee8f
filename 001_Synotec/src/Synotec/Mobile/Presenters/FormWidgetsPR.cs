/*
 * Plain data holders: one failed validation, and the paging position of a table row whose caption
 * shows that position or marks the row as new.
 */
using System;
using Synotec.Common;
using Synotec.Common.ServiceModel;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.UI;
using NRosa.Core;
using NRosa.Core.Model;

namespace Synotec.Mobile.Presenters
{
	public class ValidationFail
	{
		public FormIndex Index { get; set; }
		public string QuestionText { get; set; }
		public string ErrorMessage { get; set; }
	}
	
	public class  TableInfo
	{
		public FormIndex Widget { get; set; }
		public FormIndex TableStart { get; set; }
		public string TableTitle { get; set; }
		public int RowCount { get; set; }
		public int TotalRowCount { get; set; }
		public int PageSize { get; set; }
		public int RowIdx { get; set; }
		/// <summary>
		/// With PageSize 5, RowIdx 7 gives 2. A PageSize of 0 or less leaves RowIdx unchanged.
		/// </summary>
		public int RowIndexOnPage => PageSize > 0 ? RowIdx % PageSize : RowIdx;
		public string Caption
		{
			get
			{
				var caption = TableTitle ?? string.Empty;
				
				// RowIdx 3 with TotalRowCount 3 is a fourth row beyond the existing ones, so the
				// caption ends in the uppercased "new" text instead of "(4/3)".
				if ((RowIdx + 1) > TotalRowCount)
				{
					return caption + " - " + AppStrings.Current.New.ToUpper();
				}

				return $"{caption} ({RowIdx + 1}/{TotalRowCount})";
			}
		}
	}
}
