/*
 * Checks that a document list holds at least one document of every requested type id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crs.Db;

namespace crs.Helpers
{
    public static class DocumentHelper
    {
        public static bool HasAllDocumentTypes(List<CRS_doc_object> documents, params Guid[] documentTypeIds)
        {
            var sourceDocumentTypes = documents.Select(t => t.uidDocType).ToList();
            // With no type ids passed, All returns true, and repeated document types do no harm.
            return documentTypeIds.All(t => sourceDocumentTypes.Contains(t));
        }
    }
}
