namespace telvaRel.Common
{
    /// <summary>
    /// Metadata extracted from ACC external file references.
    /// </summary>
    public class AccFileMetadata
    {
        /// <summary>
        /// Filterable fingerprint: stable identifier for the file in BIM 360 / ACC.
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>
        /// Filterable fingerprint: human-readable file name.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Filterable fingerprint: specific revision of the file.
        /// </summary>
        public string VersionId { get; set; }

        /// <summary>
        /// Filterable fingerprint: the ACC project id that owns the file.
        /// </summary>
        public string ProjectId { get; set; }

        /// <summary>
        /// Filterable fingerprint: container id (e.g., 'b.project-guid').
        /// </summary>
        public string HubId { get; set; }

        /// <summary>
        /// File type derived from URN / display name extension (ifc, rvt, dwg, etc.).
        /// </summary>
        public string FileType { get; set; }

        /// <summary>
        /// Folder path within the ACC project where the file resides.
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// Last known modification timestamp of the reference.
        /// </summary>
        public System.DateTime? LastModified { get; set; }

        /// <summary>
        /// File size in bytes, if known.
        /// </summary>
        public long? FileSize { get; set; }

        /// <summary>
        /// Who created the reference.
        /// </summary>
        public string CreatedBy { get; set; }
    }
}
