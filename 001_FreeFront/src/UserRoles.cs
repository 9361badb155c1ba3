/*
 * Defines four roles; the member name admin is the role string UsersController checks.
 */
namespace FreeFront;

public enum UserRoles
{
    user = 0,
    author = 1,
    moderator = 2,
    admin = 3,
}
