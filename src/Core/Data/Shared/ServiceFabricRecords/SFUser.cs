/*
 * Describes users and their roles. SFUser belongs to an account through AccountId and, like
 * UserInviteRecord, carries a Version as well as its Id. UserRoleClaim grants one role string to a
 * user by UserId. SFUserView pairs a user with role claims, and the IncludeRoles flag of
 * SFUserViewRequest asks for those claims. AllUserInfo wraps a single user, and ApxSFUser stores
 * an email by Id.
 */
namespace Engage.Core.Data.Shared.ServiceFabricRecords
{
    public class SFUser : IGloballyUnique, IVersionable
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public Guid AccountId { get; set; }
        public string JobTitle { get; set; }
        public bool HasAcceptedTerms { get; set; }
    }

    public class UserInviteRecord : IGloballyUnique, IVersionable
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    public class UserRoleClaim : IGloballyUnique
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Role { get; set; }
    }

    public class AllUserInfo
    {
        public SFUser User { get; set; }
    }

    public class SFUserView
    {
        public SFUser User { get; set; }
        public List<UserRoleClaim> Roles { get; set; } = new List<UserRoleClaim>();
    }

    public class SFUserViewRequest
    {
        public bool IncludeRoles { get; set; }
    }

    public class ApxSFUser : IGloballyUnique
    {
        public Guid Id { get; set; }
        public string Email { get; set; }
    }
}
