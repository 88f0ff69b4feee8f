/*
 * Defines the contract for a tabular source of choices. It exposes identity and last update time,
 * column headers, sort order and a choice list. It also renders a row's text for a display
 * position, filters choices by row formulas while keeping values that must always show, and
 * resolves the interaction set up for a row from Interaction, InteractTarget and InteractColumn.
 */
using System;
using System.Collections.Generic;
using NRosa.Core.Model;
using Synotec.Common.ServiceModel.Screens;

namespace Synotec.Common
{    
    public interface IDataSource
    {
        Guid Id { get; set; }

        string Name { get; set; }

        string ExternalId { get; set; }

        DateTime LastUpdated { get; set; }

        List<int> LoadedColumnIndexes { get; set; }

        /// <summary>
        /// The getter is the only accessor, so callers can read or change the list but cannot
        /// replace it.
        /// </summary>
        List<SelectChoice> Choices { get; }

        List<HeaderConfig> GetHeaderConfigs();
        void SetHeaderConfigs(List<HeaderConfig> headers);

        string GetTextForDisplayAt(RowData item, RowDisplayPosition displayAt);
        public List<SelectChoice> FilterChoices(List<RowFormula> filters, List<string> alwaysShowValues, int valueColumn, HashSet<string> previousAnswersToFilter);
        public string GetDateFormat();

        public List<RowSortOrder> SortOrder { get; }

        public InteractionType Interaction { get; set; }
        public string InteractTarget { get; set; }
        public int InteractColumn { get; set; }
        public ScreenDesignInteraction GetInteractionForRow(RowData item);
    }    
}
