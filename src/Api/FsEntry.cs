/*
 * A file or folder node; a folder's child nodes sit in Entries.
 */
namespace crs.Api
{
  /// <summary>
  ///   Файл или папка
  /// </summary>
  public class FsEntry
  {
    public string Id { get; set; }
    public string ParentId { get; set; }
    public string Name { get; set; }
    public bool IsDirectory { get; set; }
    public long Lenght { get; set; }
    public FsEntry[] Entries { get; set; }
  }
}
