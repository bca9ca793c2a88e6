// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.Data.Security
{
    /// <summary>Whom the host acts for in the operations that need it.</summary>
    public interface ICredentials
    {
    }

    public interface IUser : IEntity
    {
        string Name { get; }
        string CellPhone { get; }
        UserType Type { get; }
        bool IsSessionOpen { get; }
        IReadOnlyList<IRole> GetUserRoles();
    }

    public enum UserType
    {
        Employee
    }

    public interface IRole : IEntity
    {
        string Name { get; }
    }

    public class UserFullName
    {
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
    }
}
