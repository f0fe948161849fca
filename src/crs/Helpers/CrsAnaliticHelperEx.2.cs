using crs.Api;
using CodeJam;
using CodeJam.Collections;
using Crs.Db;
using Crs.Db.Rdts;
using Crs.Db.Rdts.Tables;
using LinqToDB;
using Newtonsoft.Json;
using System.Net.Mail;

namespace crs.Helpers
{
	public static partial class CrsAnaliticHelperEx
	{
	}
}
