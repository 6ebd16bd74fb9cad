/*
 * Cancels a user's running import by removing its ImportManager entry. Returning null from
 * InitializeLifetimeService keeps the remoted instance from expiring.
 */
using System;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class Importer : MarshalByRefObject, IEmailImport
    {
        public void Cancel(Guid userId)
        {
            ImportManager.Instance.RemoveTask(userId);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
