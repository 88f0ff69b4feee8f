/*
 * Defines the mobile file-transfer contracts. FileTx handles GET or POST by transfer type and an
 * optional file name, while UploadTx and DownloadTx serve chunked transfers whose responses report
 * part counts and chunk size. ChunkedFileInfoTx posts a batch of UploadFileInfo records.
 * UploadFileInfo is the only type with logic: from Bytes it derives a chunk size, the number of
 * parts and a composite upload name, all marked [IgnoreDataMember] so they are recomputed from the
 * serialized fields rather than sent. Route attributes bind path segments such as {TransferType}
 * and {Filename} to the same-named properties.
 */
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Both routes bind to the same DTO, so a client may put the file name in the path or leave
    /// that segment out.
    /// </summary>
    [Route("/mobile/v2/files/{TransferType}/{Filename}", "GET,POST")]
    [Route("/mobile/v2/files/{TransferType}", "GET,POST")]
    [DataContract]
    public class FileTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public TransferType TransferType { get; set; }

        [DataMember]
        public string Filename { get; set; }

        [DataMember]
        public Guid DeviceId { get; set; }

        [DataMember]
        public int UserId { get; set; }
    }

    [DataContract]
    public class FileTxResponse
    {
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    [Route("/mobile/v2/upload", "POST")]
    [Route("/mobile/v2/upload/{Filename}", "POST")]
    [DataContract]
    public class UploadTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Filename { get; set; }

        [DataMember]
        public int Bytes { get; set; }

        [DataMember]
        public TransferType Type { get; set; }
    }

    [DataContract]
    public class UploadTxResponse
    {
        [DataMember]
        public string UploadName { get; set; }

        [DataMember]
        public int Parts { get; set; }

        [DataMember]
        public int ChunkSize { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    [Route("/mobile/v2/download", "POST, GET")]
    [DataContract]
    public class DownloadTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Filename { get; set; }

        [DataMember]
        public int Partno { get; set; }

        [DataMember]
        public TransferType Type { get; set; }
    }

    [DataContract]
    public class DownloadTxResponse
    {
        [DataMember]
        public string Filename { get; set; }

        /// <summary>
        /// Typed as long, whereas UploadTx and UploadFileInfo carry Bytes as int.
        /// </summary>
        [DataMember]
        public long Bytes { get; set; }

        [DataMember]
        public int Parts { get; set; }

        [DataMember]
        public TransferType Type { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    [Route("/mobile/v2/upload/chunkedfileinfo", "POST")]
    [DataContract]
    public class ChunkedFileInfoTx : IMobileDto
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public List<UploadFileInfo> ChunkedFileInfos { get; set; }
    }

    [DataContract]
    public class ChunkedFileInfoTxResponse
    {
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    [DataContract]
    public class UploadFileInfo
    {
        public const int SMALL_CHUNK_SIZE = 102400;

        public const int BIG_CHUNK_SIZE = 1048576;

        [DataMember]
        public Guid EntryId { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public int Bytes { get; set; }

        [DataMember]
        public TransferType Type { get; set; }

        [IgnoreDataMember]
        public string UploadName
        {
            get
            {
                // Joins the file name, the entry id in "N" format (32 hex digits, no hyphens) and
                // the provider id with dots. For example, FileName "a.jpg" with ProviderId 7 gives
                // "a.jpg.<32 hex digits>.7". A null FileName becomes an empty segment, so the name
                // then starts with a dot.
                return $"{this.FileName}.{EntryId:N}.{ProviderId}";
            }
        }

        [DataMember]
        [Obsolete("All media files are now chunked and no longer directly uploaded. As such, this prop is now deprecated. It's remains here for back-compat. It also used during the upgrade process to detect old transfers on a device that haven't completed yet.")]
        public bool IsDirectUpload { get; set; }

        /// <summary>
        /// Divides as double so the last partial chunk counts. Bytes 250000 with a 102400 chunk
        /// gives 2.44, which rounds up to 3 parts, where integer division would give 2. Bytes 0
        /// gives 0 parts.
        /// </summary>
        [IgnoreDataMember]
        public int Parts => (int)Math.Ceiling(this.Bytes / Convert.ToDouble(this.ChunkSize));

        [IgnoreDataMember]
        public int ChunkSize
        {
            get
            {
                // The boundary is inclusive: exactly 5242880 bytes still uses 102400-byte chunks
                // (52 parts), while 6000000 bytes switches to 1048576-byte chunks (6 parts).
                if (this.Bytes <= (5 * 1048576))
                {
                    return SMALL_CHUNK_SIZE;
                }

                return BIG_CHUNK_SIZE;
            }
        }
    }
}
