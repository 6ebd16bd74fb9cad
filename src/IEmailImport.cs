using System;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public interface IEmailImport
    {
        /// <summary>
        /// Stops the running import of the user.
        /// </summary>
        void Cancel(Guid userId);
    }
}
