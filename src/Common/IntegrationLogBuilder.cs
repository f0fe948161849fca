/*
 * Builds one udp_IntegrationLog record for an integration run. The constructor opens it as in
 * process with a new id and a UTC start time. A later Fail or Success call closes it with an end
 * time, the final status and a message that matches that status. The record is only filled in
 * here; Log hands it to the caller.
 */
using System;
using Crs.Db;
using Crs.Db.Enums;

namespace crs.Common
{
    public class IntegrationLogBuilder
    {
        public IntegrationLogBuilder(Guid serviceId, string serviceName)
        {
            this.Log = new udp_IntegrationLog
            {
                id = Guid.NewGuid(),
                serviceName = serviceName,
                serviceId = serviceId,
                startDate = DateTime.UtcNow,
                status = (int) IntegrationStatus.InProcess

            };
        }

        public bool IsFail => this.Log.status == (int) IntegrationStatus.Failed;

        /// <summary>
        /// A run marked successful with zero updated rows counts as neither IsSuccess nor IsFail.
        /// </summary>
        public bool IsSuccess => this.Log.status == (int) IntegrationStatus.Successed &&
                                 this.Log.updatedRows > 0;

        public udp_IntegrationLog Log { get; }

        public void Fail(string logInfo)
        {
            this.Log.endDate = DateTime.UtcNow;
            this.Log.status = (int)IntegrationStatus.Failed;
            this.Log.logInfo = logInfo;
            // The status must already be set here, because CreateMessage picks its text from it.
            this.Log.message = this.CreateMessage();
        }

        public void Success(int updatedRows)
        {
            this.Log.endDate = DateTime.UtcNow;
            this.Log.status = (int) IntegrationStatus.Successed;
            this.Log.updatedRows = updatedRows;
            this.Log.message = this.CreateMessage();
        }

        private string CreateMessage()
        {
            switch ((IntegrationStatus)this.Log.status)
            {
                case IntegrationStatus.InProcess:
                    return $"[Интеграция] с {this.Log.serviceName} в процессе";
                case IntegrationStatus.Successed:
                    return $"[Интеграция] с {this.Log.serviceName} выполнена успешно";
                // Failed and any status not listed get the error message.
                default:
                    return $"[Интеграция] с {this.Log.serviceName} выполнена с ошибками";
            }
        }
    }
}
