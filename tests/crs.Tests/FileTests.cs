/*
 * Tests the file-system helpers in CrsDataHelper. ParseDir lists a folder tree in natural name
 * order, and each entry's Id is the MD5 hex of its lowercased full path. Lesson listing stays
 * inside LessonsRoot, and document content is read back by that Id. Deleting a document removes
 * its database rows and its folder under PsdRoot. Each test creates its own files and deletes them
 * in finally, even when an assert fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using crs.Helpers;
using Crs.Db;
using LinqToDB;
using Xunit;

namespace crs.Tests
{
	/// <summary>
	/// Документы и уроки в папках PsdRoot / LessonsRoot
	/// </summary>
	public class FileTests
	{
		[Fact]
		public void ParseDirDirectoriesFirstInNaturalOrder()
		{
			// A GUID in "N" format (32 hex digits, no hyphens) gives each run its own temp root,
			// so runs cannot see each other's files.
			var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(root, "Папка"));
			File.WriteAllText(Path.Combine(root, "Папка", "внутри.txt"), "1");
			// The files have different sizes, 4 bytes and 2 bytes, so Lenght can tell them apart.
			// Natural order must put "файл9" before "файл10", although ordinal comparison would
			// put "10" first because '1' < '9'.
			File.WriteAllText(Path.Combine(root, "файл10.txt"), "1234");
			File.WriteAllText(Path.Combine(root, "файл9.txt"), "12");
			try
			{
				var entries = CrsDataHelper.ParseDir(root).ToArray();
				Assert.Equal(new[] { "Папка", "файл9.txt", "файл10.txt" }, entries.Select(f => f.Name));
				Assert.True(entries[0].IsDirectory);
				Assert.Equal("внутри.txt", entries[0].Entries.Single().Name);
				// A child's ParentId must equal the Id of the directory entry that holds it.
				Assert.Equal(entries[0].Id, entries[0].Entries.Single().ParentId);
				Assert.Equal(4, entries[2].Lenght);
				// The expected Id is the hex string that the ComputeHash(string) extension
				// produces for the lowercased full path.
				using (var md5 = MD5.Create())
					Assert.Equal(md5.ComputeHash(Path.Combine(root, "файл9.txt").ToLowerInvariant()), entries[1].Id);
				// A directory that does not exist yields an empty sequence, not an exception.
				Assert.Empty(CrsDataHelper.ParseDir(Path.Combine(root, "нет")));
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void ComputeHashAsHexOfEachByte()
		{
			// The ComputeHash(string) extension must equal the uppercase two-digit hex ("X2") of
			// MD5 over the UTF-8 bytes: 16 bytes become 32 characters.
			using (var md5 = MD5.Create())
			{
				var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes("abc"));
				Assert.Equal(string.Join("", bytes.Select(f => f.ToString("X2"))), md5.ComputeHash("abc"));
			}
		}

		[Fact]
		public void LessonsAndDocumentContent()
		{
			Db.EnsureFolders();
			var lessons = CrsDataHelper.LessonsRoot;
			var sub = Path.Combine(lessons, "Бурение");
			Directory.CreateDirectory(sub);
			// The files are 3 bytes and 1 byte. Natural order must list "Урок 2" before "Урок 10".
			File.WriteAllBytes(Path.Combine(sub, "Урок 2.pdf"), new byte[] { 1, 2, 3 });
			File.WriteAllBytes(Path.Combine(sub, "Урок 10.pdf"), new byte[] { 4 });
			try
			{
				var items = CrsDataHelper.GetLessonsEntities("Бурение");
				Assert.Equal(new[] { "Урок 2.pdf", "Урок 10.pdf" }, items.Select(f => f.Name));
				// выход за пределы папки уроков запрещен
				Assert.Empty(CrsDataHelper.GetLessonsEntities("../.."));

				// Content is found by the Id from the listing under the given root. The name comes
				// back without its extension, fileType keeps the dot, frontPage holds the file
				// bytes and size is their count. An unknown Id gives null.
				var doc = CrsDataHelper.GetFsDocumentContent(lessons, items[0].Id);
				Assert.Equal("Урок 2", doc.name);
				Assert.Equal(".pdf", doc.fileType);
				Assert.Equal(new byte[] { 1, 2, 3 }, doc.frontPage);
				Assert.Equal(3, doc.size);
				Assert.Null(CrsDataHelper.GetFsDocumentContent(lessons, "нет такого"));
			}
			finally
			{
				// Only the test subfolder is removed; LessonsRoot itself is left in place.
				Directory.Delete(sub, true);
			}
		}

		[Fact]
		public void DeleteDocumentRemovesRowsAndFolder()
		{
			// The asserts below expect these tables to hold only the rows this test inserts.
			using (var ctx = Db.Crs(typeof(CRS_document2object), typeof(CRS_doc_object), typeof(CRS_doc_sanction), typeof(CRS_ref_doc_type), typeof(CRS_velnenix_well)))
			{
				var well = WellInfoTests.Well(CoreDataTests.Dzo1, "101");
				ctx.Insert(well);
				var docType = Guid.NewGuid();
				ctx.Insert(new CRS_ref_doc_type { dbid = docType, value = "Разрешение" });
				var doc = Guid.NewGuid();
				ctx.Insert(new CRS_doc_object { dbid = doc, uidDocType = docType, name = "Разрешение.pdf" });
				ctx.Insert(new CRS_doc_sanction { dbid = doc });
				// The link row ties the document to the well through its uidVelnenixGtm.
				ctx.Insert(new CRS_document2object { uidDocument = doc, uidObject = well.uidVelnenixGtm });
				// The document folder is named by the document GUID in "B" format (with braces).
				// It holds a nested subfolder so that the delete must be recursive.
				var folder = Path.Combine(CrsDataHelper.PsdRoot, doc.ToString("B"));
				Directory.CreateDirectory(Path.Combine(folder, "вложение"));
				File.WriteAllText(Path.Combine(folder, "вложение", "1.txt"), "1");

				var log = new System.Text.StringBuilder();
				CrsDataHelper.DeleteDocumentById(ctx, doc, log);

				// The log line names the document type and the well description built by
				// WellInfoTests.Well. Trim drops surrounding line breaks.
				Assert.Equal("Удаление документа Разрешение из скважины ДЗО, Восточное, К-1, 101", log.ToString().Trim());
				Assert.False(ctx.CRS_doc_object.Any());
				Assert.False(ctx.CRS_doc_sanction.Any());
				Assert.False(ctx.CRS_document2object.Any());
				Assert.False(Directory.Exists(folder));
			}
		}
	}
}
