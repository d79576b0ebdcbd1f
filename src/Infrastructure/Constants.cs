/*
 * Shared scope name and HTTP authorization scheme strings.
 */
namespace WVD_SessionHostLauncher.Infrastructure
{
    public static class Constants
    {
        public const string ScopeUserRead = "User.Read";
        public const string BearerAuthorizationScheme = "Bearer";
    }
}
