using System;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// A contact (or project) that a mail relates to, found for one user, with the direction of the
    /// relation.
    /// </summary>
    public class RelationShip
    {
        public RelationShip()
        {
        }

        public RelationShip(Guid userId, ItemDirection itemDirection, Guid contactId, EntityType contactType)
        {
            UserId = userId;
            ItemDirection = itemDirection;
            ContactId = contactId;
            ContactType = contactType;
        }

        public Guid UserId { get; set; }
        public ItemDirection ItemDirection { get; set; }
        public Guid ContactId { get; set; }
        public EntityType ContactType { get; set; }
    }
}
