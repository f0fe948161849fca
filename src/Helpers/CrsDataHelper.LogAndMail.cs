/*
 * Writes audit log rows to the UDP system database, sends mail through the configured SMTP helper,
 * and records notification rows and a job row for a location. InsertLog is the guarded path: it
 * checks the settings flag, records a backend process id and swallows errors. InsertLogInNewThread
 * writes directly and lets errors reach the caller.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using crs.Api;
using crs.Common;
using Crs.Db;
using LinqToDB;
using LinqToDB.Common;
using LinqToDB.Mapping;


namespace crs.Helpers
{
	public static partial class CrsDataHelper
	{
		public static void InsertLog(LogStruct i)
		{
			// When database logging is off in settings, nothing is queried or written.
			if(!appCfg.Настройки.ЗаписыватьЛогиВБазуДанных) return;
			
			using (var udpsysCtx = new UdpContext(Crs.Db.UdpContext.Settings.ConnectionStrings.DB_UdpSys.BaseConnectionString))
			{
			
				try
				{
					// The module id comes from the first module whose caption contains the service
					// name; with no match it stays null.
					var log = new udp_Log
					{
						timeEvent = i.TimeEvent
						,
						idUser = i.UserId
						,
						result = i.Result
						,
						action = i.Action
						,
						idModule = udpsysCtx.udp_Modules.FirstOrDefault(f => f.caption.Contains(i.Service))?.id
						,
						host = i.Host
						,
						msgText = i.MsgText
						,
						errText = i.ErrText
					};

					//Расчетный SPID (возможно достанется некорректный spid)
					using (var connection = new Npgsql.NpgsqlConnection(Crs.Db.UdpContext.Settings.ConnectionStrings.DB_UdpSys.BaseConnectionString))
					{
						// The process id is read on a separate Npgsql connection opened here, not
						// on the connection the context uses for the insert.
						connection.Open();

						using (var command =  new Npgsql.NpgsqlCommand("select pg_backend_pid()", connection)) using (var reader = command.ExecuteReader())
						{
							//Пока не нашел сигнального события, которое происходит после выполнения запроса LINQ, поэтому задержка
							System.Threading.Thread.Sleep(100);
									
							reader.Read();

							log.SPID = reader.GetInt32(0);
						}

					}

					log.msgCode = 0;
                    log.repeat = null;
                    
					udpsysCtx.InsertWithInt32Identity(log);
				}
				catch (Exception)
				{
					// Any exception from the module lookup, the id query or the insert ends the
					// method with no log row and nothing reported.
					return;
				}
			}

		}

		public static void InsertLogInNewThread(LogStruct i)
		{
			//обязательно подключаться к другой базе данных, так как в этой есть запись и будет date lock
			using (var udpsysCtx = new UdpContext(Crs.Db.UdpContext.Settings.ConnectionStrings.DB_UdpSys.BaseConnectionString))
			{
				var log = new udp_Log
				{
					timeEvent = i.TimeEvent
					,
					idUser = i.UserId
					,
					result = i.Result
					,
					action = i.Action
					,
					idModule = udpsysCtx.udp_Modules.FirstOrDefault(f => f.caption.Contains(i.Service))?.id
					,
					host = i.Host
					,
					msgText = i.MsgText
					,
					errText = i.ErrText
				};

				// No process id is queried here. SPID is fixed at 0, and with no try/catch,
				// failures reach the caller.
				log.SPID = 0;
				log.msgCode = 0;
				
				udpsysCtx.InsertWithInt32Identity(log);
			}
		}

		public static bool SendEmail(string SubjectPartName, string EMailBody)
		{
			// The configured account is both sender and recipient; the helper's result is returned
			// unchanged.
			return
				appCfg.SmtpUtils.SendMessage(appCfg.Настройки.smptServerEmailAccount,
					appCfg.Настройки.smptServerEmailAccount, SubjectPartName, EMailBody);
		}

		public static void cdng_LocationInterval_notify(Guid uidLocation, DateTime datetBeg, DateTime? datetEnd, string commandType)
		{
			using (CrsContext ctx = new CrsContext())
			{
				// Second context on the UDP system connection; all inserts below go through it,
				// while lookups use the default context.
				using (CrsContext udpContext = new CrsContext(UdpContext.Settings.ConnectionStrings.DB_UdpSys.ProviderName, UdpContext.Settings.ConnectionStrings.DB_UdpSys.BaseConnectionString))
				{

					var locationCaption = ctx.v_well_WellByRigSchedule.FirstOrDefault(f => f.idWell == uidLocation)
						?.caption;
					var entityId = ctx.v_locationAll.FirstOrDefault(f => f.id == uidLocation)?.entityId;


					// Nothing is written unless the location maps to an entity id and that entity
					// exists.
					if (entityId != null)
					{
						var entity = ctx.cdng_entity.SingleOrDefault(f => f.dbid == entityId);

						if (entity != null)
						{
							var cdng_LocationInterval_notifyUIDList = appCfg.Настройки.cdng_LocationInterval_notifyUIDList;
							// Ids may be separated by semicolons, commas or spaces, and empty
							// pieces are dropped. Guid.Parse throws on a malformed entry, and an
							// unknown user also throws, after rows for earlier ids have already
							// been inserted.
							var uidList = cdng_LocationInterval_notifyUIDList.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

							foreach (var s in uidList)
							{
								var uid = Guid.Parse(s);
								var user = ctx.belbetro_USERS.FirstOrDefault(f => f.ID == uid);
								if (user == null) 

									throw new Exception($"user == null, uidUser == {s}");

								var LocationInterval_notify = new cdng_LocationInterval_notify()
								{
									idLocation = entity.id
									,
									uidUser = user.ID
									,
									uidInsertUser = appCfg.Настройки.uidCurrentUser
								};

								udpContext.InsertWithIdentity(LocationInterval_notify);
							}

							// The start is cut to midnight, so 14:30 on a day becomes 00:00 of
							// that day. The end keeps its time or stays null.
							var jobject_aid = new jobject_aid()
							{
								uidLocation = uidLocation
								,
								uidEntity = entityId
								,
								DateTimeStart = datetBeg.Date
								,
								DateTimeEnd = datetEnd
							};
							udpContext.InsertWithIdentity(jobject_aid);
						}
					}
				}
			}

		}

		public static void belbetro_SendEMail(string SubjectPartName, string EMailBody)
		{
			// The result of SendEmail is discarded.
			SendEmail(SubjectPartName, EMailBody);
		}
	}
}
