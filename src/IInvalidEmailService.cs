/*
 * Lists, deletes and reprocesses the mail files that InvalidEmail describes, each identified by
 * its full path.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public interface IInvalidEmailService
    {
        IList<InvalidEmail> LoadAll();

        void Delete(string fullPath);

        void ReProcess(string fullPath);
    }
}
