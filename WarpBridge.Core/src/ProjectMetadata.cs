/*
 * Holds project and session identifiers in nullable fields, so each one can be absent.
 */
using System;

namespace WarpBridge
{
    internal struct ProjectMetadata
    {
        public Guid?     SessionGuid;
        public DateTime? TimestampUtc;
        public Guid?     RevitProjectId;
        public Guid?     DesignerDocumentId;
        public string    RevitProjectName;
    }
}
