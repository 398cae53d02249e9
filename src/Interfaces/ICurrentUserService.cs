/*
 * Declares how to get the current user's identifier and name.
 */
namespace Mitevex.Core.Auditing.Interfaces;

public interface ICurrentUserService
{
    Guid GetUserId();
    string GetUserName();
}
