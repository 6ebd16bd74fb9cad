namespace PELDEBEX.Utils.Common.Properties
{
    /// <summary>
    /// Log texts, file routing suffixes and subject patterns of the gateway.
    /// </summary>
    public static class GatewayStrings
    {
        public const string RelationAddedMessage = "Project relation added.";
        public const string RelationsCollectedMessage = "Project relations collected.";
        public const string MovingUnknownMessage = "Moving the unknown mail to the Unknown folder.";
        public const string MovedUnknownMessage = "Moved the unknown mail to the Unknown folder.";
        /// <summary>{0} the Unknown folder, {1} the file name, {2} the directory separator.</summary>
        public const string UnknownFileNameFormat = "{0}{2}{1}";
        public const string OutgoingFileSuffix = ".eml";
        /// <summary>Mail that a client uploads for the store only, not to be sent.</summary>
        public const string OutgoingExcludedSuffix = ".received.eml";
        public const string SyncFileSuffix = ".zip";
        public const string ArchiveFileSuffix = ".tmp";
        /// <summary>A temporary file of a client, not an import archive.</summary>
        public const string ArchiveExcludedSuffix = ".part.tmp";
        /// <summary>The whole match is the BBL name, e.g. "BBL-1234".</summary>
        public const string BblNamePattern = @"BBL-\d+";
        /// <summary>Bracketed subject tokens with this prefix are project tickets, not client ids.</summary>
        public const string ClientIdExcludedPrefix = "VFCP";
    }
}
