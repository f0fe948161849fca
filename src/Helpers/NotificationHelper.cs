/*
 * Queues an HTML message by inserting one row into the udp_Notification table through a context
 * from CrsDataHelper. The body comes from a template file under the application's Data folder, and
 * the caller may rewrite it before the insert. The insert runs inside a transaction that is
 * committed right after it. The caller's identity name is stored as both creator and editor, and
 * the recipients are given as roles and/or dbUsers strings that are stored as passed.
 */
using Crs.Db;
using LinqToDB;
using System;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace crs.Helpers {
  public static class NotificationHelper {
    public static void SendNotification(IIdentity identity, string templateName, string subject, string roles = null, string dbUsers = null, Func<string, string> modifyTemplate = null,AttachmentInfo attachment=null) {
      using (var ctx = CrsDataHelper.CreateUdpsysContext()) {
        // The attachment is optional; when it is null, both attachment columns are written as
        // null.
        var hasAttachment = attachment!=null;
        // GetBodyHtml returns null when the template file does not exist, so modifyTemplate may
        // receive null and the stored message may be null.
        var body = GetBodyHtml(templateName);
        if (modifyTemplate != null) {
          body = modifyTemplate(body);
        }
        // The commit is reached only if Insert returns normally; identity must be non-null because
        // identity.Name is read inside the insert.
        ctx.BeginTransaction();
        ctx.udp_Notification.Insert(() => new udp_Notification {
          dbid = Guid.NewGuid(),
          users = dbUsers,
          creatorName = identity.Name,
          editorName = identity.Name,
          roles = roles,
          timeCreation = DateTime.Now,
          timeEditing = DateTime.Now,
          method = (int)DeliveryMethod.ByMessage,
          message = body,
          messageFormat = (int)MessageFormat.Html,
          subject = subject,
          attachment1name = hasAttachment ? attachment.Name : null,
          attachment1body = hasAttachment ? attachment.Data : null
        });
        ctx.CommitTransaction();
      }
    }

    private static string GetBodyHtml(string htmlFileName) {
      string ret = null;
      // ".html" is appended after Path.Combine, so callers pass the name without an extension:
      // "Welcome" resolves to BaseDirectory\Data\Welcome.html.
      var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", htmlFileName) + ".html";
      if (File.Exists(templatePath)) {
        ret = File.ReadAllText(templatePath, Encoding.UTF8);
      }
      return ret;
    }
  }
}
