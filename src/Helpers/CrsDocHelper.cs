/*
 * Packs documents that have content into one zip archive returned as a document object, or returns
 * the only such document unchanged when no extra folder is given. Each document's bytes are
 * written under a unique name into a temporary folder, an optional folder is copied over them, and
 * the folder is zipped into a temporary file whose bytes become the result.
 */
using CodeJam.IO;
using Crs.Db;
using LinqToDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Globalization;
using FileSystem = Microsoft.VisualBasic.FileIO.FileSystem;

namespace crs.Helpers {
    public static class CrsDocHelper {
        private static CRS_doc_object ZipDocuments(string arcName, IList<CRS_doc_object> documents, CompressionLevel compressionLevel = CompressionLevel.Fastest, string psdFolder = null) {
            documents = documents.Where(f => f.frontPage != null).ToArray();
            // With exactly one document and no usable extra folder no archive is built; zero
            // documents still go on to produce an archive.
            if (documents.Count == 1) {
                if (string.IsNullOrWhiteSpace(psdFolder) || !Directory.Exists(psdFolder)) {
                    return documents[0];
                }
            }

            using(var tempDir = TempData.CreateDirectory()) {
                using(var tempArc = TempData.CreateFile()) {
                    var usedNames = new List<string>();

                    foreach(var document in documents) {
                        if(document.frontPage == null) {
                            // do not process docs with no file
                            continue;
                        }

                        var docName = Path.GetFileName(document.name);
                        var name = Path.ChangeExtension(docName, document.fileType);
                        var i = 1;
                        // Names are made unique case-sensitively: a second "report.pdf" of type
                        // ".pdf" becomes "report (1).pdf", a third "report (2).pdf"; a name
                        // lacking the type, such as "scan" with ".tif", keeps the whole name as
                        // base, giving "scan (1).tif".
                        while(usedNames.Contains(name)) {
                            var baseName = docName.EndsWith(document.fileType, StringComparison.InvariantCultureIgnoreCase) ? Path.GetFileNameWithoutExtension(docName) : docName;
                            name = Path.ChangeExtension($"{baseName} ({i})", document.fileType);
                            i++;
                        }

                        usedNames.Add(name);
                        name = Path.Combine(tempDir.Path, name);

                        File.WriteAllBytes(name, document.frontPage);
                    }

                    if (!string.IsNullOrWhiteSpace(psdFolder) && Directory.Exists(psdFolder)) {
                        // Overwrite is on, so a folder file with the same name as a written
                        // document replaces it.
                        FileSystem.CopyDirectory(psdFolder, tempDir.Path, true);
                    }

                    // CreateFromDirectory fails when the target file exists, so the empty
                    // temporary file is removed first and only its path is reused.
                    File.Delete(tempArc.Path);

                    // Entry names are encoded with code page 866 rather than the default encoding.
                    var enc = Encoding.GetEncoding(866);

                    Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");

                    // includeBaseDirectory is false, so entries sit at the archive root.
                    ZipFile.CreateFromDirectory(tempDir.Path, tempArc.Path, compressionLevel, false, enc);

                    // The archive is read into memory before the using blocks dispose of the
                    // temporary folder and file.
                    return new CRS_doc_object {
                        frontPage = File.ReadAllBytes(tempArc.Path),
                        name = arcName,
                        fileType = ".zip"
                    };
                }
            }
        }
    }
}
