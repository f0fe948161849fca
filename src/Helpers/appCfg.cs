using System;
using System.Configuration;
using System.Diagnostics;
using System.Net.Mail;
using System.Text;

namespace crs.Helpers
{
	/// <summary>
	/// Настройки программы (appSettings в конфигурации программы) и отправка почты
	/// </summary>
	public static class appCfg
	{
		/// <summary>
		/// Настройки программы
		/// </summary>
		public static НастройкиПрограммы Настройки { get; } = new НастройкиПрограммы();

		/// <summary>
		/// Настройки программы: ключи appSettings совпадают с именами свойств
		/// </summary>
		public sealed class НастройкиПрограммы
		{
			/// <summary>
			/// Outside this assembly the settings are reached only through appCfg.Настройки.
			/// </summary>
			internal НастройкиПрограммы()
			{
			}

			/// <summary>
			/// Записывать журнал (udp_Log) в базу данных (по умолчанию - нет)
			/// </summary>
			public bool ЗаписыватьЛогиВБазуДанных =>
				bool.TryParse(Get(nameof(ЗаписыватьЛогиВБазуДанных)), out var value) && value;

			/// <summary>
			/// Почтовый ящик программы: отправитель и получатель служебных писем
			/// </summary>
			public string smptServerEmailAccount => Get(nameof(smptServerEmailAccount));

			/// <summary>
			/// Сервер SMTP (имя или адрес)
			/// </summary>
			public string smptServer => Get(nameof(smptServer));

			/// <summary>
			/// Порт сервера SMTP (по умолчанию 25)
			/// </summary>
			public int smptServerPort =>
				int.TryParse(Get(nameof(smptServerPort)), out var value) ? value : 25;

			/// <summary>
			/// Пользователь, от имени которого программа пишет в базу данных
			/// </summary>
			public Guid uidCurrentUser =>
				Guid.TryParse(Get(nameof(uidCurrentUser)), out var value) ? value : Guid.Empty;

			/// <summary>
			/// Пользователи (belbetro_USERS.ID через ';', ',' или пробел), которых уведомлять об изменении интервала расположения
			/// </summary>
			public string cdng_LocationInterval_notifyUIDList => Get(nameof(cdng_LocationInterval_notifyUIDList)) ?? string.Empty;

			/// <summary>
			/// Every property reads AppSettings on each access, so edits are seen at once and
			/// nothing is cached; a missing key gives null, and the typed properties then fall back
			/// to their defaults.
			/// </summary>
			private static string Get(string key) => ConfigurationManager.AppSettings[key];
		}

		/// <summary>
		/// Отправка почты через сервер SMTP из настроек
		/// </summary>
		public static class SmtpUtils
		{
			/// <summary>
			/// Отправляет письмо; false - письмо не отправлено (ошибка пишется в Trace)
			/// </summary>
			public static bool SendMessage(string from, string to, string subject, string body)
			{
				// Every failure, including a bad address rejected by the MailMessage constructor,
				// ends as false; callers never see the exception.
				try
				{
					// Server and port are read at each send; the port is 25 when the setting is
					// missing or not an integer. Message and client are disposed after sending.
					using (var message = new MailMessage(from, to, subject, body))
					using (var client = new SmtpClient(Настройки.smptServer, Настройки.smptServerPort))
					{
						// UTF-8 keeps Cyrillic subject and body intact.
						message.SubjectEncoding = Encoding.UTF8;
						message.BodyEncoding = Encoding.UTF8;
						client.DeliveryMethod = SmtpDeliveryMethod.Network;
						client.Send(message);
					}
					return true;
				}
				catch (Exception ex)
				{
					// Subject and recipient are logged so the failed letter can be identified.
					Trace.TraceError($"Ошибка отправки письма \"{subject}\" на {to}: {ex}");
					return false;
				}
			}
		}
	}
}
