/*
 * Records a user action both as an audit row and in the application log, tagged with the current
 * session user.
 */
using OMR.Core;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Data.Services
{
    public class AuditService : IAuditService
    {
        private readonly IAuditRepository _audit;

        public AuditService(IAuditRepository audit)
        {
            _audit = audit;
        }

        public void Log(string action, string entityType = null, long? entityId = null, string details = null)
        {
            // Any failure is caught and logged, so auditing never throws into the calling
            // operation; a repository failure also skips the log line. UserId is null when no
            // session is active.
            try
            {
                _audit.Add(new AuditEntry
                {
                    UserId = UserSession.Current?.Id,
                    Username = UserSession.Username,
                    Action = action,
                    EntityType = entityType,
                    EntityId = entityId,
                    Details = details
                });
                Common.Logging.Log.UserAction(UserSession.Username, action, details);
            }
            catch (System.Exception ex)
            {
                Common.Logging.Log.Error(ex, "فشل تسجيل التدقيق للإجراء: {Action}", action);
            }
        }
    }
}
