/*
 * Sort directions. None is declared last, so an unset value defaults to Asc.
 */
using System.ComponentModel.DataAnnotations;

namespace Synotec.Common;

public enum RowSortType
{
	[Display(Name = "Ascending")]
	Asc,
	[Display(Name = "Descending")]
	Desc,
	None
}
