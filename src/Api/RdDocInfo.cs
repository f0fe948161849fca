/*
 * Public fields describing one document tied to an object id.
 */
using System;

namespace crs.Api
{
  public class RdDocInfo
  {
    public DateTime? DocDate;
    public Guid DocId;
    public int? DocSize;
    public Guid? DocTypeId;
    public Guid ObjectId;
    public string ProjectNumber;
  }
}
