/*
 * Defines the wire contracts for exchanging data source definitions with mobile clients. A POST to
 * /mobile/v2/datasources carries an access key, a list of ids, a timestamp and entity tags. The
 * response returns deleted ids, updated DataSourceData records and a new timestamp.
 * HostedConnectorResponse and HostedConnectorData describe table contents as rows of string cells.
 * None of these types has any behaviour, and only members marked [DataMember] take part in
 * data-contract serialization.
 */
using Synotec.Common.ServiceModel.Screens;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    [DataContract]
    public class DataSourceData
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExternalId { get; set; }

        /// <summary>
        /// Headers, items, new items and sort order each travel as one opaque string rather than a
        /// structured list, so this class never parses them and their encoding is left to the code
        /// on either side.
        /// </summary>
        [DataMember]
        public string HeadersJsv { get; set; }

        [DataMember]
        public string ItemsJsv { get; set; }

        [DataMember]
        public string NewItemsJsv { get; set; }

        [DataMember]
        public List<string> DeletedItems { get; set; }

        [DataMember]
        public List<string> ShardedJsvColumns { get; set; }

        [DataMember]
        public InteractionType Interaction { get; set; }

        [DataMember]
        public string InteractTarget { get; set; }

        [DataMember]
        public int InteractColumn { get; set; }

        [DataMember]
        public string ConnectorType { get; set; }

        [DataMember]
        public string ConnectorConfig { get; set; }

        [DataMember]
        public string SortOrderJsv { get; set; }

        [DataMember]
        public string ETag { get; set; }

        /// <summary>
        /// The initializer makes new instances start as true, unlike every other bool in this file,
        /// which starts as false.
        /// </summary>
        [DataMember]
        public bool ApplyFiltersToAllScreens { get; set; } = true;
    }

    [Route("/mobile/v2/datasources", "POST")]
    [DataContract]
    public class DataSourceTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public List<Guid> Ids { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        [DataMember]
        public List<EntityTag> DataSourceTags { get; set; }
    }

    [DataContract]
    public class DataSourceTxResponse
    {
        [DataMember]
        public List<Guid> Deleteds { get; set; }

        [DataMember]
        public List<DataSourceData> Updateds { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    [DataContract]
    public class HostedConnectorResponse
    {
        [DataMember]
        public List<HostedConnectorData> DataSources { get; set; }

        [DataMember]
        public string LastUpdated { get; set; }
    }

    [DataContract]
    public class HostedConnectorData
    {
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Each inner list is one row and each string is one cell; a null outer list stays distinct
        /// from an empty one.
        /// </summary>
        [DataMember]
        public List<List<string>> Rows { get; set; }

        [DataMember]
        public List<List<string>> NewRows { get; set; }

        [DataMember]
        public List<List<string>> DeletedRows { get; set; }

        [DataMember]
        public string ETag { get; set; }
    }
}
