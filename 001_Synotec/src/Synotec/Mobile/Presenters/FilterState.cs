/*
 * Message that carries a list of row formula filters for one data source id, sent through
 * TinyMessenger.
 */
using Synotec.Common;
using System;
using System.Collections.Generic;
using TinyMessenger;

namespace Synotec.Mobile.Presenters
{
    public class FilterState : ITinyMessage
    {
        public object Sender { get; private set; }
        public Guid DataSourceId { get; set; }
        public List<RowFormula> Filters { get; set; }
    }
}
